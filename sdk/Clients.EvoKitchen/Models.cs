/*
 * Holds the data types that the kitchen clients carry and the plugin's settings for them. The
 * config supplies the server address and token that every client call uses, together with the
 * plugin's switches. ControlStatus and KitchenSettings are filled from GET responses. OrderSummary
 * and its OrderItems are posted to the server inside OrdersParam. Category and Item are posted as
 * the menu.
 */
using System;
using System.Collections.Generic;
using Clients.EvoKitchen.Models.Order;

namespace Clients.EvoKitchen.Models
{
    /// <summary>The plugin's settings: its kitchen server and what it automates.</summary>
    public class EvoKitchenConfig
    {
        public string Server { get; set; }
        /// <summary>Names the point on the kitchen server.</summary>
        public string Token { get; set; }
        public bool KitchenTableEnabled { get; set; }
        /// <summary>
        /// Nullable, so "not set" is a third state, distinct from false.
        /// </summary>
        public bool? AutomaticCookingEnabled { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until it is set.
        /// </summary>
        public List<string> SourcesForCooking { get; set; }
        /// <summary>
        /// Starts as an empty list, so a config that never sets it reads as empty rather than null.
        /// </summary>
        public List<Guid> AllowedProductGroups { get; set; } = new List<Guid>();
        public bool LocalDurationEnabled { get; set; }
        public int LocalDuration { get; set; }
    }

    /// <summary>The point's state on the kitchen server: minutes left of a pause or a boost.</summary>
    public class ControlStatus
    {
        public int PausedFor { get; set; }
        public int BoostedFor { get; set; }
        public float BoostRatio { get; set; }
    }

    public class KitchenSettings
    {
        public bool UpdateMenuEnabled { get; set; }
    }
}

namespace Clients.EvoKitchen.Models.Order
{
    public class OrderSummary
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public int VersionId { get; set; }
        public string ServiceType { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Times in the summary are kept as text and passed through unparsed, unlike the DateTime
        /// cooking times on OrderItem.
        /// </summary>
        public string CreateTime { get; set; }
        public Guid? DeliveryId { get; set; }
        public string ExpectedDeliverTime { get; set; }
        public string Address { get; set; }
        public string Source { get; set; }
        public string HoldId { get; set; }
        /// <summary>Seconds.</summary>
        public int? Duration { get; set; }
        public List<OrderItem> Items { get; set; }
    }

    public class OrderItem
    {
        public Guid Id { get; set; }
        public Guid? ProductId { get; set; }
        /// <summary>
        /// A string here, while OrderSummary.Number is an int.
        /// </summary>
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Decimal, so quantities and prices keep exact values such as 0.1 without binary rounding.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public string Status { get; set; }
        public DateTime? CookingStartTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        /// <summary>Seconds.</summary>
        public int? CookingTime { get; set; }
        public Guid? CategoryId { get; set; }
    }
}

namespace Clients.EvoKitchen.Models.Params
{
    public class OrdersParam
    {
        /// <summary>
        /// The list reference is stored, not copied, so changes made to it before serialization
        /// show up in the posted body. The properties are get-only and are set only here.
        /// </summary>
        public OrdersParam(List<OrderSummary> orders, Guid executionId)
        {
            Orders = orders;
            ExecutionId = executionId;
        }

        public List<OrderSummary> Orders { get; }
        public Guid ExecutionId { get; }
    }
}

namespace Clients.EvoKitchen.Models.Nomenclature
{
    public class Category
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Item
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so an item may be posted with no category.
        /// </summary>
        public Guid? CategoryId { get; set; }
    }
}
