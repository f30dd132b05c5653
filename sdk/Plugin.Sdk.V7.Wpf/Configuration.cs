using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Xml.Serialization;
using LazyCache;
using Plugin.Sdk.Models;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
    /// <summary>The plugin's constants; a plugin may derive its own.</summary>
    public class GeneralConstantsService
    {
        /// <summary>The log's file, in the plugin's config folder.</summary>
        public virtual string LogFileName => "plugin.log";

        /// <summary>The folder, in the plugin's config folder, that stands in for the terminal service.</summary>
        public virtual string TerminalServiceFolderName => "TerminalService";
    }

    /// <summary>Settings kept in an XML file in the plugin's config folder.</summary>
    public abstract class ConfigurationService<T> where T : class
    {
        private readonly GeneralTerminalInfo _terminalInfo;

        protected ConfigurationService(GeneralTerminalInfo terminalInfo, IAppCache appCache, ILogger logger)
        {
            _terminalInfo = terminalInfo;
            Logger = logger;
        }

        protected ILogger Logger { get; }
        protected abstract string ConfigFileName { get; }
        protected abstract T GetDefaultConfig();

        /// <summary>The file's settings, or the default ones where there is no file.</summary>
        public virtual T Load()
        {
            var path = Path.Combine(_terminalInfo.ConfigDirectory, ConfigFileName);
            if (!File.Exists(path))
            {
                return GetDefaultConfig();
            }

            using var stream = File.OpenRead(path);
            Logger.Information("Загружены настройки из {Path}", path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }

    /// <summary>Settings kept as JSON through the terminal service, for the terminal group.</summary>
    public abstract class RemoteConfigurationService<T> where T : class
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        private readonly ITerminalService _terminalService;
        private readonly GeneralTerminalInfo _terminalInfo;
        private readonly IAppCache _appCache;
        private readonly Subject<T> _changed = new Subject<T>();

        protected RemoteConfigurationService(ITerminalService terminalService, GeneralTerminalInfo terminalInfo,
                                             IAppCache appCache, ILogger logger)
        {
            _terminalService = terminalService;
            _terminalInfo = terminalInfo;
            _appCache = appCache;
            Logger = logger;
        }

        protected ILogger Logger { get; }
        protected abstract string ConfigFileName { get; }
        protected abstract T GetDefaultConfig();

        /// <summary>Each saved config.</summary>
        public IObservable<T> Changed => _changed.AsObservable();

        private string CacheKey => $"{GetType().FullName}/{ConfigFileName}";

        /// <summary>The stored settings, or the default ones where none are stored.</summary>
        public virtual T Load()
        {
            var json = _terminalService.GetFile(_terminalInfo.TerminalGroupId, ConfigFileName);
            return json == null ? GetDefaultConfig() : JsonSerializer.Deserialize<T>(json);
        }

        /// <summary>The cached settings, loaded where they are not cached.</summary>
        public T Get() => _appCache.GetOrAdd(CacheKey, Load);

        public void Save(T config)
        {
            _terminalService.SaveFile(_terminalInfo.TerminalGroupId, ConfigFileName, JsonSerializer.Serialize(config, JsonOptions));
            _appCache.Add(CacheKey, config);
            Logger.Information("Настройки {ConfigFileName} сохранены", ConfigFileName);
            _changed.OnNext(config);
        }
    }
}
