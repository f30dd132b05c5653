/*
 * A ReactiveUI view for the kitchen configurator that two-way binds server, stop, boost, automatic
 * cooking and local-duration inputs to its view model, and wires buttons to its commands. All
 * bindings are created inside WhenActivated and are released through the activation disposable
 * when the view deactivates. On load it runs the view model's LoadConfigCommand and enables or
 * dims the kitchen-table inputs according to KPTEnabledCheckBox, whose Checked and Unchecked
 * handlers keep those inputs in step afterwards. The theme is applied to the control's resources
 * once, at construction.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    public partial class EvoKitchenConfiguratorView : UserControl, IViewFor<EvoKitchenConfiguratorViewModel>
    {
        public EvoKitchenConfiguratorView()
        {
            // The named XAML elements must exist before WhenActivated runs, because every binding
            // below targets them.
            InitializeComponent();
            this.WhenActivated(disposable =>
            {
                // Text
                this.Bind(ViewModel, vm => vm.Server, v => v.ServerInput.Text)
                    .DisposeWith(disposable);

                // The whole Control element is shown only while WindowActive is true.
                this.OneWayBind(ViewModel, vm => vm.WindowActive, v => v.Control.Visibility, new Sdk.Wpf.Converters.TrueToVisibleConverter())
                    .DisposeWith(disposable);

                // This and the next four bindings all write WaitingPanel.Visibility, so the panel
                // reflects whichever command's IsExecuting value changed most recently.
                this.WhenAnyObservable(x => x.ViewModel.UpdateStatusCommand.IsExecuting)
                    .BindTo(this, x => x.WaitingPanel.Visibility, new Sdk.Wpf.Converters.TrueToVisibleConverter())
                    .DisposeWith(disposable);

                this.WhenAnyObservable(x => x.ViewModel.StartStopTimeCommand.IsExecuting)
                    .BindTo(this, x => x.WaitingPanel.Visibility, new Sdk.Wpf.Converters.TrueToVisibleConverter())
                    .DisposeWith(disposable);

                this.WhenAnyObservable(x => x.ViewModel.CancelStopTimeCommand.IsExecuting)
                    .BindTo(this, x => x.WaitingPanel.Visibility, new Sdk.Wpf.Converters.TrueToVisibleConverter())
                    .DisposeWith(disposable);
                this.WhenAnyObservable(x => x.ViewModel.StartBoostTimeCommand.IsExecuting)
                    .BindTo(this, x => x.WaitingPanel.Visibility, new Sdk.Wpf.Converters.TrueToVisibleConverter())
                    .DisposeWith(disposable);
                this.WhenAnyObservable(x => x.ViewModel.CancelBoostTimeCommand.IsExecuting)
                    .BindTo(this, x => x.WaitingPanel.Visibility, new Sdk.Wpf.Converters.TrueToVisibleConverter())
                    .DisposeWith(disposable);


                this.BindCommand(ViewModel, x => x.SaveConfigCommand, x => x.ContinueButton)
                    .DisposeWith(disposable);
                // This hides the entire view, not just the button, while SaveConfigCommand is
                // running.
                this.WhenAnyObservable(x => x.ViewModel.SaveConfigCommand.IsExecuting)
                    .BindTo(this, x => x.Visibility, new Sdk.Wpf.Converters.TrueToHiddenConverter())
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.StopHours, x => x.StopTimeInput.Text)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, x => x.IsStopped, x => x.IsStoppedCheckBox.IsChecked)
                    .DisposeWith(disposable);
                // The checkbox caption is picked from IsStopped, one of two fixed strings, and
                // uppercased. For example, true selects the first string.
                this.OneWayBind(ViewModel, x => x.IsStopped, x => x.IsStoppedCheckBox.ContentStringFormat, x => x ? "Снять точку со стопа".ToUpper() : "Поставить точку на стоп".ToUpper())
                    .DisposeWith(disposable);

                this.Bind(ViewModel, x => x.BoostHours, x => x.BoostTimeInput.Text)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, x => x.BoostRatio, x => x.BoostRatioInput.Text)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, x => x.IsBoosted, x => x.IsBoostedCheckBox.IsChecked)
                    .DisposeWith(disposable);
                // This works the same way as the stop caption, but it is keyed on IsBoosted.
                this.OneWayBind(ViewModel, x => x.IsBoosted, x => x.IsBoostedCheckBox.ContentStringFormat, x => x ? "Снять точку с буста".ToUpper() : "Поставить точку на буст".ToUpper())
                    .DisposeWith(disposable);


                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton)
                    .DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ShowAutomaticCookingInfoCommand, x => x.AutomaticCookingInfoButton)
                    .DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.ShowLocalDurationInfoCommand, x => x.LocalDurationInfoButton)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.SourceForCookingList, x => x.SourceForCookingList.ItemsSource)
                    .DisposeWith(disposable);


                this.OneWayBind(ViewModel, vm => vm.ProductGroupListBindable, v => v.ProductGroupTreeView.ItemsSource)
                    .DisposeWith(disposable);

                this.Bind(ViewModel, vm => vm.GroupSearchStr, v => v.GroupSearchInput.Text)
                    .DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.AddSourceCommand, x => x.AddSourceForCookingButton)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, x => x.AutomaticCookingEnabled, x => x.AutomaticCookingCheckBox.IsChecked)
                    .DisposeWith(disposable);
                
                this.Bind(ViewModel, x => x.LocalDurationEnabled, x => x.LocalDurationCheckBox.IsChecked)
                    .DisposeWith(disposable);
                // The local-duration checkbox can only be edited while automatic cooking is on.
                this.OneWayBind(ViewModel, x=>x.AutomaticCookingEnabled, x=>x.LocalDurationCheckBox.IsEnabled);
                // When automatic cooking is on, the box shows the view model's
                // LocalDurationEnabled. When it is off, the lambda returns x, which is false, so
                // the box reads unchecked.
                this.OneWayBind(ViewModel, x=>x.AutomaticCookingEnabled, x=>x.LocalDurationCheckBox.IsChecked, x=> x ? ViewModel.LocalDurationEnabled : x);
                
                // Hidden keeps the input's layout space, unlike the Collapsed used for the
                // automatic-cooking controls below.
                this.OneWayBind(ViewModel, x => x.LocalDurationEnabled, x => x.LocalDurationInput.Visibility, x => x ? Visibility.Visible : Visibility.Hidden);
                // The view-to-model converter clamps the typed text to 0 through 240 and rewrites
                // the text box to match. For example, "300" becomes 240, "-5" becomes 0, and "abc"
                // or empty text becomes 0.
                this.Bind(ViewModel, vm => vm.LocalDuration, v => v.LocalDurationInput.Text, vmprop=> vmprop.ToString(), vprop =>
                {
                    if (int.TryParse(vprop, out var localDuration))
                    {
                        if (localDuration < 0)
                        {
                            LocalDurationInput.Text = "0";
                            return 0;
                        }

                        if (localDuration > 240)
                        {
                            LocalDurationInput.Text = "240";
                            return 240;
                        }

                        return localDuration;
                    }

                    // Any text int.TryParse rejects, including empty or overflowing input, resets
                    // the box to "0".
                    LocalDurationInput.Text = "0";
                    return 0;
                }).DisposeWith(disposable);

                this.Bind(ViewModel, x => x.SourceForCooking, x => x.SourceForCookingInput.Text)
                    .DisposeWith(disposable);
                // This and the next two bindings show the automatic-cooking source controls only
                // while that feature is enabled. Collapsed frees their space.
                this.OneWayBind(ViewModel, x=>x.AutomaticCookingEnabled, x=>x.SourceForCookingInput.Visibility, x=>x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposable);
                this.OneWayBind(ViewModel, x=>x.AutomaticCookingEnabled, x=>x.AddSourceForCookingButton.Visibility, x=>x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposable);
                this.OneWayBind(ViewModel, x=>x.AutomaticCookingEnabled, x=>x.SourceCookingScrollViewer.Visibility, x=>x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposable);
                // The tree is 250 units tall when the source controls are visible and grows to 530
                // when they are collapsed.
                this.OneWayBind(ViewModel,x=>x.AutomaticCookingEnabled, x=>x.ProductGroupTreeView.Height, x=>x ? 250d : 530d)
                    .DisposeWith(disposable);

                // Check
                this.Bind(ViewModel, vm => vm.KitchenTableEnabled, v => v.KPTEnabledCheckBox.IsChecked)
                    .DisposeWith(disposable);
                
            });
            // If there is no locator or no registered ResourceService, the null-conditional calls
            // skip theming without throwing.
            var resourceService = Splat.Locator.Current?.GetService<ResourceService>();
            resourceService?.SetTheme(Resources);
        }
        
        /// <summary>
        /// This dependency property backs ViewModel, so it can be set from XAML or a binding. Its
        /// default is null.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(EvoKitchenConfiguratorViewModel), typeof(EvoKitchenConfiguratorView), new PropertyMetadata(default(EvoKitchenConfiguratorViewModel)));

        public EvoKitchenConfiguratorViewModel ViewModel
        {
            get => (EvoKitchenConfiguratorViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Setting a value that is not an EvoKitchenConfiguratorViewModel throws an
            // InvalidCastException, while null passes through.
            set => ViewModel = (EvoKitchenConfiguratorViewModel) value;
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The task from RunAsync is discarded and uses no cancellation token, so the checkbox
            // check below runs immediately. It sees the checkbox state at this moment, and later
            // changes arrive through the Checked and Unchecked handlers.
            ViewModel.LoadConfigCommand.Execute().RunAsync(System.Threading.CancellationToken.None);
            if (KPTEnabledCheckBox.IsChecked == true)
                EnableKitchenUI();

            else
                DisableKitchenUI();
        }

        /// <summary>
        /// This restores the kitchen-table inputs. Only these six controls are touched, and the
        /// automatic-cooking and local-duration controls are left alone.
        /// </summary>
        private void EnableKitchenUI()
        {
            ServerInput.IsEnabled = true;
            StopTimeInput.IsEnabled = true;
            BoostTimeInput.IsEnabled = true;
            BoostRatioInput.IsEnabled = true;
            IsStoppedCheckBox.IsEnabled = true;
            IsBoostedCheckBox.IsEnabled = true;

            ServerInput.Opacity = 1;
            StopTimeInput.Opacity = 1;
            BoostTimeInput.Opacity = 1;
            BoostRatioInput.Opacity = 1;
            IsStoppedCheckBox.Opacity = 1;
            IsBoostedCheckBox.Opacity = 1;
        }

        /// <summary>
        /// This disables the same six controls and dims them to 30% opacity, so they read as
        /// inactive.
        /// </summary>
        private void DisableKitchenUI()
        {
            ServerInput.IsEnabled = false;
            StopTimeInput.IsEnabled = false;
            BoostTimeInput.IsEnabled = false;
            BoostRatioInput.IsEnabled = false;
            IsStoppedCheckBox.IsEnabled = false;
            IsBoostedCheckBox.IsEnabled = false;

            ServerInput.Opacity = 0.3;
            StopTimeInput.Opacity = 0.3;
            BoostTimeInput.Opacity = 0.3;
            BoostRatioInput.Opacity = 0.3;
            IsStoppedCheckBox.Opacity = 0.3;
            IsBoostedCheckBox.Opacity = 0.3;
        }

        /// <summary>
        /// The handler fires for user clicks and also when the two-way KitchenTableEnabled binding
        /// sets IsChecked to true, keeping the inputs in step with the view model.
        /// </summary>
        private void KPTEnabledCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            EnableKitchenUI();
        }

        /// <summary>
        /// This mirrors the Checked handler and runs when IsChecked becomes false.
        /// </summary>
        private void KPTEnabledCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            DisableKitchenUI();
        }
    }
}
