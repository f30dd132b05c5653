/*
 * Contract for starting an order's cooking through a supplied operation service.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface ICookingService
    {
        void StartOrderCooking(IOrder order, IOperationService operationService);
    }
}
