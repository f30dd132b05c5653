using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    /// <summary>The class is created once when the plugin starts, and disposed when it stops.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Interfaces
{
    /// <summary>A class that subscribes to the front's events for the plugin's life.</summary>
    public interface IEventsHandler : IDisposable
    {
    }

    /// <summary>The plugin's part of the start: its registrations, what runs once the container is built, and the stop.</summary>
    public interface IFrontPlugin
    {
        /// <summary>Properties put on every log event of the plugin.</summary>
        Dictionary<string, string> GetTags(IComponentContext context);
        void Configuration(ContainerBuilder builder);
        void Run(IContainer container, CompositeDisposable subscription);
        void Stop(IContainer container);
    }
}

namespace Plugin.Sdk.Models
{
    public sealed class GeneralTerminalInfo
    {
        public GeneralTerminalInfo(Guid terminalGroupId, string configDirectory)
        {
            TerminalGroupId = terminalGroupId;
            ConfigDirectory = configDirectory;
        }

        public Guid TerminalGroupId { get; }
        /// <summary>The folder of the plugin's configuration.</summary>
        public string ConfigDirectory { get; }
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>Marks the events of the returned logger as not to be reported to Sentry.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        /// <summary>The plugin's container, set when the plugin starts.</summary>
        public static IContainer Container { get; internal set; }
    }
}
