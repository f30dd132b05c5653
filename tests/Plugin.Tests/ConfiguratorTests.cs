/*
 * Checks the configurator side of the plugin on a fresh PluginHarness per test: the product-group
 * tree, the admin check behind the config button, and the configurator view model. Config changes
 * are made through harness.SaveConfig, which saves a changed copy of the stored config. They are
 * then seen either through a new resolve of a service or through the view model's
 * LoadConfigCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Autofac;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;
using Xunit;

namespace Plugin.Tests
{
    public class ConfiguratorTests
    {
        /// <summary>
        /// Resolves the view model from the plugin's Autofac container, binding the harness's front
        /// to the "viewManager" parameter by name and a bare TestScreen to the IScreen parameter by
        /// type.
        /// </summary>
        private static EvoKitchenConfiguratorViewModel CreateViewModel(PluginHarness harness) =>
            harness.Container.Resolve<EvoKitchenConfiguratorViewModel>(new NamedParameter("viewManager", harness.Front),
                                                                      new TypedParameter(typeof(IScreen), new TestScreen()));

        [Fact]
        public void ProductGroupTree_HoldsTheRootGroupsWithProductsInTheTerminalGroupSections_SelectedFromTheConfig()
        {
            using var harness = new PluginHarness();
            var groups = harness.Container.Resolve<IProductGroupService>().GetProductGroups();

            Assert.Equal(new[] { "Пицца", "Напитки" }, groups.Select(group => group.Name));
            // The harness's config allows only Pizza, so only the first root group is marked
            // Selected.
            Assert.Equal(new[] { true, false }, groups.Select(group => group.Selected));
            Assert.Equal("Острая пицца", Assert.Single(groups[0].Children).Name);

            // A fresh resolve after saving shows that the Selected flags come from the config as
            // it is stored now.
            harness.SaveConfig(config => config.AllowedProductGroups = new List<Guid> { PluginHarness.Drinks });
            Assert.Equal(new[] { false, true }, harness.Container.Resolve<IProductGroupService>().GetProductGroups().Select(group => group.Selected));
        }

        [Fact]
        public void ConfiguratorButton_RefusesAPinWithoutTheAdminRight()
        {
            // Each line of typed input is read as the PIN for one button press, so the two presses
            // try two PINs.
            using var harness = new PluginHarness(typed: "1111\n9999\n");
            harness.Front.PressButton(0);
            harness.Front.PressButton(0);

            // Exactly two refusals are expected, one for each press.
            Assert.Equal(2, Regex.Matches(harness.Log, "Проверка прав администратора: .* отказано").Count);
            Assert.DoesNotContain("Открывается окно", harness.Log);
            Assert.DoesNotContain("[ERR]", harness.Log); // the handler logs what fails past the check: without a display, the dialog before it opens
        }

        [Fact]
        public void SaveConfigCommand_IsEnabledOnceTheServerIsSet()
        {
            using var harness = new PluginHarness();
            var viewModel = CreateViewModel(harness);
            // Before LoadConfigCommand runs, the view model holds no server, so saving is
            // disabled.
            Assert.False(((ICommand)viewModel.SaveConfigCommand).CanExecute(null));

            viewModel.Server = harness.ServerUrl;
            Assert.True(((ICommand)viewModel.SaveConfigCommand).CanExecute(null));
        }

        [Fact]
        public void ViewModel_LoadsTheStoredConfig_ChangesTheSources_AndStopsThePoint()
        {
            using var harness = new PluginHarness();
            var viewModel = CreateViewModel(harness);
            // Execute() returns an observable, and Wait() blocks until the command has finished,
            // so the asserts below see the loaded values.
            viewModel.LoadConfigCommand.Execute().Wait();
            Assert.Equal(harness.ServerUrl, viewModel.Server);
            Assert.True(viewModel.KitchenTableEnabled);
            Assert.True(viewModel.AutomaticCookingEnabled);
            // These sources are the defaults that the first start filled into the config, because
            // the XML config did not hold them.
            Assert.Equal(new[] { "EVO", "EVO WEB", "EVO IOS", "EVO ANDROID" }, viewModel.SourceForCookingList);

            viewModel.SourceForCooking = "Телефон";
            viewModel.AddSourceCommand.Execute().Wait();
            viewModel.RemoveSourceCommand.Execute("EVO").Wait();
            // A source is added at the end of the list and removed by its name.
            Assert.Equal(new[] { "EVO WEB", "EVO IOS", "EVO ANDROID", "Телефон" }, viewModel.SourceForCookingList);

            viewModel.StopHours = 2;
            viewModel.StartStopTimeCommand.Execute().Wait();
            // The stop time is given in hours and reaches the server in minutes, so 2 hours
            // becomes 120.
            Assert.Equal(120, harness.ServerState().GetProperty("status").GetProperty("pausedFor").GetInt32());

            harness.SaveConfig(config => config.AllowedProductGroups = null); // a stored config may hold no list
            // The test only requires that loading a config with no allowed groups does not throw.
            viewModel.LoadConfigCommand.Execute().Wait();
        }

        /// <summary>
        /// The smallest IScreen that the view model accepts, with a router of its own.
        /// </summary>
        private sealed class TestScreen : IScreen
        {
            public RoutingState Router { get; } = new RoutingState();
        }
    }
}
