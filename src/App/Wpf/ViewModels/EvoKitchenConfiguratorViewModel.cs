/*
 * Drives a WPF settings screen for the kitchen integration: it loads a stored configuration into
 * bindable properties, lets the user edit the server, cooking sources, local duration and a
 * searchable tree of product-group checkboxes, and saves the result back. When the kitchen table
 * is enabled, saving happens only after a remote status check succeeds. The full group tree stays
 * in _originalGroups while ProductGroupList holds filtered copies, and checkbox state is copied
 * back from the copies to the full tree before every rebuild. Pause and boost toggles call the
 * control service and then re-read the server status. IsUpdatingFromServer stops the toggle
 * handlers from firing while that status is written back.
 */
using Autofac;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using DynamicData;
using DynamicData.Binding;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels
{
    public class EvoKitchenConfiguratorViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;
        private readonly IProductGroupService _productGroupService;
        private readonly IControlService _controlService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Last configuration read by LoadConfig; SaveConfig builds a fresh object instead of
        /// changing this one.
        /// </summary>
        private EvoKitchenConfig _config;

        /// <summary>
        /// Full product-group tree, read once in the constructor, and the lasting owner of checkbox
        /// state. The displayed list holds copies, so selections only survive a search or a save
        /// after SyncSelectedToOriginal writes them back here.
        /// </summary>
        private readonly List<ProductGroupCheckboxModel> _originalGroups;

        [Reactive]
        public bool KitchenTableEnabled { get; set; }

        [Reactive]
        public string Server { get; set; }

        /// <summary>
        /// Pause length entered by the user. StartStopTime multiplies it by 60 before passing it
        /// on, and UpdateStatus fills it back in by dividing the server value by 60 and rounding
        /// up.
        /// </summary>
        [Reactive]
        public int StopHours { get; set; }

        /// <summary>
        /// Bound to the pause toggle. A change made while IsUpdatingFromServer is false starts or
        /// cancels a pause through the subscription set up in the constructor.
        /// </summary>
        [Reactive]
        public bool IsStopped { get; set; }

        [Reactive]
        public int BoostHours { get; set; }

        /// <summary>
        /// Boost ratio passed to SetBoost unchanged. UpdateStatus resets it to 0 whenever the
        /// status is not Boosted.
        /// </summary>
        [Reactive]
        public float BoostRatio { get; set; }

        [Reactive]
        public bool IsBoosted { get; set; }

        [Reactive]
        public bool IsConfigurated { get; set; }

        [Reactive]
        public string StopTime { get; set; }

        [Reactive]
        public string BoostTime { get; set; }

        [Reactive]
        public bool IsWaiting { get; set; }

        [Reactive]
        public bool AutomaticCookingEnabled { get; set; }

        [Reactive]
        public bool LocalDurationEnabled { get; set; }

        [Reactive]
        public int LocalDuration { get; set; }

        [Reactive]
        public bool WindowActive { get; set; }

        [Reactive]
        public string SourceForCooking { get; set; }

        [Reactive]
        public ObservableCollection<string> SourceForCookingList { get; set; }

        [Reactive]
        public string GroupSearchStr { get; set; }

        /// <summary>
        /// Filtered and copied top-level groups. The constructor sorts them by name and binds them
        /// into ProductGroupListBindable for the view.
        /// </summary>
        [Reactive]
        public SourceList<ProductGroupCheckboxModel> ProductGroupList { get; set; }

        [Reactive]
        public IObservableCollection<ProductGroupCheckboxModel> ProductGroupListBindable { get; set; }

        /// <summary>
        /// Guard flag. While it is true, changes to IsStopped and IsBoosted are treated as values
        /// coming from the server and do not trigger control commands.
        /// </summary>
        [Reactive]
        public bool IsUpdatingFromServer { get; set; }

        public IObservable<bool> CanSaveConfigObservable { get; }

        /// <summary>
        /// Uses the view owned by the router screen, so every Dispatcher.Invoke below runs on that
        /// window's UI thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher => (this.HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment => "EvoKitchenConfiguratorView";

        public IScreen HostScreen { get; }
        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> UpdateSelected { get; }
        public ReactiveCommand<Unit, Unit> UpdateStatusCommand { get; }
        public ReactiveCommand<Unit, Unit> StartStopTimeCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelStopTimeCommand { get; }
        public ReactiveCommand<Unit, Unit> StartBoostTimeCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelBoostTimeCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowAutomaticCookingInfoCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowLocalDurationInfoCommand { get; }
        /// <summary>
        /// A new command is created each time this property is read. Executing it closes the host
        /// view.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand => ReactiveCommand.Create((this.HostScreen as AppRouterScreen).View.Close);
        public ReactiveCommand<string, Unit> RemoveSourceCommand { get; }
        public ReactiveCommand<Unit, Unit> AddSourceCommand { get; }
        /// <summary>
        /// Runs on the UI scheduler so that the property setters and the list edits raise their
        /// notifications on the UI thread.
        /// </summary>
        public IObservable<Unit> LoadConfig()
        {
            return Observable.Start(() =>
            {
                _config = this._configurationService.Load();

                KitchenTableEnabled = _config.KitchenTableEnabled;
                _logger.Information("Все продуктовые группы: {@ProdGroups}", _operationService.GetProductGroups().Select(x => x.Name).ToList());
                Server = _config.Server;
                // The toggles start off here, and the status refresh below sets them from the
                // server. IsUpdatingFromServer is already true from the constructor, so these
                // assignments do not send pause or boost commands.
                IsStopped = false;
                IsBoosted = false;
                IsConfigurated = false;
                LocalDurationEnabled = _config.LocalDurationEnabled;
                LocalDuration = _config.LocalDuration;
                // A missing value in the stored config defaults automatic cooking to enabled.
                AutomaticCookingEnabled = _config.AutomaticCookingEnabled ?? true;
                SourceForCookingList = new ObservableCollection<string>(_config.SourcesForCooking);

                // A null list gives an empty set, so every group ends up unchecked by
                // ApplyAllowedSelections.
                var allowedIds = new HashSet<Guid>(_config.AllowedProductGroups ?? new List<Guid>());
                this.ApplyAllowedSelections(this._originalGroups, allowedIds);

                // Shows the whole unfiltered tree; the originals themselves are added here, not
                // copies.
                ProductGroupList.Clear();
                ProductGroupList.AddRange(this._originalGroups);

                // A token is only present after an earlier successful save, so server status is
                // fetched only for a configuration that was already saved.
                if (!string.IsNullOrEmpty(_config.Token))
                {
                    UpdateStatusCommand.Execute().RunAsync(CancellationToken.None);
                }
            }, RxApp.MainThreadScheduler);
        }


        /// <summary>
        /// The Dispatcher block runs right away when the command calls this method, before the
        /// returned observable does any work.
        /// </summary>
        public IObservable<Unit> SaveConfig()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Writes the current checkbox states back to the master tree. Refresh with an
                // empty search then rebuilds the full tree, because IndexOf with an empty string
                // returns 0 and every name matches, so the collection step below sees all groups
                // and not only the filtered ones.
                this.SyncSelectedToOriginal(this.ProductGroupList.Items);
                this.Refresh(string.Empty);
            });


            return Observable.StartAsync(() =>
            {
                // The work runs on a thread-pool task, which is why each dialog and window call
                // below is marshalled through Dispatcher.Invoke.
                return Task.Factory.StartNew(() =>
                {
                    var config = new EvoKitchenConfig
                    {
                        Server = this.Server,
                        Token = _operationService.GetHostTerminalsGroup().Id.ToString(),
                        AutomaticCookingEnabled = this.AutomaticCookingEnabled,
                        SourcesForCooking = this.SourceForCookingList.ToList(),
                        LocalDurationEnabled = this.LocalDurationEnabled,
                        LocalDuration = this.LocalDuration,
                        KitchenTableEnabled = KitchenTableEnabled
                    }; 

                    // Top-level groups are taken here and their descendants in the loop below, so
                    // each checked node is added exactly once. For example, a checked root with
                    // one checked child gives two ids.
                    var allowedProductGroups = this.ProductGroupList.Items
                        .Where(x => x.Selected)
                        .Select(x => x.Id)
                        .ToList();
                    foreach (var g in this.ProductGroupList.Items)
                    {
                        this.GetSelectedAllowedProductGroups(g.Children,ref allowedProductGroups);
                    }
                    config.AllowedProductGroups = allowedProductGroups;

                    // Without the kitchen table, the configuration is saved with no remote check.
                    if (KitchenTableEnabled == false)
                    {
                        _configurationService.Save(config);
                        
                        this.IsConfigurated = true;
                        this.Dispatcher.Invoke(() =>
                        {
                            _dialogService.ShowNotification("НАСТРОЙКИ СОХРАНЕНЫ УСПЕШНО", "", "ХОРОШО");
                            (this.HostScreen as AppRouterScreen).View.Close();
                        });
                    }
                    else
                    {
                        try
                        {
                            // Builds a control client from the new, unsaved config via the
                            // container's named parameter, so the check tests the values just
                            // entered and not the stored ones.
                            var result = PluginContext.Container.Resolve<IControlClient>(new NamedParameter("evoKitchenConfig", config)).GetStatus();

                            // Only an OK response saves and closes. Any other status code shows an
                            // error, and the window stays open with nothing saved.
                            if (result.StatusCode == System.Net.HttpStatusCode.OK)
                            {
                                _configurationService.Save(config);
                                this.IsConfigurated = true;
                                this.Dispatcher.Invoke(() =>
                                {
                                    _dialogService.ShowNotification("ПЛАГИН УСПЕШНО АКТИВИРОВАН", "", "ХОРОШО");
                                    (this.HostScreen as AppRouterScreen).View.Close();
                                });
                            }
                            else
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    _dialogService.ShowNotification("ОШИБКА", "Не удалось отправить данные, проверьте подключение к интернету.", "НАЗАД");
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                _dialogService.ShowNotification("ОШИБКА", $"Проверьте корректность введенных данных. Ошибка: {ex.Message}", "Назад");
                            });
                        }
                    }
                });
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// WindowActive is cleared before the notification is shown and set back to true after the
        /// call returns.
        /// </summary>
        public IObservable<Unit> ShowAutomaticCookingInfo()
        {
            return Observable.Start(() =>
            {
                this.WindowActive = false;
                _dialogService.ShowNotification("АВТОПЕРЕВОД В СТАТУС ГОТОВИТСЯ",
                    "При переводе кнопки в активный режим, заказы доставки и самовывоза из указанных источников, будут переводиться в статус “Готовится” автоматически",
                    "ПОНЯТНО");
                WindowActive = true;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Same pattern as ShowAutomaticCookingInfo, with a different text.
        /// </summary>
        public IObservable<Unit> ShowLocalDurationInfo()
        {
            return Observable.Start(() =>
            {
                this.WindowActive = false;
                _dialogService.ShowNotification("Использовать локальный duration",
                    "При переводе кнопки в активный режим доступна функция введения времени, по прошествии которого перевод заказов самовывоза из указанных источников в статус “Готовится” будет производится автоматически",
                    "ПОНЯТНО");
                WindowActive = true;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Does nothing when StopHours is 0 or negative. Otherwise it passes StopHours times 60,
        /// for example 2 becomes 120, and then refreshes the status so the toggles match the
        /// server.
        /// </summary>
        public IObservable<Unit> StartStopTime()
        {
            return Observable.Start(() =>
            {
                if (StopHours > 0)
                {
                    _logger.Information("Stop setting worked");
                    _controlService.SetPause(StopHours * 60);
                    UpdateStatusCommand.Execute().RunAsync(CancellationToken.None);
                }
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Unlike StartStopTime, this has no check on BoostHours, so a value of 0 is still sent.
        /// The status refresh that follows corrects the displayed values.
        /// </summary>
        public IObservable<Unit> StartBoostTime()
        {
            return Observable.StartAsync(() =>
            {
                return Task.Factory.StartNew(() =>
                {
                    _logger.Information("Boost setting worked");
                    _controlService.SetBoost(BoostHours * 60, BoostRatio);
                    UpdateStatusCommand.Execute().RunAsync(CancellationToken.None);
                });
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Asks the service to resume, then re-reads the status, which is expected to come back
        /// Normal and clear the pause fields.
        /// </summary>
        public IObservable<Unit> CancelStopTime()
        {
            return Observable.StartAsync(() =>
            {
                return Task.Factory.StartNew(() =>
                {
                    _logger.Information("Resume setting worked");
                    _controlService.SetResume();
                    UpdateStatusCommand.Execute().RunAsync(CancellationToken.None);
                });
            }, RxApp.MainThreadScheduler);
        }


        /// <summary>
        /// Cancels the boost, then re-reads the status so BoostHours and BoostRatio follow the
        /// server.
        /// </summary>
        public IObservable<Unit> CancelBoostTime()
        {
            return Observable.StartAsync(() =>
            {
                return Task.Factory.StartNew(() =>
                {
                    _logger.Information("UnBoost setting worked");
                    _controlService.SetUnBoost();
                    UpdateStatusCommand.Execute().RunAsync(CancellationToken.None);
                });
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Adds the typed source only if an equal string is not already listed; the comparison is
        /// case-sensitive. The input is cleared either way, and clearing it turns off
        /// AddSourceCommand through its can-execute condition.
        /// </summary>
        public IObservable<Unit> AddSource()
        {
            return Observable.Start(() =>
            {
                if (!this.SourceForCookingList.Any(item => item == this.SourceForCooking))
                {
                    this.SourceForCookingList.Add(this.SourceForCooking);
                }

                this.SourceForCooking = string.Empty;
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Save is allowed only when a server address has been entered; null and the empty string
        /// both disable it.
        /// </summary>
        internal bool CanSaveConfig(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                return false;
            }

            return true;
        }

        public EvoKitchenConfiguratorViewModel(ILogger logger, IOperationService operationService, RemoteConfigurationService<EvoKitchenConfig> configurationService, IProductGroupService productGroupService, IScreen screen, IControlService controlService, IDialogService dialogService, IViewManager viewManager)
        {
            this.HostScreen = screen;
            this._configurationService = configurationService;
            this._productGroupService = productGroupService;
            this.ViewManager = viewManager;
            _logger = logger;
            _operationService = operationService;
            _controlService = controlService;
            _dialogService = dialogService;
            // The tree is read once here; a later LoadConfig reuses it and only changes the
            // Selected flags.
            this._originalGroups = this._productGroupService.GetProductGroups(null);
            this.WindowActive = true;
            this.GroupSearchStr = string.Empty;

            this.ProductGroupList = new SourceList<ProductGroupCheckboxModel>();
            this.ProductGroupListBindable = new ObservableCollectionExtended<ProductGroupCheckboxModel>();
            // Sorting applies only to the top-level items in the list. Children keep their order
            // from the tree. The argument 25 is the bind reset threshold: a larger batch of
            // changes resets the bound collection instead of applying them one by one.
            this.ProductGroupList.Connect()
                .Sort(SortExpressionComparer<ProductGroupCheckboxModel>.Ascending(prodGroup => prodGroup.Name))
                .Bind(ProductGroupListBindable, 25).Subscribe();

            // Waits for 100 ms without typing, then moves to the UI thread. There it saves the
            // checkbox states from the current copies before Refresh replaces those copies, which
            // would otherwise lose them.
            this.WhenAnyValue(x => x.GroupSearchStr)
                .Throttle(TimeSpan.FromMilliseconds(100))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(search =>
                {
                    this.SyncSelectedToOriginal(this.ProductGroupList.Items);
                    this.Refresh(search);
                });
            this.CanSaveConfigObservable = this.WhenAnyValue(x => x.Server, this.CanSaveConfig);
            this.LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
            this.SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfig, CanSaveConfigObservable);

            this.UpdateStatusCommand = ReactiveCommand.CreateFromObservable(UpdateStatus);
            this.StartStopTimeCommand = ReactiveCommand.CreateFromObservable(StartStopTime);
            this.CancelStopTimeCommand = ReactiveCommand.CreateFromObservable(CancelStopTime);
            this.StartBoostTimeCommand = ReactiveCommand.CreateFromObservable(StartBoostTime);
            this.CancelBoostTimeCommand = ReactiveCommand.CreateFromObservable(CancelBoostTime);
            this.ShowAutomaticCookingInfoCommand = ReactiveCommand.CreateFromObservable(ShowAutomaticCookingInfo);
            this.ShowLocalDurationInfoCommand = ReactiveCommand.CreateFromObservable(ShowLocalDurationInfo);
            this._disposables = new CompositeDisposable();

            
            LoadConfigCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            SaveConfigCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            ShowAutomaticCookingInfoCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            ShowLocalDurationInfoCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            StartStopTimeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            CancelStopTimeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            StartBoostTimeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            CancelBoostTimeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message)).DisposeWith(_disposables);
            UpdateStatusCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, "При обновлении статуса произошла непредвиденная ошибка: {ErrorMessage}", ex.Message);
                this.IsUpdatingFromServer = false;
            }).DisposeWith(_disposables);
            // Removes the first equal string. If the item is not in the list, nothing changes.
            RemoveSourceCommand = ReactiveCommand.Create<string>(item => this.SourceForCookingList.Remove(item));
            AddSourceCommand = ReactiveCommand
                .CreateFromObservable(AddSource, this.WhenAnyValue(x => x.SourceForCooking).Select(x => !string.IsNullOrWhiteSpace(x)))
                .DisposeWith(_disposables);

            // Set before the toggle subscriptions below, so values pushed before the first status
            // refresh finishes are not sent to the control service.
            this.IsUpdatingFromServer = true;
            // User changes to the pause toggle are turned into commands: true starts a pause of
            // StopHours, false resumes.
            this.WhenValueChanged(x => x.IsStopped)
                .Subscribe(stopped =>
                {
                    if (!this.IsUpdatingFromServer)
                    {
                        if (stopped)
                            StartStopTimeCommand.Execute().RunAsync(CancellationToken.None);
                        else
                            CancelStopTimeCommand.Execute().RunAsync(CancellationToken.None);
                    }
                });

            // Same guard for the boost toggle: true starts a boost of BoostHours with BoostRatio,
            // false cancels it.
            this.WhenValueChanged(x => x.IsBoosted)
                .Subscribe(boosted =>
                {
                    if (!IsUpdatingFromServer)
                    {
                        if (boosted)
                            StartBoostTimeCommand.Execute().RunAsync(CancellationToken.None);
                        else
                            CancelBoostTimeCommand.Execute().RunAsync(CancellationToken.None);
                    }
                });
        }

        /// <summary>
        /// Rebuilds the displayed list in one Edit batch, from fresh filtered copies of the master
        /// tree. Callers must sync selections first, because this discards the current copies.
        /// </summary>
        private void Refresh(string searchStr)
        {
            this.ProductGroupList.Edit(list =>
            {
                list.Clear();
                var filtered = this._originalGroups
                    .Select(g => this.FilterWithSelection(g, searchStr))
                    .Where(x => x != null)
                    .ToList();
                list.AddRange(filtered);
            });
        }

        /// <summary>
        /// Returns a copy of the node that keeps only matching descendants, or null when neither
        /// the node nor any descendant matches. A null Name counts as no match, because the lifted
        /// comparison is false. Example: searching "sou" under a root "Kitchen" with children
        /// "Soups" and "Salads" keeps "Kitchen" with only "Soups". A matching parent whose children
        /// all fail the search keeps an empty child list.
        /// </summary>
        private ProductGroupCheckboxModel FilterWithSelection(ProductGroupCheckboxModel original, string searchStr)
        {
            bool matches = original.Name?.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0;
            var filteredChildren = original.Children?.Select(child => FilterWithSelection(child, searchStr))
                                      .Where(c => c != null).ToList()
                                  ?? new List<ProductGroupCheckboxModel>();

            if (matches || filteredChildren.Any())
            {
                return new ProductGroupCheckboxModel
                {
                    Id = original.Id,
                    Name = original.Name,
                    ParentId = original.ParentId,
                    Selected = original.Selected,
                    Children = new ObservableCollection<ProductGroupCheckboxModel>(filteredChildren)
                };
            }

            return null;
        }

        /// <summary>
        /// Walks the displayed copies recursively and writes each Selected flag onto the node with
        /// the same Id in the master tree. Ids missing from the master are skipped.
        /// </summary>
        private void SyncSelectedToOriginal(IEnumerable<ProductGroupCheckboxModel> list)
        {
            foreach (var item in list)
            {
                var orig = this.FindInOriginal(item.Id);
                if (orig != null)
                    orig.Selected = item.Selected;

                if (item.Children != null)
                    this.SyncSelectedToOriginal(item.Children);
            }
        }

        /// <summary>
        /// A linear search over the flattened tree on every call, returning the first node with
        /// that Id, or null.
        /// </summary>
        private ProductGroupCheckboxModel FindInOriginal(Guid id)
            => this.Flatten(this._originalGroups).FirstOrDefault(x => x.Id == id);

        /// <summary>
        /// Lazy depth-first, pre-order walk: each node comes before its children, and null child
        /// lists are skipped.
        /// </summary>
        private IEnumerable<ProductGroupCheckboxModel> Flatten(IEnumerable<ProductGroupCheckboxModel> items)
        {
            foreach (var item in items)
            {
                yield return item;
                if (item.Children != null)
                    foreach (var child in this.Flatten(item.Children))
                        yield return child;
            }
        }

        /// <summary>
        /// Sets Selected on every node, not only the allowed ones, so any group whose id is not in
        /// the set is unchecked.
        /// </summary>
        private void ApplyAllowedSelections(IEnumerable<ProductGroupCheckboxModel> groups, HashSet<Guid> allowedIds)
        {
            foreach (var group in groups)
            {
                group.Selected = allowedIds.Contains(group.Id);

                if (group.Children != null && group.Children.Count > 0)
                    this.ApplyAllowedSelections(group.Children, allowedIds);
            }
        }

        /// <summary>
        /// Appends every checked descendant to the shared list through recursion, visiting nodes
        /// even under unchecked parents. A null collection ends that branch.
        /// </summary>
        private void GetSelectedAllowedProductGroups(ObservableCollection<ProductGroupCheckboxModel> group, ref List<Guid> allowedCategories)
        {
            if (group == null)
            {
                return;
            }

            foreach (var g in group)
            {
                if (g.Selected)
                {
                    allowedCategories.Add(g.Id);
                }

                this.GetSelectedAllowedProductGroups(g.Children, ref allowedCategories);
            }
        }

        /// <summary>
        /// Sets the guard synchronously on the UI thread before the observable starts, so the
        /// assignments below do not trigger the toggle subscriptions. If GetStatus throws, the flag
        /// is reset by the ThrownExceptions handler in the constructor.
        /// </summary>
        private IObservable<Unit> UpdateStatus()
        {
            this.Dispatcher.Invoke(() => this.IsUpdatingFromServer = true);
            return Observable.Start(() =>
                {
                    // The returned time is turned into hours by dividing by 60 and rounding up,
                    // for example 90 gives 2 and 120 gives 2.
                    var (status, time, ratio) = _controlService.GetStatus();

                    switch (status)
                    {
                        case Enums.PointStatus.Normal:
                            this.IsStopped = false;
                            this.IsBoosted = false;
                            this.StopHours = 0;
                            this.BoostHours = 0;
                            this.BoostRatio = 0;
                            break;
                        case Enums.PointStatus.Boosted:
                            this.StopHours = 0;
                            this.BoostHours = (int)Math.Ceiling(time / 60.0);
                            this.BoostRatio = ratio;
                            this.IsBoosted = true;
                            this.IsStopped = false;
                            break;
                        case Enums.PointStatus.Stopped:
                            this.BoostHours = 0;
                            this.StopHours = (int)Math.Ceiling(time / 60.0);
                            this.IsBoosted = false;
                            this.IsStopped = true;
                            this.BoostRatio = 0;
                            break;
                        // An unrecognised status clears everything and also marks the screen as
                        // not configured.
                        default:
                            this.IsStopped = false;
                            this.IsBoosted = false;
                            this.StopHours = 0;
                            this.BoostHours = 0;
                            this.BoostRatio = 0;
                            this.IsConfigurated = false;
                            break;
                    }

                    // Cleared only after every field is set, so user toggles start sending
                    // commands again from here on.
                    this.IsUpdatingFromServer = false;
                }, RxApp.MainThreadScheduler);
        }
    }
}
