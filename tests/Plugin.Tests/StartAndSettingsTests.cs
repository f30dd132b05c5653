/*
 * Checks the plugin's start and stop and how its config is stored. A start logs the creation of
 * each handler and worker and adds a single button, and stopping removes it. The first start turns
 * the old XML config into a JSON file kept through the terminal service, which here is a folder,
 * and later starts read that file. Saved allowed groups reach the product-group finder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Autofac;
using Clients.EvoKitchen.Models;
using Plugin.App.Interfaces;
using Plugin.Sdk.Services;
using Xunit;

namespace Plugin.Tests
{
    public class StartAndSettingsTests
    {
        [Fact]
        public void Start_CreatesTheHandlersAndWorkers_WarmsTheProductGroups_AndDisposeStopsThem()
        {
            using var harness = new PluginHarness();
            var log = harness.Log;
            // Each of these handlers and workers must have logged its creation at start.
            foreach (var name in new[] { "ConfigButtonHandler", "CreateDeliveryOrderHandler", "CookingWorker", "NomenclatureSendWorker",
                                         "OrderSendWorker", "PingWorker", "ProductGroupWorker" })
            {
                Assert.Contains("Создан " + name, log);
            }
            Assert.Contains("Метод GetProductGroups выполнялся", log);
            // The plugin adds exactly one button to the front, and stopping the plugin removes it.
            Assert.Equal("Конфигурация Braleria Kitchen", Assert.Single(harness.Front.Buttons).Caption);

            harness.StopPlugin();
            Assert.Empty(harness.Front.Buttons);
            Assert.Contains("Плагин остановлен", harness.Log);
        }

        [Fact]
        public void FirstStart_StoresTheOldXmlConfigThroughTheTerminalService_WithTheMissingValuesFilled_LaterStartsReadIt()
        {
            using var harness = new PluginHarness();
            var path = Path.Combine(harness.ConfigDirectory, "TerminalService", PluginHarness.TerminalGroup.ToString(), "evo_kitchen_config.json");
            var config = JsonSerializer.Deserialize<EvoKitchenConfig>(File.ReadAllText(path));
            Assert.Equal(harness.ServerUrl, config.Server);
            Assert.True(config.KitchenTableEnabled);
            Assert.Equal(new[] { PluginHarness.Pizza }, config.AllowedProductGroups);
            // The token is filled from the terminal group id, and the two values after it from
            // defaults, because the XML config held none of them.
            Assert.Equal(PluginHarness.TerminalGroup.ToString(), config.Token);
            Assert.True(config.AutomaticCookingEnabled);
            Assert.Equal(new[] { "EVO", "EVO WEB", "EVO IOS", "EVO ANDROID" }, config.SourcesForCooking);

            // later starts read the stored config, which a user may have edited in the meantime
            harness.StopPlugin();
            // The file is edited while the plugin is stopped, so the restart must read the edited
            // server and not the XML.
            config.Server = harness.ServerUrl + "kitchen/";
            File.WriteAllText(path, JsonSerializer.Serialize(config));
            harness.StartPlugin();
            Assert.Equal(harness.ServerUrl + "kitchen/", harness.Container.Resolve<RemoteConfigurationService<EvoKitchenConfig>>().Get().Server);
        }

        [Fact]
        public void SavedAllowedGroups_ReachTheProductGroupFinder()
        {
            using var harness = new PluginHarness();
            var order = harness.Delivery("EVO", "101,201");
            var finder = harness.Container.Resolve<IProductGroupFinderService>();
            // Product 201 lies outside Pizza, the only allowed group, so the order is refused.
            Assert.False(finder.IsOrderProductGroupsAllowed(order.Items));

            // Saving a config with no list is accepted. The next save then allows both groups, and
            // the same finder, resolved before these saves, now allows the order.
            harness.SaveConfig(config => config.AllowedProductGroups = null); // a stored config may hold no list
            harness.SaveConfig(config => config.AllowedProductGroups = new List<Guid> { PluginHarness.Pizza, PluginHarness.Drinks });
            Assert.True(finder.IsOrderProductGroupsAllowed(order.Items));
        }
    }
}
