using Clients.EvoKitchen.Clients;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Plugin.App.Services;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Autofac;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reactive.Disposables;

namespace Plugin
{
    /// <summary>
    /// Плагин только для FRONT OFFICE
    /// </summary>
    [Export(typeof(IFrontPlugin))]
    public class FrontPlugin : IFrontPlugin
    {
        public Dictionary<string, string> GetTags(IComponentContext context)
        {
            // Always an empty dictionary, never null.
            return new Dictionary<string, string>();
        }
        
        /// <summary>
        /// Метод для конфигурирования контейнера autofac
        /// </summary>
        /// <param name="builder">Контейнер</param>
        public void Configuration(ContainerBuilder builder)
        {
            #region Регистрация
            // Autofac's default lifetime applies, so every resolution creates a new client.
            builder.RegisterType<SettingsClient>().As<ISettingsClient>();
            builder.RegisterType<PingClient>().As<IPingClient>();
            builder.RegisterType<ControlClient>().As<IControlClient>();
            builder.RegisterType<OrdersClient>().As<IOrdersClient>();
            builder.RegisterType<NomenclatureClient>().As<INomenclatureClient>();
            
            // Each resolution of EvoKitchenConfig calls Get() again. The configuration service
            // must already be in the container, because this method does not register it.
            builder.Register(context => context.Resolve<RemoteConfigurationService<EvoKitchenConfig>>().Get()).AsSelf();
            #endregion
        }

        /// <summary>
        /// Метод, запускаемый после Autofac контейнера (связки RMS/UI/плагин)
        /// </summary>
        /// <param name="container">Контейнер autofac</param>
        /// <param name="subscription">Пул отписки удаляемых/перезагружаемых событий</param>
        public void Run(IContainer container, CompositeDisposable subscription)
        {
            var productGroupService = container.Resolve<IProductGroupService>();
            // The result is discarded, so this call runs only for its side effects.
            productGroupService.GetProductGroups(null);
        }

        /// <summary>
        /// Метод, запускаемый перед закрытием плагина
        /// </summary>
        /// <param name="container"></param>
        public void Stop(IContainer container)
        {
        }
    }
}
