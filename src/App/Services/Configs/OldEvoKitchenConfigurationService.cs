/*
 * Reads the earlier XML plugin config, kept for converting its data into the newer JSON config.
 * Its default config sets the server address and uses the host terminals group id as the token. It
 * leaves the cooking flag and sources null, so the newer service's Load detects them as missing
 * and fills them in.
 */
using LazyCache;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using System;
using Clients.EvoKitchen.Models;

namespace Plugin.App.Services.Configs
{
    /// <summary>
    /// Сервис настроек плагина. Использовать только для конвертации данных в новый конфиг!
    /// </summary>
    [Obsolete("Не использовать, создан для работы со старым конфигом.")]
    public sealed class OldEvoKitchenConfigurationService : ConfigurationService<EvoKitchenConfig>
    {
        /// <summary>
        /// Used only to compute the default token from the host terminals group.
        /// </summary>
        private readonly IOperationService _operationService;

        public OldEvoKitchenConfigurationService(GeneralTerminalInfo generalTerminal,
                                                 IOperationService operationService,
                                                 IAppCache appCache, ILogger logger)
            : base(generalTerminal, appCache, logger)
        {
            _operationService = operationService;
        }

        /// <inheritdoc />
        protected override string ConfigFileName => "evo_kitchen_config.xml";
        //PROD: настройки по умолчанию
        /// <inheritdoc />
        protected override EvoKitchenConfig GetDefaultConfig() =>
            new EvoKitchenConfig
            {
                Server = "https://kitchen-server.example/",
                Token = _operationService.GetHostTerminalsGroup().Id.ToString(),
                AutomaticCookingEnabled = null,
                SourcesForCooking = null
            };
    }
}
