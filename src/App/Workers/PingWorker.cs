/*
 * Sends a ping to the kitchen service through the container-resolved ping client. The constructor
 * passes a 5-minute interval to the base worker and starts it, and each tick does nothing while
 * the kitchen table is disabled in the remote configuration.
 */
using Autofac;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using System;
using System.Threading.Tasks;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class PingWorker : BaseWorker
    {
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;

        public PingWorker(RemoteConfigurationService<EvoKitchenConfig> configurationService, ILogger logger) : base(nameof(PingWorker), TimeSpan.FromMinutes(5), logger: logger)
        {
            _configurationService = configurationService;
            Start();
        }

        public override void Elapsed()
        {
            if (!_configurationService.Get().KitchenTableEnabled)
            {
                return;
            }

            // The ping runs on a thread-pool task that is not awaited, so the tick returns at once
            // and errors from the ping are not observed here.
            Task.Run(() => PluginContext.Container.Resolve<IPingClient>().SendPing());
        }
    }
}
