/*
 * Sends changed orders to the kitchen service once a minute, tracking progress by order revision.
 * The first enabled tick only records the highest existing revision as a baseline, so orders
 * present at that point are not sent. Later ticks collect orders with a higher revision, merge
 * back orders deferred earlier, and defer any delivery order whose duration is not yet correct.
 * The rest go to the container-resolved order service, and the revision advances only when that
 * send succeeds.
 */
using Autofac;
using Awesome.Worker.Base;
using DynamicData;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.EvoKitchen.Models;

namespace Plugin.App.Workers
{
    [Precreation]
    public class OrderSendWorker : BaseWorker
    {
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;
        private readonly IOperationService _operationService;

        /// <summary>
        /// Delivery orders held back because their duration was not yet correct; they are merged
        /// into the next tick's batch.
        /// </summary>
        private readonly List<IOrder> _stackedOrders;
        /// <summary>
        /// Highest revision already sent; zero means no baseline has been taken yet.
        /// </summary>
        private          int          _revision;

        public OrderSendWorker(ILogger logger, IOperationService operationService, RemoteConfigurationService<EvoKitchenConfig> configurationService) : base(nameof(OrderSendWorker), TimeSpan.FromMinutes(1), logger: logger)
        {
            _configurationService = configurationService;
            _operationService = operationService;
            _stackedOrders = new List<IOrder>();
            _revision = 0;
            Start();
        }

        public override void Elapsed()
        {
            if (!_configurationService.Get().KitchenTableEnabled)
            {
                return;
            }

            // If no orders exist, GetLatestRevision returns zero and the next tick tries again.
            if (_revision == 0)
            {
                _revision = GetLatestRevision();
                return;
            }

            var latestOrders = GetLatestOrders();
            // Runs before the duration check so deferred orders are checked again alongside the
            // new ones.
            AddStackedOrders(ref latestOrders);

            if (!latestOrders.Any())
            {
                return;
            }

            foreach (var order in latestOrders)
            {
                if (order is IDeliveryOrder deliveryOrder)
                {
                    if (!OrderDurationHelper.IsActualDurationCorrect(deliveryOrder, _operationService, Logger))
                    {
                        //Если Duration не корректен, откладываем заказ на следующий цикл, чтобы не продублировать отправку
                        _stackedOrders.Add(deliveryOrder);
                    }
                }
            }

            if (_stackedOrders.Any())
            {
                // RemoveMany drops the deferred orders from this batch; if nothing is left the
                // tick ends with the revision unchanged.
                Logger.Information("[{WorkerName}] Заказы {Orders} не были отправлены, т.к. для них еще не было установлено корректное duration из externalData заказа.", nameof(OrderSendWorker), _stackedOrders.Select(x => $"{x.Number}:{x.Id}"));
                //Удаляем их из текущего списка, чтобы они не были отправлены
                latestOrders.RemoveMany(_stackedOrders);
                if (!latestOrders.Any())
                {
                    return;
                }
            }

            var orderService = PluginContext.Container.Resolve<IOrderService>();
            // On success the revision becomes the batch maximum: with a baseline of 120 and sent
            // revisions 121 and 125 it becomes 125. On failure it stays put, so the same orders
            // are picked up again on the next tick.
            if (orderService.TrySendOrders(latestOrders))
            {
                _revision = GetLatestRevision(latestOrders);
                Logger.Information("[{WorkerName}] Last revision updated to: {Revision}", nameof(OrderSendWorker), _revision);
                return;
            }

            _operationService.AddWarningMessage("Не удалось отправить данные на Kitchen Performance Table, проверьте подключение к интернету.", "Braleria Kitchen", TimeSpan.FromSeconds(5));
            Logger.Information("[{WorkerName}] Unable to send orders. Last revision is: {Revision}", nameof(OrderSendWorker), _revision);
        }

        private List<IOrder> GetLatestOrders()
        {
            try
            {
                var orders = new List<IOrder>();

                orders.AddRange(_operationService.GetOrders().Where(x => x.Revision > _revision).ToList());

                if (orders.Count < 1)
                {
                    Logger.Information("[{WorkerName}] Orders with a revision higher than {Revision} were not found", nameof(OrderSendWorker), _revision);

                    return new List<IOrder>();
                }

                Logger.Information("[{WorkerName}] Get list to send {Count} orders. Order numbers: {OrderNumbers}", nameof(OrderSendWorker), orders.Count(), orders.Select(o => o.Number).ToList());

                return orders;
            }
            catch (ArgumentNullException)
            {
                Logger.Information("[{WorkerName}]The list of orders was not updated with new orders", nameof(OrderSendWorker));
                return new List<IOrder>();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[{WorkerName}] An unexpected error occurred while looking up orders: {ExMessage}", nameof(OrderSendWorker), exception.Message);
                return new List<IOrder>();
            }
        }

        /// <summary>
        /// A deferred order can reappear in the fresh list because the revision was not advanced
        /// past it. The fresh copy is kept and the deferred one dropped, then the remaining
        /// deferred orders are appended and the deferred list is emptied.
        /// </summary>
        private void AddStackedOrders(ref List<IOrder> orders)
        {
            if (_stackedOrders.Any())
            {
                foreach (var order in orders)
                {
                    if (_stackedOrders.Any(x => x.Id == order.Id))
                    {
                        //удаляем дублируемый заказ из отложенных
                        _stackedOrders.Remove(_stackedOrders.FirstOrDefault(x => x.Id == order.Id));
                    }
                }

                if (_stackedOrders.Any())
                {
                    orders.AddRange(_stackedOrders);
                    _stackedOrders.Clear();
                }
            }
        }

        /// <summary>
        /// Without a batch, takes the highest revision among all current orders; Max throws
        /// InvalidOperationException on an empty list, which leaves the result at zero.
        /// </summary>
        private int GetLatestRevision(List<IOrder> orders = null)
        {
            if (orders == null)
            {
                var revision = 0;

                try
                {
                    revision = _operationService.GetOrders().Max(x => x.Revision);
                    Logger.Information("[{WorkerName}] Last revision is {revision}", nameof(OrderSendWorker), revision);
                    return revision;
                }
                catch (InvalidOperationException)
                {
                    Logger.Information("[{WorkerName}] Failed to get the latest revision because the list of orders is unavailable.", nameof(OrderSendWorker));
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "[{WorkerName}] While getting the latest revision, an unexpected error occurred.: {ErrorMessage}", nameof(OrderSendWorker), exception.Message);
                }

                return revision;
            }
            // The batch is never empty here, because Elapsed returns before sending an empty one.
            return orders.Max(x => x.Revision);
        }
    }
}
