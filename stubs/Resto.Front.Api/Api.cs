// Stand-in for iikoFront's plugin API (Resto.Front.Api), which no registry serves: only the types and
// members that the Tariffing plugin calls. The host that implements them is stubs/FrontHost.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Where the host hands its services to the plugin before it creates it.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IReceiptPrinter
    {
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder order, IViewManager viewManager, IOperationService operationService)> NavigatingToPaymentScreen { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        ITable GetTableById(Guid tableId);
        IReadOnlyList<IProduct> GetActiveProducts();
        IProduct GetProductById(Guid productId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeliveryOrders);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
    }

    /// <summary>Changes that take effect together when the session is submitted.</summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(IEnumerable<ITable> tables, IClient client);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        void ChangeOrderOriginName(string originName, IOrderStub order);
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize productSize);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrderStub order);
    }

    public interface ISubmittedEntities
    {
        IOrder Get(IOrderStub order);
        IOrderProductItem Get(IOrderProductItemStub item);
    }
}
