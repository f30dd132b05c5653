/*
 * Moves delivery orders into cooking once they are close enough to their delivery time. Each tick
 * reads the remote configuration and stops when no cooking sources are set or automatic cooking is
 * off. It then narrows the delivery orders through a chain of filters and hands each remaining
 * order to the cooking service. The constructor passes a 15-second interval to the base worker and
 * starts it.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class CookingWorker : BaseWorker
    {
        private readonly IOperationService _operationService;

        private readonly ICookingService _cookingService;
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;

        public CookingWorker(ILogger logger, IOperationService operationService, ICookingService cookingService, RemoteConfigurationService<EvoKitchenConfig> configurationService)
            : base(nameof(CookingWorker), TimeSpan.FromSeconds(15), logger: logger)
        {
            _operationService = operationService;

            _cookingService = cookingService;
            _configurationService = configurationService;
            Start();
        }

        public override void Elapsed()
        {
            var config = _configurationService.Get();

            if (config.SourcesForCooking == null || !config.SourcesForCooking.Any())
            {
                return;
            }

            // An unset AutomaticCookingEnabled counts as enabled.
            if (!config.AutomaticCookingEnabled.GetValueOrDefault(true))
            {
                return;
            }

            // Keeps orders that have a positive sum, a status below 4 when cast to int, at least
            // one item with no print time, and an origin matching a configured source regardless
            // of case.
            var latestDeliveryOrders = _operationService.GetDeliveryOrders()
                .Where(item => item.ResultSum > 0 && (int) item.DeliveryStatus < 4)
                .Where(item => item.Items.Any(x => !x.PrintTime.HasValue))
                .Where(item => config.SourcesForCooking.Any(source => source.Equals(item.OriginName, StringComparison.OrdinalIgnoreCase)))
                .Where(item =>
                {
                    // For orders not delivered by client, cooking may start once the expected
                    // delivery time minus the order's Duration has passed: an order expected at
                    // 18:00 with a 40-minute duration qualifies after 17:20. A null Duration
                    // counts as zero.
                    if (item.OrderType.OrderServiceType != Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient)
                    {
                        return item.ExpectedDeliverTime.AddSeconds(-1 * (item.Duration?.TotalSeconds ?? 0)) < DateTime.Now;
                    }

                    return true;
                });

            // With local duration on, orders not delivered by client must also be within
            // LocalDuration minutes of delivery, so the later of the two thresholds decides, and
            // client-delivered orders skip any time check. With it off, client-delivered orders
            // get the same Duration check as the rest.
            if (config.LocalDurationEnabled)
            {
                latestDeliveryOrders = latestDeliveryOrders.Where(item =>
                {
                    if (item.OrderType.OrderServiceType != Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient)
                    {
                        return item.ExpectedDeliverTime.AddMinutes(-1 * config.LocalDuration) < DateTime.Now;
                    }

                    return true;
                });
            }
            else
            {
                latestDeliveryOrders = latestDeliveryOrders.Where(item =>
                {
                    if (item.OrderType.OrderServiceType == Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryByClient)
                    {
                        return item.ExpectedDeliverTime.AddSeconds(-1 * (item.Duration?.TotalSeconds ?? 0)) < DateTime.Now;
                    }

                    return true;
                });
            }

            // The query is deferred, so the count, this log and the loop each run it again against
            // fresh orders and the current time.
            if (latestDeliveryOrders.Count() > 1)
            {
                Logger.Information("[{WorkerName}] Список заказов для перевода в готовку: {@OrderNumber}", nameof(CookingWorker), latestDeliveryOrders.Select(x => x.Number));
            }

            foreach (IDeliveryOrder order in latestDeliveryOrders)
            {
                // Failures are caught and logged per order, so one failing order does not stop the
                // rest.
                try
                {
                    Logger.Information("[{WorkerName}] Начало перевода заказа {OrderNumber} в готовку", nameof(CookingWorker), order.Number);
                    _cookingService.StartOrderCooking(order, _operationService);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, exception.Message);
                }
            }
        }
    }
}
