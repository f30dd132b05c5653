using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Xml.Serialization;
using Autofac;
using Clients.EvoKitchen.Models;
using FrontHost;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// The plugin started as FrontHost starts it, on the in-memory front of front.json, with the kitchen server
    /// stand-in on a free port of 127.0.0.1 and a config folder holding an old XML config that points at it.
    /// </summary>
    public sealed class PluginHarness : IDisposable
    {
        public static readonly Guid TerminalGroup = Guid.Parse("6f9d2a10-0000-4000-8000-000000000001");
        public static readonly Guid Pizza = Guid.Parse("6f9d2a10-0000-4000-8000-0000000000b1");
        public static readonly Guid Drinks = Guid.Parse("6f9d2a10-0000-4000-8000-0000000000b3");

        private readonly KitchenServer.KitchenServer _server;
        private EntryPoint _plugin;

        public PluginHarness(bool kitchenTableEnabled = true, string typed = "", bool updateMenuEnabled = true)
        {
            // Each harness gets a fresh folder, so tests share no log, config or stored files.
            ConfigDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString())).FullName;
            var port = FreePort();
            ServerUrl = $"http://127.0.0.1:{port}/";
            var settings = Path.Combine(ConfigDirectory, "server-settings.json");
            // bool.ToString gives "True"; ToLower turns it into the JSON literal true.
            File.WriteAllText(settings, $"{{\"updateMenuEnabled\": {updateMenuEnabled.ToString().ToLower()}}}");
            _server = new KitchenServer.KitchenServer(port, settings);
            _server.Start();

            // The XML config holds only the server, the kitchen table flag and Pizza; the first
            // start fills in the other values.
            var oldConfig = new EvoKitchenConfig { Server = ServerUrl, KitchenTableEnabled = kitchenTableEnabled, AllowedProductGroups = new List<Guid> { Pizza } };
            using (var file = File.Create(Path.Combine(ConfigDirectory, "evo_kitchen_config.xml")))
            {
                new XmlSerializer(typeof(EvoKitchenConfig)).Serialize(file, oldConfig);
            }

            Output = new StringWriter();
            // The typed text feeds the front's input, one line per prompt; the front's output is
            // kept for asserts.
            Front = new Front(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.json"), new StringReader(typed), Output);
            StartPlugin();
            // the first start stores the XML config in the background: a later save must not be overwritten by it
            WaitFor(() => Log.Contains("Настройки evo_kitchen_config.json сохранены"));
        }

        public Front Front { get; }
        public StringWriter Output { get; }
        public string ConfigDirectory { get; }
        public string ServerUrl { get; }
        public IContainer Container => PluginContext.Container;

        public string Log
        {
            get
            {
                // ReadWrite sharing lets the log be read while the plugin may still hold it open
                // for writing.
                using var stream = new FileStream(Path.Combine(ConfigDirectory, "plugin.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>The precreated worker, its timer stopped once its run under way has ended: the test runs it.</summary>
        public T Worker<T>() where T : IDisposable
        {
            var worker = Container.Resolve<T>();
            worker.Dispose();
            return worker;
        }

        /// <summary>What the kitchen server keeps for this point.</summary>
        public JsonElement ServerState()
        {
            using var client = new RestClient(ServerUrl);
            // The server keys each point's state by the Token header, which is the terminal group
            // id.
            var response = client.Execute(new RestRequest("api/state").AddHeader("Token", TerminalGroup.ToString()));
            return JsonDocument.Parse(response.Content).RootElement;
        }

        public void StopServer() => _server.Dispose();

        /// <summary>
        /// Products are split on commas: "101,102" gives two items. A null duration leaves the
        /// external data empty.
        /// </summary>
        public IDeliveryOrder Delivery(string source, string products, int minutes = 60, string comment = "", string duration = null) =>
            Front.CreateDeliveryOrder(source, products.Split(','), minutes, comment,
                                      duration == null ? new Dictionary<string, string>() : new Dictionary<string, string> { ["duration"] = duration });

        /// <summary>The front's copy of the order as it is now.</summary>
        public IDeliveryOrder Current(IOrder order) => Front.GetDeliveryOrders().Single(current => current.Id == order.Id);

        /// <summary>Saves a changed copy of the plugin's config, as the configurator does.</summary>
        public void SaveConfig(Action<EvoKitchenConfig> change)
        {
            var settings = Container.Resolve<RemoteConfigurationService<EvoKitchenConfig>>();
            // The JSON round trip gives a separate copy, so the change does not reach the
            // service's current config before Save.
            var config = JsonSerializer.Deserialize<EvoKitchenConfig>(JsonSerializer.Serialize(settings.Get()));
            change(config);
            settings.Save(config);
        }

        /// <summary>
        /// Polls every 100 ms; if the time runs out, the final check fails with "timed out".
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), "timed out");
        }

        /// <summary>Starts the plugin as FrontHost does, on the config folder.</summary>
        public void StartPlugin()
        {
            Program.HandServices(Front, ConfigDirectory);
            _plugin = new EntryPoint();
        }

        public void StopPlugin()
        {
            // Clearing the field lets Dispose call this again after a test has already stopped the
            // plugin.
            _plugin?.Dispose();
            _plugin = null;
        }

        public void Dispose()
        {
            StopPlugin();
            _server.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the kitchen
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
