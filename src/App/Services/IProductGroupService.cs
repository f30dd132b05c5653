/*
 * Contract that builds product group checkbox models; the EvoKitchenConfig argument is optional
 * and defaults to null.
 */
using System.Collections.Generic;
using Plugin.App.Models;
using Clients.EvoKitchen.Models;

namespace Plugin.App.Services
{
    public interface IProductGroupService
    {
        List<ProductGroupCheckboxModel> GetProductGroups(EvoKitchenConfig config = null);
    }
}
