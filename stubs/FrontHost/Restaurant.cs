// Stand-in for iikoFront (a host program, not here): the restaurant and its orders, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    /// <summary>What restaurant.json holds.</summary>
    public class Restaurant : IHostTerminalSettings
    {
        public bool IsMainTerminal { get; set; }
        public List<User> Users { get; set; }
        public List<Product> Products { get; set; }
        public List<Section> Sections { get; set; }
    }

    public class User : ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Table> Tables { get; set; }
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
    }

    public class Order : IOrder, INewOrderStub
    {
        public Order(List<ITable> tables)
        {
            TableList = tables;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public string OriginName { get; set; }
        public List<ITable> TableList { get; }
        public List<Guest> GuestList { get; } = new List<Guest>();
        public List<Item> ItemList { get; } = new List<Item>();

        public IReadOnlyList<ITable> Tables => TableList;
        public IReadOnlyList<IOrderGuestItem> Guests
        {
            get { lock (Host.Sync) return GuestList.ToList(); }
        }
        public IReadOnlyList<IOrderItem> Items
        {
            get { lock (Host.Sync) return ItemList.SelectMany(i => new IOrderItem[] { i }.Concat(i.Modifiers)).ToList(); }
        }
    }

    public class Guest : IOrderGuestItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Item : IOrderProductItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
        public IOrderGuestItem Guest { get; set; }
        public List<Modifier> Modifiers { get; } = new List<Modifier>();
    }

    /// <summary>A modifier is printed and deleted with its product item.</summary>
    public class Modifier : IOrderModifierItem
    {
        public Item Parent { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        /// <summary>
        /// Fixed at one here, whereas a modifier in iikoFront has an amount of its own.
        /// </summary>
        public decimal Amount => 1;
        public OrderItemStatus Status => Parent.Status;
        public bool Deleted => Parent.Deleted;
        public IOrderGuestItem Guest => Parent.Guest;
    }

    public class OrderScreen : IOrderEditScreen, IOrderPayScreen
    {
        public IOrder Order { get; set; }
    }

    public class ClosedOrdersScreen : IScreen
    {
    }
}
