/*
 * Periodically pushes menu data to the kitchen service. The constructor passes a 12-hour interval
 * to the base worker and starts it. Each tick needs the kitchen table enabled in the remote
 * configuration and the menu update flag set in settings fetched through the container-resolved
 * settings client; it then sends categories and after them items.
 */
using Autofac;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Serilog;
using System;

namespace Plugin.App.Workers
{
    [Precreation]
    public class NomenclatureSendWorker : BaseWorker
    {
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;
        private readonly INomenclatureService _nomenclatureService;

        public NomenclatureSendWorker(INomenclatureService nomenclatureService, RemoteConfigurationService<EvoKitchenConfig> configurationService, ILogger logger) : base(nameof(NomenclatureSendWorker), TimeSpan.FromHours(12), logger: logger)
        {
            _configurationService = configurationService;
            _nomenclatureService = nomenclatureService;

            Start();
        }

        public override void Elapsed()
        {
            if (!_configurationService.Get().KitchenTableEnabled)
            {
                return;
            }

            var configuration = PluginContext.Container.Resolve<ISettingsClient>().GetSettings().Data;

            // A null settings payload skips the tick instead of failing it.
            if (configuration == null)
            {
                return;
            }

            if (!configuration.UpdateMenuEnabled)
            {
                return;
            }

            _nomenclatureService.TrySendCategories();

            _nomenclatureService.TrySendItems();
        }
    }
}
