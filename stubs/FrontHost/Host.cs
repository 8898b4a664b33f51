// Stand-in for iikoFront (a host program, not here): the operations and notifications of its plugin API,
// done for real on the restaurant in memory, and what a cashier does at the terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : IOperationService, INotificationService, IIntegrationService, ILog
    {
        public static readonly object Sync = new object();

        private readonly string _dataPath;
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        private readonly Subject<(IOrder, IViewManager, IOperationService)> _navigatingToPaymentScreen = new Subject<(IOrder, IViewManager, IOperationService)>();
        private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> _buttons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();

        /// <summary>Hands this host to the plugin through PluginContext, as iikoFront does before it creates the plugin.</summary>
        public Host(Restaurant restaurant, string dataPath)
        {
            Restaurant = restaurant;
            _dataPath = dataPath;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        public Restaurant Restaurant { get; }
        public List<Order> Orders { get; } = new List<Order>();

        // The cashier's side.

        /// <summary>Opens an order on a table for one guest with products given as "Name[ + Modifier], ...".</summary>
        public Order OpenOrder(int tableNumber, string products)
        {
            var table = Restaurant.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Number == tableNumber)
                ?? throw new ArgumentException($"No table {tableNumber}");
            var order = new Order(new List<ITable> { table });
            order.GuestList.Add(new Guest { Name = "Гость 1" });
            lock (Sync)
            {
                order.Number = Orders.Count + 1;
                Orders.Add(order);
            }
            AddProducts(order, products);
            return order;
        }

        public void AddProducts(Order order, string products)
        {
            var items = products.Split(',').Select(spec =>
            {
                var names = spec.Split('+').Select(FindProduct).ToList();
                var item = new Item { Product = names[0], Amount = 1, Guest = order.GuestList[0] };
                item.Modifiers.AddRange(names.Skip(1).Select(p => new Modifier { Parent = item, Product = p }));
                return item;
            }).ToList();
            lock (Sync)
            {
                order.ItemList.AddRange(items);
            }
            Changed(order);
        }

        public void Print(Order order)
        {
            PrintOrderItems(null, order, order.Items.OfType<Item>().Where(i => i.Status == OrderItemStatus.Added).ToList());
        }

        public void SetStatus(Order order, OrderStatus status)
        {
            order.Status = status;
            Changed(order);
        }

        public void ShowScreen(IScreen screen)
        {
            _screenChanged.OnNext(screen);
        }

        /// <summary>Goes to the payment screen, then closes the order.</summary>
        public void Pay(Order order)
        {
            // The view manager is null here, whereas iikoFront hands a real one to the plugin with
            // this notification.
            _navigatingToPaymentScreen.OnNext((order, null, this));
            ShowScreen(new OrderScreen { Order = order });
            SetStatus(order, OrderStatus.Closed);
            ShowScreen(new ClosedOrdersScreen());
        }

        public void PressButton(string caption)
        {
            if (!_buttons.TryGetValue(caption, out var callback))
                throw new ArgumentException($"No button '{caption}'");
            // The callback gets a null order and a null view manager, whereas iikoFront passes the
            // closed order that the cashier selected and a view manager.
            callback((null, this, null));
        }

        public void CloseCafeSession()
        {
            // Both the receipt printer and the view manager are null, whereas iikoFront supplies
            // them with this notification.
            _cafeSessionClosing.OnNext((null, null));
        }

        public Order FindOrder(int number)
        {
            lock (Sync)
                return Orders.FirstOrDefault(o => o.Number == number) ?? throw new ArgumentException($"No order #{number}");
        }

        private Product FindProduct(string name)
        {
            return Restaurant.Products.FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"No product '{name.Trim()}'");
        }

        private void Changed(IOrder order)
        {
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        // INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<IScreen> ScreenChanged => _screenChanged;
        public IObservable<(IOrder order, IViewManager viewManager, IOperationService operationService)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;
        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing => _cafeSessionClosing;

        // IIntegrationService and ILog

        public string GetDataStorageDirectoryPath() => _dataPath;

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message}\n{exception}");

        /// <summary>
        /// Log lines only go to the console with a time, whereas iikoFront writes a plugin's log to
        /// log files.
        /// </summary>
        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
        }

        // IOperationService

        public ICredentials AuthenticateByPin(string pin)
        {
            return Restaurant.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("No user has this PIN");
        }

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"[notification] {source}: {message}");
        public void AddWarningMessage(string message, string source) => Console.WriteLine($"[warning] {source}: {message}");
        public void AddErrorMessage(string message, string source) => Console.WriteLine($"[error] {source}: {message}");

        public IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            _buttons[caption] = callback;
            Console.WriteLine($"[button] '{caption}' on the closed order screen");
            return Disposable.Create(() => _buttons.Remove(caption));
        }

        public IHostTerminalSettings GetHostTerminalSettings() => Restaurant;
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Restaurant.Sections;
        public ITable GetTableById(Guid tableId) => Restaurant.Sections.SelectMany(s => s.Tables).First(t => t.Id == tableId);
        public IReadOnlyList<IProduct> GetActiveProducts() => Restaurant.Products;
        public IProduct GetProductById(Guid productId) => Restaurant.Products.First(p => p.Id == productId);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeliveryOrders)
        {
            lock (Sync)
                return Orders.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).ToList();
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new KeyNotFoundException($"No order {orderId}");

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (Sync)
                return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        /// <summary>
        /// The credentials are ignored, so the null that Print passes goes through; iikoFront
        /// checks the user's rights before it prints.
        /// </summary>
        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items)
        {
            lock (Sync)
            {
                foreach (var item in items.OfType<Item>())
                    item.Status = OrderItemStatus.Printed;
            }
            Changed(order);
        }

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// The credentials are ignored here, whereas iikoFront refuses changes that the user has no
        /// right to make.
        /// </summary>
        public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            lock (Sync)
            {
                foreach (var order in session.NewOrders)
                {
                    order.Number = Orders.Count + 1;
                    Orders.Add(order);
                }
                foreach (var change in session.Changes)
                    change.Item2(change.Item1);
            }
            foreach (var order in session.NewOrders.Concat(session.Changes.Select(c => c.Item1)).Distinct())
                Changed(order);
            return session;
        }

        private class EditSession : IEditSession, ISubmittedEntities
        {
            public readonly List<Order> NewOrders = new List<Order>();
            public readonly List<(Order, Action<Order>)> Changes = new List<(Order, Action<Order>)>();

            public INewOrderStub CreateOrder(IEnumerable<ITable> tables, IClient client)
            {
                var order = new Order(tables.ToList());
                NewOrders.Add(order);
                return order;
            }

            public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
            {
                var guest = new Guest { Name = name };
                Changes.Add(((Order)order, o => o.GuestList.Add(guest)));
                return guest;
            }

            public void ChangeOrderOriginName(string originName, IOrderStub order)
            {
                Changes.Add(((Order)order, o => o.OriginName = originName));
            }

            public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize productSize)
            {
                var item = new Item { Product = product, Amount = amount, Guest = (IOrderGuestItem)guest };
                Changes.Add(((Order)order, o => o.ItemList.Add(item)));
                return item;
            }

            public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrderStub order)
            {
                Changes.Add(((Order)order, o => ((Item)item).Amount = amount));
            }

            public IOrder Get(IOrderStub order) => (IOrder)order;
            public IOrderProductItem Get(IOrderProductItemStub item) => (IOrderProductItem)item;
        }
    }
}
