/*
 * Declares the plugin's WPF entry point by binding FrontPlugin and GeneralConstantsService into
 * the EntryPointWpfV7 base, enabling the MQ connection and otherwise deferring logging setup and
 * container building to the base class.
 */
using Autofac;
using Plugin.Sdk;
using Plugin.Sdk.Impl;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Plugin.Sdk.Services;
using Resto.Front.Api.Attributes;
using Serilog;
using System.Reactive.Disposables;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Windows.Controls;
using Plugin.App.Services;
using Clients.EvoKitchen.Clients;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;

namespace Plugin
{
    [PluginLicenseModuleId(21016318)]
    public sealed class EntryPoint : EntryPointWpfV7<FrontPlugin, GeneralConstantsService>
    {
        /// <summary>
        /// Fixed at true, so the base class is always told to use the MQ connection.
        /// </summary>
        protected override bool ConnectionWithMq => true;

        protected override LoggerConfiguration GetLoggerConfiguration()
        {
            // Returned empty, with no sinks or minimum level configured.
            return new LoggerConfiguration();
        }

        public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            // Adds no registrations of its own and returns the base builder unchanged.
            return base.PreBuild(builder, assembly);
        }
    }
}
