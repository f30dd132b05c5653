using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Workers;
using Xunit;

namespace Plugin.Tests
{
    public class KitchenServerTests
    {
        /// <summary>
        /// The ids of all orders the server now holds for this point.
        /// </summary>
        private static Guid[] SentOrders(PluginHarness harness) =>
            harness.ServerState().GetProperty("orders").EnumerateArray().Select(order => order.GetProperty("id").GetGuid()).ToArray();

        [Fact]
        public void OrdersOfANewerRevision_AreConvertedAndSentToTheKitchenServer()
        {
            using var harness = new PluginHarness();
            var worker = harness.Worker<OrderSendWorker>();
            harness.Front.CreateHallOrder(new[] { "101" });
            // The first run only notes the latest revision. The hall order created before it is
            // never sent, which is why the assert below expects just two orders.
            worker.Elapsed(); // takes the latest revision
            var hall = harness.Front.CreateHallOrder(new[] { "201" });
            var delivery = harness.Delivery("EVO", "101,102", minutes: 30);

            worker.Elapsed();
            var orders = harness.ServerState().GetProperty("orders").EnumerateArray().ToDictionary(order => order.GetProperty("id").GetGuid());
            // Ids are compared sorted, so the order in which the server stores them does not
            // matter.
            Assert.Equal(new[] { hall.Id, delivery.Id }.OrderBy(id => id), orders.Keys.OrderBy(id => id));
            Assert.Equal("hall", orders[hall.Id].GetProperty("serviceType").GetString());
            Assert.Equal("created", orders[hall.Id].GetProperty("status").GetString());
            Assert.Equal("delivery", orders[delivery.Id].GetProperty("serviceType").GetString());
            Assert.Equal("EVO", orders[delivery.Id].GetProperty("source").GetString());
            Assert.Equal(new[] { "101", "102" }, orders[delivery.Id].GetProperty("items").EnumerateArray().Select(item => item.GetProperty("number").GetString()));
        }

        [Fact]
        public void SendingRules_AnOrderWaitsForItsDuration_AFailedSendWarnsAndGoesOnTheNextRound()
        {
            using var harness = new PluginHarness();
            var worker = harness.Worker<OrderSendWorker>();
            harness.Front.CreateHallOrder(new[] { "101" });
            worker.Elapsed();

            // A delivery with an external duration is held back until the handler has set its
            // Duration. The run straight after creating it therefore sends nothing.
            var delivery = harness.Delivery("EVO", "101", duration: "30");
            worker.Elapsed();
            Assert.Empty(SentOrders(harness));
            PluginHarness.WaitFor(() => harness.Current(delivery).Duration.HasValue);
            worker.Elapsed();
            Assert.Equal(new[] { delivery.Id }, SentOrders(harness));

            // Adding "missing/" points the URL at a path the server does not serve, so sending
            // fails and a warning goes to the front's output.
            harness.SaveConfig(config => config.Server += "missing/");
            var hall = harness.Front.CreateHallOrder(new[] { "201" });
            worker.Elapsed();
            Assert.Contains("[Braleria Kitchen] Предупреждение: Не удалось отправить данные", harness.Output.ToString());
            Assert.DoesNotContain(hall.Id, SentOrders(harness));

            // After the server is restored, the next run sends the hall order that failed before,
            // so a failed send is tried again on the following round.
            harness.SaveConfig(config => config.Server = harness.ServerUrl);
            worker.Elapsed();
            Assert.Contains(hall.Id, SentOrders(harness));
        }

        [Fact]
        public void Ping_ReachesTheKitchenServer()
        {
            using var harness = new PluginHarness();
            harness.Worker<PingWorker>().Elapsed();
            // The ping is made in the background, so the test waits until the server has recorded
            // its time.
            PluginHarness.WaitFor(() => harness.ServerState().GetProperty("lastPing").ValueKind == JsonValueKind.String);
        }

        [Fact]
        public void Menu_CategoriesAndItems_ReachTheKitchenServer()
        {
            using var harness = new PluginHarness();
            harness.Worker<NomenclatureSendWorker>().Elapsed();
            var state = harness.ServerState();
            Assert.Equal(new[] { "Кухня", "Напитки" }, state.GetProperty("categories").EnumerateArray().Select(category => category.GetProperty("name").GetString()));
            var items = state.GetProperty("items").EnumerateArray().ToList();
            Assert.Equal(new[] { "101", "102", "103", "201", "301" }, items.Select(item => item.GetProperty("number").GetString()));
            // The first item is expected to belong to the first category, by its id.
            Assert.Equal(state.GetProperty("categories")[0].GetProperty("id").GetGuid(), items[0].GetProperty("categoryId").GetGuid());
        }

        [Fact]
        public void NothingIsSent_WithTheKitchenTableOff_AndNoMenu_WhenTheServerDoesNotUpdateIt()
        {
            // With the kitchen table off, none of the three workers sends anything: no orders, no
            // ping and no menu.
            using (var harness = new PluginHarness(kitchenTableEnabled: false))
            {
                harness.Front.CreateHallOrder(new[] { "101" });
                harness.Worker<OrderSendWorker>().Elapsed();
                harness.Front.CreateHallOrder(new[] { "201" });
                harness.Worker<OrderSendWorker>().Elapsed();
                harness.Worker<PingWorker>().Elapsed();
                harness.Worker<NomenclatureSendWorker>().Elapsed();
                Thread.Sleep(5000); // the ping would run in the background, and a process's first call takes seconds under Mono
                var state = harness.ServerState();
                Assert.Equal(JsonValueKind.Null, state.GetProperty("lastPing").ValueKind);
                Assert.Empty(SentOrders(harness));
                Assert.Empty(state.GetProperty("items").EnumerateArray());
            }

            // Here the server's own settings turn menu updates off, so the menu worker sends no
            // categories.
            using (var harness = new PluginHarness(updateMenuEnabled: false))
            {
                harness.Worker<NomenclatureSendWorker>().Elapsed();
                Assert.Empty(harness.ServerState().GetProperty("categories").EnumerateArray());
            }
        }

        [Fact]
        public void ControlService_ReportsThePointStateOfTheKitchenServer()
        {
            using var harness = new PluginHarness();
            var control = harness.Container.Resolve<IControlService>();
            // GetStatus returns the status, the minutes and the boost factor. A point with nothing
            // set reads (Normal, 0, 0).
            Assert.Equal((PointStatus.Normal, 0, 0f), control.GetStatus());

            control.SetPause(90);
            Assert.Equal((PointStatus.Stopped, 90, 0f), control.GetStatus());
            // Resume clears the pause before the boost is set, and UnBoost brings the point back
            // to Normal with zeros.
            control.SetResume();
            control.SetBoost(60, 1.5f);
            Assert.Equal((PointStatus.Boosted, 60, 1.5f), control.GetStatus());
            control.SetUnBoost();
            Assert.Equal((PointStatus.Normal, 0, 0f), control.GetStatus());

            harness.StopServer();
            // Once the server is gone, the status is reported as Unconfigured.
            Assert.Equal(PointStatus.Unconfigured, control.GetStatus().status);
        }
    }
}
