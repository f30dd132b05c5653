/*
 * Contract that turns a front IOrder into an EvoKitchen OrderSummary.
 */
using Clients.EvoKitchen.Models.Order;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface IOrderConvertationService
    {
        OrderSummary ConvertToKPTOrder(IOrder order);
    }
}
