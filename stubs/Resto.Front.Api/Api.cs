// Replacement of iiko's Front API (Resto.Front.Api), which no registry serves: the services iikoFront
// hands to a plugin, with only the members that the plugin, its SDK and the FrontHost stand-in call.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The interface of the class that iikoFront creates in a plugin's assembly; disposing it unloads the plugin.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>What iikoFront hands to a plugin before it creates the plugin's <see cref="IFrontPlugin"/>.</summary>
    public static class FrontServices
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        /// <summary>The credentials the plugin acts with.</summary>
        public static ICredentials Credentials { get; set; }
        /// <summary>The folder of the plugin's configuration.</summary>
        public static string ConfigDirectory { get; set; }
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
        IUser TryGetUserByPin(string pin);

        IReadOnlyList<IProductGroup> GetProductGroups();
        IProductGroup GetProductGroupById(Guid id);
        IProductGroup TryGetProductGroupById(Guid id);
        IReadOnlyList<IProductGroup> TryGetChildGroupsByProductGroup(IProductGroup productGroup);
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<IProductCategory> GetProductCategories();
        IReadOnlyList<IProduct> GetProducts();

        IReadOnlyList<IOrder> GetOrders();
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders();
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void ChangeDeliveryDuration(TimeSpan duration, IDeliveryOrder order, ICredentials credentials);
        void ChangeDeliveryComment(string comment, IDeliveryOrder order, ICredentials credentials);
        void ChangeDeliveryConfirmTime(DateTime confirmTime, IDeliveryOrder order, ICredentials credentials);
        /// <summary>Sends the items to the kitchen: they get their print time and the printed status.</summary>
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderRootItem> items);

        void AddWarningMessage(string message, string title, TimeSpan duration);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IDeliveryOrder GetDeliveryOrderById(this IOperationService operationService, Guid id)
        {
            foreach (var order in operationService.GetDeliveryOrders())
            {
                if (order.Id == id)
                {
                    return order;
                }
            }

            throw new KeyNotFoundException($"Delivery order {id} not found.");
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module iikoFront checks before it loads the plugin.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>The entity is open for editing elsewhere.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    /// <summary>The entity changed since the copy that the caller holds.</summary>
    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Asks the user to type a value on the keypad; null when the user cancels.</summary>
        string ShowKeypadDialog(string title);
    }

    public interface IReceiptPrinter
    {
    }
}
