// Stand-in for iikoFront's plugin API (Resto.Front.Api): the data that the host hands to the plugin.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IProductSize
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    /// <summary>
    /// Carries only the entity, whereas iikoFront's version also tells whether the entity was
    /// added, changed or removed.
    /// </summary>
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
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
        Added,
        Printed
    }

    public interface IOrderStub
    {
    }

    public interface INewOrderStub : IOrderStub
    {
    }

    public interface IOrderGuestItemStub
    {
    }

    public interface IOrderProductItemStub
    {
    }

    public interface IClient
    {
    }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        /// <summary>The product items, each followed by its modifiers.</summary>
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IOrderGuestItem : IOrderGuestItemStub
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        OrderItemStatus Status { get; }
        bool Deleted { get; }
        IOrderGuestItem Guest { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem, IOrderProductItemStub
    {
    }

    public interface IOrderModifierItem : IOrderCookingItem
    {
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderEditScreen : IScreenWithOrder
    {
    }

    public interface IOrderPayScreen : IScreenWithOrder
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}
