/*
 * Checks how the plugin treats delivery orders created on the in-memory front: the cooking
 * duration read from external data or from a comment marker, confirmation by the allowed product
 * groups, and automatic sending to the kitchen. The delivery handler works in the background, so
 * these tests poll the log or the order with WaitFor. The worker tests instead get a worker whose
 * timer is stopped and run it once with Elapsed. Results are read from Current, the front's copy
 * of the order as it is now.
 */
using System;
using Plugin.App.Workers;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.Tests
{
    public class DeliveryTests
    {
        [Fact]
        public void NewDeliveryOrder_GetsTheDurationOfItsExternalData()
        {
            using var harness = new PluginHarness();
            // The external data holds "duration" = "25", which becomes a Duration of 25 minutes.
            var order = harness.Delivery("EVO", "101", comment: "Позвонить заранее", duration: "25");

            PluginHarness.WaitFor(() => harness.Log.Contains($"Для заказа {order.Number}:")); // the duration, then the comment
            Assert.Equal(TimeSpan.FromMinutes(25), harness.Current(order).Duration);
            Assert.Equal("Позвонить заранее", harness.Current(order).Comment);
        }

        [Fact]
        public void DurationRules_TheCommentMarkerIsAppliedAndRemoved_OtherOrdersStayAsTheyAre()
        {
            using var harness = new PluginHarness();
            // The marker sets 40 minutes. It is cut out of the comment, and the spaces on both
            // sides of it remain, which gives the double space asserted below.
            var marked = harness.Delivery("EVO", "101", comment: "Позвонить %duration:40% заранее");
            // The external duration is not a number, so the order gets no Duration. The comment
            // marker is not used in its place either, and the comment is kept as it was.
            var notANumber = harness.Delivery("EVO", "101", comment: "%duration:15%", duration: "abc");
            var unmarked = harness.Delivery("EVO", "101", comment: "Позвонить заранее");

            PluginHarness.WaitFor(() => harness.Current(marked).Duration.HasValue);
            // Neither order changes, so the test waits for their log lines instead of a change to
            // the order.
            PluginHarness.WaitFor(() => harness.Log.Contains("Не удалось получить числовое значение duration: abc") &&
                                        harness.Log.Contains($"В коментарии заказа {unmarked.Number}:"));
            Assert.Equal(TimeSpan.FromMinutes(40), harness.Current(marked).Duration);
            Assert.Equal("Позвонить  заранее", harness.Current(marked).Comment);
            Assert.Null(harness.Current(notANumber).Duration);
            Assert.Equal("%duration:15%", harness.Current(notANumber).Comment);
            Assert.Null(harness.Current(unmarked).Duration);
            Assert.Equal("Позвонить заранее", harness.Current(unmarked).Comment);
        }

        [Fact]
        public void UnconfirmedOrders_AreConfirmedOnlyWhenAllTheirProductsLieInTheAllowedGroups()
        {
            using var harness = new PluginHarness();
            var worker = harness.Worker<ProductGroupWorker>();
            // The config allows only Pizza. An order is confirmed only if every one of its
            // products lies in an allowed group, so 101,102 becomes New and 101,201 stays
            // Unconfirmed.
            var allowed = harness.Delivery("EVO", "101,102");
            var outside = harness.Delivery("EVO", "101,201");

            worker.Elapsed();
            Assert.Equal(DeliveryStatus.New, harness.Current(allowed).DeliveryStatus);
            Assert.Equal(DeliveryStatus.Unconfirmed, harness.Current(outside).DeliveryStatus);
        }

        [Fact]
        public void DueOrdersFromTheListedSources_AreSentToTheKitchen()
        {
            using var harness = new PluginHarness();
            var worker = harness.Worker<CookingWorker>();
            // The lower-case "evo web" still matches "EVO WEB" in the source list. A lead time of
            // 0 minutes makes the order due at once, while 60 minutes does not.
            var due = harness.Delivery("evo web", "101,201", minutes: 0);
            var unlisted = harness.Delivery("Телефон", "101", minutes: 0);
            var notDue = harness.Delivery("EVO", "101", minutes: 60);

            // With automatic cooking off, even the due order is left unprinted.
            harness.SaveConfig(config => config.AutomaticCookingEnabled = false);
            worker.Elapsed();
            Assert.All(harness.Current(due).Items, item => Assert.Null(item.PrintTime));

            harness.SaveConfig(config => config.AutomaticCookingEnabled = true);
            worker.Elapsed();
            // Every item of the due order is printed, not only the ones in allowed groups.
            Assert.All(harness.Current(due).Items, item => Assert.Equal(OrderItemStatus.Printed, item.Status));
            Assert.All(harness.Current(due).Items, item => Assert.NotNull(item.PrintTime));
            Assert.All(harness.Current(unlisted).Items, item => Assert.Null(item.PrintTime));
            Assert.All(harness.Current(notDue).Items, item => Assert.Null(item.PrintTime));
        }
    }
}
