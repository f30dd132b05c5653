/*
 * Confirms unconfirmed delivery orders automatically when the product group finder accepts the
 * order's items, by setting the confirm time to now under the injected credentials. The
 * constructor passes a 12-second interval to the base worker and starts it. Orders that are not
 * accepted stay unconfirmed and are checked again on every tick.
 */
using System;
using System.Linq;
using Awesome.Worker.Base;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class ProductGroupWorker : BaseWorker
    {
        private readonly IOperationService _operationService;
        private readonly IProductGroupFinderService _productGroupFinderService;
        private readonly ICredentials _credentials;

        public ProductGroupWorker(ILogger logger, IOperationService operationService, IProductGroupFinderService productGroupFinderService, ICredentials credentials)
            : base(nameof(ProductGroupWorker), TimeSpan.FromSeconds(12), logger: logger)
        {
            _operationService = operationService;
            _productGroupFinderService = productGroupFinderService;
            _credentials = credentials;
            Start();
        }

        public override void Elapsed()
        {
            var unconfirmedOrders = _operationService.GetDeliveryOrders().Where(x => x.DeliveryStatus == DeliveryStatus.Unconfirmed);
            foreach (var order in unconfirmedOrders)
            {
                if (_productGroupFinderService.IsOrderProductGroupsAllowed(order.Items))
                {
                    Logger.Information("Заказ {Num}:{Id} будет подтвержден", order.Number, order.Id);
                    // Errors are caught per order so the loop continues. An
                    // EntityAlreadyInUseException is logged as a warning that the order is open,
                    // and any other error is logged as an error, both through WithoutSentry. In
                    // either case the order stays unconfirmed and is retried on the next tick.
                    try
                    {
                        _operationService.ChangeDeliveryConfirmTime(DateTime.Now, order, _credentials);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        Logger.WithoutSentry().Warning("Заказ {Num}:{Id} не удалось подтвердить т.к. он открыт", order.Number, order.Id);
                    }
                    catch (Exception e)
                    {
                        Logger.WithoutSentry().Error(e, "Заказ {Num}:{Id} не удалось подтвердить из за ошибки: {ErrorMessage}", order.Number, order.Id, e.Message);
                    }
                }
            }
        }
    }
}
