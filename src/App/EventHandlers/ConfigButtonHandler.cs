/*
 * Adds an entry to the host's plugins menu when the handler is constructed, and opens the
 * configurator dialog from it for users who pass the admin permission check. The constructor
 * stores the services, registers the button with OpenConfigurator as its callback and keeps the
 * returned handle in a CompositeDisposable. Dispose releases that handle when the handler is
 * unloaded.
 */
using Autofac;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.App.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive.Disposables;

namespace Plugin.App.EventHandlers
{
    /// <summary>
    /// Обработчик добавления кнопки в меню плагинов
    /// </summary>
    [Precreation]
    public sealed class ConfigButtonHandler : IEventsHandler
    {
        //Отписываемся при выгрузке
        private readonly IDisposable _subscription;
        private readonly IOperationService _operations;
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;

        public ConfigButtonHandler(IOperationService operations, ILogger logger, IDialogService dialogService)
        {
            _operations = operations;
            _logger = logger;
            _dialogService = dialogService;

            // The composite wraps the single registration handle so Dispose has one object to
            // release.
            CompositeDisposable disposable = new CompositeDisposable();

            //Добавляем кнопку в меню плагинов
            disposable.Add(_operations.AddButtonToPluginsMenu("Конфигурация Braleria Kitchen",
                                                              OpenConfigurator));
            _subscription = disposable;
        }

        /// <summary>
        /// Callback for the menu button. The host passes a view manager and a receipt printer; only
        /// the view manager is used, for the permission check and for the dialog.
        /// </summary>
        private void OpenConfigurator((IViewManager viewManager, IReceiptPrinter _) args)
        {
            // When the check fails the method returns without showing anything.
            if (args.viewManager.CheckAdminPermission())
            {
                try
                {
                    // The Autofac NamedParameter is matched by the constructor parameter name
                    // viewManager, so the view model receives the same view manager the button
                    // callback got.
                    _dialogService.ShowDialog<EvoKitchenConfiguratorViewModel>(ProcessAttachingType.Process,
                                                                               ScreenHelper.GetPrimaryScreen(),
                                                                               new NamedParameter("viewManager",
                                                                                   args.viewManager));
                }
                catch (Exception e)
                {
                    // Errors from building or showing the dialog are logged and swallowed, so they
                    // do not reach the caller of the menu callback.
                    _logger.Error(e, e.Message);
                }
            }
        }
        /// <summary>
        /// Отписываемся от событий
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
