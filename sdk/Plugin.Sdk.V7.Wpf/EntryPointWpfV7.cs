/*
 * Starts and stops the plugin inside the host. The constructor opens a file logger, registers the
 * host's services, the shared cache and the terminal info, and registers the optional
 * folder-backed terminal service. It then auto-registers the plugin assembly's classes before the
 * plugin's own registrations, builds the container and publishes it. Next it re-tags the logger,
 * registers views, resolves every [Precreation] class and calls the plugin's Run. A failure
 * anywhere in that sequence is logged as fatal and rethrown. Dispose reverses the sequence and
 * closes the log last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using Serilog.Core;
using Serilog.Core.Enrichers;
using Locator = Splat.Locator;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Impl
{
    /// <summary>
    /// The plugin's entry point, created by iikoFront: builds the Autofac container, creates every
    /// [Precreation] class and runs the plugin; disposing it stops them all.
    /// </summary>
    public abstract class EntryPointWpfV7<TPlugin, TConstants> : Resto.Front.Api.IFrontPlugin
        where TPlugin : Interfaces.IFrontPlugin, new()
        where TConstants : GeneralConstantsService, new()
    {
        private readonly TPlugin _plugin = new TPlugin();
        private readonly List<object> _precreated = new List<object>();
        private readonly CompositeDisposable _subscription = new CompositeDisposable();
        /// <summary>
        /// Owns the file sink and is disposed last. _logger is swapped for a tagged logger derived
        /// from it once the container is built.
        /// </summary>
        private readonly Logger _rootLogger;
        private readonly IContainer _container;
        private ILogger _logger;

        protected EntryPointWpfV7()
        {
            var constants = new TConstants();
            var configDirectory = FrontServices.ConfigDirectory;
            _rootLogger = GetLoggerConfiguration().WriteTo.File(Path.Combine(configDirectory, constants.LogFileName)).CreateLogger();
            _logger = _rootLogger;
            try
            {
                var builder = new ContainerBuilder();
                builder.RegisterInstance(FrontServices.Operations).As<IOperationService>();
                builder.RegisterInstance(FrontServices.Notifications).As<INotificationService>();
                builder.RegisterInstance(FrontServices.Credentials).As<ICredentials>();
                // Registered as a delegate rather than an instance, so each resolve reads _logger
                // at that moment. Anything resolved after the tags are added gets the tagged
                // logger.
                builder.Register(_ => _logger).As<ILogger>();
                builder.RegisterInstance(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())))).As<IAppCache>();
                // Settings services built on RemoteConfigurationService store their files under
                // this group id.
                builder.RegisterInstance(new GeneralTerminalInfo(FrontServices.Operations.GetHostTerminalsGroup().Id, configDirectory));
                builder.RegisterInstance(constants).AsSelf().As<GeneralConstantsService>();
                // When this is false, no ITerminalService is registered, and resolving a
                // RemoteConfigurationService subclass fails.
                if (ConnectionWithMq)
                {
                    var folder = Path.Combine(configDirectory, constants.TerminalServiceFolderName);
                    builder.RegisterInstance(new FolderTerminalService(folder)).As<ITerminalService>();
                }
                builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();

                var assembly = typeof(TPlugin).Assembly;
                PreBuild(builder, assembly);
                // Runs after PreBuild, so for the same service the plugin's registration comes
                // later, and Autofac resolves the latest one by default.
                _plugin.Configuration(builder);
                _container = builder.Build();
                PluginContext.Container = _container;
                // GetTags runs before the swap, so anything it resolves still gets the untagged
                // root logger.
                _logger = _rootLogger.ForContext(_plugin.GetTags(_container).Select(tag => new PropertyEnricher(tag.Key, tag.Value)));
                RegisterViews(assembly);

                // The attribute must be on the type itself; a base class carrying it does not
                // count because inherit is false.
                foreach (var type in GetLoadableTypes(assembly).Where(type => type.IsDefined(typeof(PrecreationAttribute), false)))
                {
                    // An exception here goes to the catch below, which logs it and rethrows out of
                    // the constructor.
                    _precreated.Add(_container.Resolve(type));
                    _logger.Information("Создан {Type}", type.Name);
                }

                _plugin.Run(_container, _subscription);
                _logger.Information("Плагин {Plugin} запущен", assembly.GetName().Name);
            }
            catch (Exception e)
            {
                _logger.Fatal(e, "Плагин не запущен: {ErrorMessage}", e.Message);
                throw;
            }
        }

        /// <summary>Whether the plugin keeps its settings through the terminal service.</summary>
        protected virtual bool ConnectionWithMq => false;

        protected abstract LoggerConfiguration GetLoggerConfiguration();

        /// <summary>
        /// Registers the plugin assembly's classes by themselves, their interfaces and base types: one instance of
        /// each settings service and of each disposable class (they keep subscriptions or timers for the plugin's
        /// life), a new one of the others (view models, services, which take the current settings) at each use.
        /// </summary>
        public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            // Takes only public, concrete, non-generic classes; entry points are left out.
            foreach (var type in GetLoadableTypes(assembly).Where(IsRegistered))
            {
                // For example, a class deriving from RemoteConfigurationService<Settings> is also
                // resolvable as that base type, which is how other classes ask for the settings.
                var registration = builder.RegisterType(type).AsSelf().AsImplementedInterfaces().As(GetBaseTypes(type).ToArray());
                // All other classes keep Autofac's default of a new instance at each resolve.
                if (typeof(IDisposable).IsAssignableFrom(type) || GetBaseTypes(type).Any(IsSettingsService))
                {
                    registration.SingleInstance();
                }
            }

            return builder;
        }

        public void Dispose()
        {
            // Called first, while the container and the precreated classes are still alive.
            _plugin.Stop(_container);
            foreach (var disposable in _precreated.OfType<IDisposable>())
            {
                disposable.Dispose();
            }
            _subscription.Dispose();
            _container.Dispose();
            _logger.Information("Плагин остановлен");
            // Disposed last, so the stop message above still reaches the file.
            _rootLogger.Dispose();
        }

        /// <summary>The views for ReactiveUI's view locator.</summary>
        private static void RegisterViews(Assembly assembly)
        {
            foreach (var type in GetLoadableTypes(assembly).Where(IsRegistered))
            {
                foreach (var viewFor in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IViewFor<>)))
                {
                    // Views are created by their parameterless constructor, not through the
                    // container, and each lookup makes a new one.
                    Locator.CurrentMutable.Register(() => Activator.CreateInstance(type), viewFor);
                }
            }
        }

        private static bool IsRegistered(Type type) =>
            type.IsClass && type.IsPublic && !type.IsAbstract && !type.IsGenericTypeDefinition &&
            !typeof(Resto.Front.Api.IFrontPlugin).IsAssignableFrom(type);

        /// <summary>
        /// Matches only the open generic types themselves. GetBaseTypes supplies every ancestor, so
        /// a class deriving from them at any depth counts.
        /// </summary>
        private static bool IsSettingsService(Type type) =>
            type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(ConfigurationService<>) ||
                                   type.GetGenericTypeDefinition() == typeof(RemoteConfigurationService<>));

        private static IEnumerable<Type> GetBaseTypes(Type type)
        {
            // Stops before object, so a class deriving straight from object yields no base types.
            for (var baseType = type.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
            {
                yield return baseType;
            }
        }

        /// <summary>The assembly's types that load here (without WPF, the views and the resource services do not).</summary>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load come back as null entries and are dropped.
                types = e.Types.Where(type => type != null).ToArray();
            }

            return types.Where(Loads);
        }

        /// <summary>
        /// Only a TypeLoadException marks a type as not loadable; any other exception propagates.
        /// </summary>
        private static bool Loads(Type type)
        {
            try
            {
                typeof(IDisposable).IsAssignableFrom(type); // sets the type up, which fails where a field's type is absent
                return true;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }
}
