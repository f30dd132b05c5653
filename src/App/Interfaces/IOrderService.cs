/*
 * Contract that sends a list of orders and returns a bool outcome.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface IOrderService
    {
        bool TrySendOrders(List<IOrder> orders);
    }
}
