/*
 * Loads and saves the kitchen plugin config as JSON through the remote configuration base class,
 * filling in missing values on load. Load takes the base result and applies defaults for the
 * cooking flag, token and cooking sources, starting a background save when any default was
 * applied. GetDefaultConfig gives the base class the config read by the older XML-based service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LazyCache;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk.Interfaces;
using EvoKitchenConfig = Clients.EvoKitchen.Models.EvoKitchenConfig;

namespace Plugin.App.Services.Configs
{
    /// <summary>
    /// Сервис настроек плагина для сохранения конфига на сервере
    /// </summary>
    public sealed class EvoKitchenConfigurationService : RemoteConfigurationService<EvoKitchenConfig>
    {
        private readonly IOperationService _operationService;
        private readonly ConfigurationService<EvoKitchenConfig> _oldConfigService;
        public EvoKitchenConfigurationService(ITerminalService terminalService, IOperationService operationService,
                                              GeneralTerminalInfo terminalInfo,
                                              ConfigurationService<EvoKitchenConfig> configurationService,
                                              IAppCache appCache, ILogger logger)
            : base(terminalService, terminalInfo, appCache, logger)
        {
            _oldConfigService = configurationService;
            _operationService = operationService;
        }

        /// <inheritdoc />
        protected override string ConfigFileName => "evo_kitchen_config.json";
        public override EvoKitchenConfig Load()
        {
            // Set when any default below is applied, so the config is saved only when it changed.
            bool needSave = false;
            EvoKitchenConfig config = base.Load();
            if (!config.AutomaticCookingEnabled.HasValue)
            {
                config.AutomaticCookingEnabled = true;
                needSave = true;
            }

            if (String.IsNullOrWhiteSpace(config.Token))
            {
                // A blank token is replaced by the id of the host terminals group, the same value
                // the old service uses as its default.
                config.Token = _operationService.GetHostTerminalsGroup().Id.ToString();
                needSave = true;
            }

            // A null or empty list is replaced by the four default source names.
            if (config.SourcesForCooking == null || !config.SourcesForCooking.Any())
            {
                config.SourcesForCooking = new List<string> { "EVO", "EVO WEB", "EVO IOS", "EVO ANDROID" };
                needSave = true;
            }

            if (needSave)
            {
                // The save is not awaited, so Load returns at once and the caller gets the filled
                // config even if the save later fails.
                Task.Run(() => Save(config));
            }
            return config;
        }

        protected override EvoKitchenConfig GetDefaultConfig()
        {
            // The old service's default leaves AutomaticCookingEnabled and SourcesForCooking null,
            // and Load above then fills them.
            return _oldConfigService.Load();
        }
    }
}
