/*
 * Turns front-end orders into OrderSummary objects for the kitchen client. ConvertToKPTOrder sends
 * delivery orders to ConvertFromDeliveryOrder and all others to ConvertFromHallOrder. Both map
 * header fields, convert each item through ConvertToKPTItem and translate statuses into lowercase
 * strings. On any exception they log it and return a summary holding only id, number and revision.
 * Delivery summaries also carry delivery status, expected time, address, source, hold id and
 * duration in seconds.
 */
using System;
using System.Linq;
using Clients.EvoKitchen.Models.Order;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Serilog;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IOrderConvertationService"/>
    public sealed class OrderConvertationService : IOrderConvertationService
    {
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;

        public OrderConvertationService(IOperationService operationService, ILogger logger)
        {
            _operationService = operationService;
            _logger = logger;
        }

        /// <inheritdoc />
        public OrderSummary ConvertToKPTOrder(IOrder order)
        {
            // The runtime type decides the branch, so delivery fields are filled whenever the
            // object is an IDeliveryOrder, whatever service type string it gets.
            if (order is IDeliveryOrder deliveryOrder)
            {
                return ConvertFromDeliveryOrder(deliveryOrder);
            }
            else
            {
                return ConvertFromHallOrder(order);
            }
        }

        private OrderSummary ConvertFromDeliveryOrder(IDeliveryOrder order)
        {
            try
            {
                // Items is null when the order has no item list, and item types ConvertToKPTItem
                // does not recognize become null entries. Times are formatted as local date and
                // time with a UTC offset in +hh:mm form.
                var result = new OrderSummary
                             {
                                 ServiceType = GetStringServiceType(order),
                                 Id = order.Id,
                                 Number = order.Number,
                                 VersionId = order.Revision,
                                 Items = order.Items?.Select(item => ConvertToKPTItem(item)).ToList(),
                                 Status = GetStringDeliveryStatus(order.DeliveryStatus),
                                 CreateTime = order.CreateTime.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                                 DeliveryId = order.DeliveryId,
                                 ExpectedDeliverTime = order.ExpectedDeliverTime.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                                 Address = GetStringAddress(order.Address),
                                 Source = order.OriginName,
                                 HoldId = GetHoldId(order)
                             };
                // Duration is sent in seconds and left unset when the order has none; e.g. 45
                // minutes becomes 2700.
                if (order.Duration.HasValue)
                {
                    result.Duration = Convert.ToInt32(order.Duration.Value.TotalSeconds);
                }
                return result;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while converting the delivery order for sending: {ErrorMessage}",
                              e.Message);
                // The fallback keeps the order identifiable to the receiver even when a field
                // could not be read.
                return new OrderSummary {Id = order.Id, Number = order.Number, VersionId = order.Revision};
            }
        }

        private OrderSummary ConvertFromHallOrder(IOrder order)
        {
            try
            {
                // Hall summaries use OpenTime as the creation time and have no delivery fields.
                return new OrderSummary
                       {
                           ServiceType = GetStringServiceType(order),
                           Id = order.Id,
                           Number = order.Number,
                           VersionId = order.Revision,
                           Items = order.Items?.Select(item => ConvertToKPTItem(item)).ToList(),
                           CreateTime = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                           Status = GetStringStatus(order.Status)
                       };
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while converting the order for sending: {ErrorMessage}",
                              e.Message);
                return new OrderSummary {Id = order.Id, Number = order.Number, VersionId = order.Revision};
            }
        }

        private string GetStringServiceType(IOrder order)
        {
            // The order type's service type wins. With no order type, or with a service type other
            // than the three checked, the decision falls to the object type below.
            if (order.OrderType != null)
            {
                if (order.OrderType.OrderServiceType == OrderServiceTypes.DiningTable)
                {
                    return "hall";
                }
                else if (order.OrderType.OrderServiceType == OrderServiceTypes.Delivery)
                {
                    return "delivery";
                }
                else if (order.OrderType.OrderServiceType == OrderServiceTypes.PickedUpByVisitor)
                {
                    return "self_delivery";
                }
            }
            if (order is IDeliveryOrder deliveryOrder)
            {
                // A delivery order without an address is treated as picked up by the customer.
                if (deliveryOrder.Address == null)
                {
                    return "self_delivery";
                }
                else
                {
                    return "delivery";
                }
            }
            else
            {
                return "hall";
            }
        }

        /// <summary>
        /// Метод получает значение ExternalData заказа по ключу "hold_uid"
        /// </summary>
        /// <param name="order">Заказ доставки</param>
        /// <returns>HoldID</returns>
        private string GetHoldId(IOrder order)
        {
            try
            {
                // Lookup failures are logged at information level and give null, so a missing
                // hold_uid does not fail the conversion.
                return _operationService.TryGetOrderExternalDataByKey(order, "hold_uid");
            }
            catch (Exception e)
            {
                _logger.Information("{Ex}: Не удалось получить ExternalData заказа {OrderNumber}:{OrderId}",
                                   e.GetType().Name, order.Number, order.Id);
                return null;
            }
        }

        private string GetStringDeliveryStatus(DeliveryStatus status)
        {
            // Only Closed and Cancelled are distinguished; every other delivery status is reported
            // as created.
            return status == DeliveryStatus.Closed ? "closed" :
                   status == DeliveryStatus.Cancelled ? "canceled" : "created";
        }

        private string GetStringStatus(OrderStatus status)
        {
            // New, Bill and Closed map directly; any other order status becomes deleted.
            return status == OrderStatus.New ? "created" :
                   status == OrderStatus.Bill ? "bill" :
                   status == OrderStatus.Closed ? "closed" : "deleted";
        }

        private string GetStringAddress(IAddress address)
        {
            if (address != null)
            {
                // Missing parts become empty strings and the separators are kept. For example,
                // with no city, street Main, house 5 and no entrance, the prefix and a comma are
                // followed by " Main 5 " with a trailing space.
                return $"г. {address.Street?.City?.Name ?? ""}," +
                       $" {address.Street?.Name ?? ""}" +
                       $" {address.House ?? ""}" +
                       $" {address.Entrance ?? ""}";
            }
            return null;
        }

        private OrderItem ConvertToKPTItem(IOrderRootItem rootItem)
        {
            if (rootItem is IOrderProductItem productItem)
            {
                return ConvertFromProductItem(productItem);
            }
            else if (rootItem is IOrderCompoundItem compoundItem)
            {
                return ConvertFromCompoundItem(compoundItem);
            }
            else if (rootItem is IOrderServiceItem serviceItem)
            {
                return ConvertFromServiceItem(serviceItem);
            }

            // Other item kinds yield null, which ends up as a null entry in the summary's item
            // list.
            return null;
        }

        private OrderItem ConvertFromProductItem(IOrderProductItem item)
        {
            // Id, number and name come from the product; CategoryId is null when the product has
            // no category.
            OrderItem result = new OrderItem
                               {
                                   Id = item.Id,
                                   ProductId = item.Product.Id,
                                   Number = item.Product.Number,
                                   Name = item.Product.Name,
                                   Amount = item.Amount,
                                   Price = item.Price,
                                   Status = GetItemStatus(item),
                                   CookingStartTime = item.CookingStartTime,
                                   CookingFinishTime = item.CookingFinishTime,
                                   CategoryId = item.Product.Category?.Id
                               };
            // Cooking time is sent in seconds, e.g. 1.5 minutes becomes 90, and is left unset when
            // absent.
            if (item.CookingTime.HasValue)
            {
                result.CookingTime = Convert.ToInt32(item.CookingTime.Value.TotalSeconds);
            }

            return result;
        }

        private OrderItem ConvertFromCompoundItem(IOrderCompoundItem item)
        {
            // A compound item is reported by its primary component's product and price. Amount,
            // status and cooking times come from the compound item itself.
            OrderItem result = new OrderItem
                               {
                                   Id = item.Id,
                                   ProductId = item.PrimaryComponent.Product.Id,
                                   Number = item.PrimaryComponent.Product.Number,
                                   Name = item.PrimaryComponent.Product.Name,
                                   Amount = item.Amount,
                                   Price = item.PrimaryComponent.Price,
                                   Status = GetItemStatus(item),
                                   CookingStartTime = item.CookingStartTime,
                                   CookingFinishTime = item.CookingFinishTime,
                                   CategoryId = item.PrimaryComponent.Product.Category?.Id
                               };
            if (item.CookingTime.HasValue)
            {
                result.CookingTime = Convert.ToInt32(item.CookingTime.Value.TotalSeconds);
            }

            return result;
        }

        private OrderItem ConvertFromServiceItem(IOrderServiceItem item)
        {
            // Service items carry only id and status.
            return new OrderItem
                   {
                       Id = item.Id,
                       Status = GetItemStatus(item)
                   };
        }

        private string GetItemStatus(IOrderRootItem item)
        {
            // New and NotPrinted count as created, Printed as cooking, and CookingFinished and
            // ReadyToServe as cooked. Every other item status is reported as canceled.
            return item.Status == OrderItemStatus.New ||
                   item.Status == OrderItemStatus.NotPrinted ? "created" :
                   item.Status == OrderItemStatus.Printed ? "cooking" :
                   item.Status == OrderItemStatus.CookingFinished ||
                   item.Status == OrderItemStatus.ReadyToServe ? "cooked" : "canceled";
        }
    }
}
