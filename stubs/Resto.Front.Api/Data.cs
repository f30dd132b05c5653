// Replacement of iiko's Front API data types (Resto.Front.Api.Data.*), only the members that are called.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Insert,
        Update
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        string Name { get; }
        bool IsAdmin { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public enum OrderServiceTypes
    {
        DiningTable,
        Delivery,
        PickedUpByVisitor,
        DeliveryByClient
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProductCategory
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Number { get; }
        string Name { get; }
        IProductCategory Category { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        /// <summary>The parent group; null for a root group.</summary>
        IProductGroup TryGetParent();
        /// <summary>The products that lie directly in this group.</summary>
        IReadOnlyList<IProduct> GetChildProducts();
        /// <summary>The products that lie directly in this group; null when there are none.</summary>
        IReadOnlyList<IProduct> TryGetChildProducts();
    }
}

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>Values below 4 are the statuses of a delivery that is not delivered yet.</summary>
    public enum DeliveryStatus
    {
        Unconfirmed = 0,
        New = 1,
        Closed = 4,
        Cancelled = 5
    }

    public interface ICity
    {
        string Name { get; }
    }

    public interface IStreet
    {
        string Name { get; }
        ICity City { get; }
    }

    public interface IAddress
    {
        IStreet Street { get; }
        string House { get; }
        string Entrance { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        New,
        NotPrinted,
        Printed,
        CookingFinished,
        ReadyToServe
    }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        /// <summary>Grows with every change of any order.</summary>
        int Revision { get; }
        IOrderType OrderType { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        string OriginName { get; }
        string Comment { get; }
        TimeSpan? Duration { get; }
        DeliveryStatus DeliveryStatus { get; }
        DateTime CreateTime { get; }
        DateTime ExpectedDeliverTime { get; }
        IAddress Address { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        OrderItemStatus Status { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        DateTime? CookingStartTime { get; }
        DateTime? CookingFinishTime { get; }
        TimeSpan? CookingTime { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        decimal Amount { get; }
        DateTime? CookingStartTime { get; }
        DateTime? CookingFinishTime { get; }
        TimeSpan? CookingTime { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
    }
}
