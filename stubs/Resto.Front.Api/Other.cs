// Stand-in for iikoFront's plugin API (Resto.Front.Api): attributes, exceptions, extensions and UI.
using System;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module that iikoFront checks before it loads the plugin; nothing here checks it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>One change in an edit session of its own, submitted at once.</summary>
    public static class OrderEditExtensions
    {
        public static IOrderProductItem AddOrderProductItem(this IOperationService operations, decimal amount, IProduct product,
            IOrder order, IOrderGuestItem guest, IProductSize productSize, ICredentials credentials)
        {
            var editSession = operations.CreateEditSession();
            var item = editSession.AddOrderProductItem(amount, product, order, guest, productSize);
            return operations.SubmitChanges(credentials, editSession).Get(item);
        }

        public static void ChangeOrderCookingItemAmount(this IOperationService operations, decimal amount, IOrderCookingItem item,
            IOrder order, ICredentials credentials)
        {
            var editSession = operations.CreateEditSession();
            editSession.ChangeOrderCookingItemAmount(amount, item, order);
            operations.SubmitChanges(credentials, editSession);
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}
