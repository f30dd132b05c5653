/*
 * Contract that checks whether order root items' product groups are allowed, and has a Dispose
 * method.
 */
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace Plugin.App.Interfaces
{
    public interface IProductGroupFinderService
    {
        void Dispose();
        bool IsOrderProductGroupsAllowed(IEnumerable<IOrderRootItem> items);
    }
}
