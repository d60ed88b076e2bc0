// Stand-in for Resto.Front.Api, iiko Front's API: the types and members the plug-in calls.
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable;

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface INotificationService
    {
        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
        IObservable<IScreen> ScreenChanged { get; }
    }

    /// <summary>
    /// Only the operations the plug-in uses are declared here; the real interface has many more.
    /// </summary>
    public interface IOperationService
    {
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> action);
        User GetCurrentUser();
        Credentials AuthenticateByPin(string pin);
        void OpenPersonalSession(Credentials credentials, object role, User user);
        IOrder GetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IReadOnlyList<DiscountType> GetDiscountTypes();
        IReadOnlyList<PaymentType> GetPaymentTypes();
        IEditSession CreateEditSession();
    }

    public interface IEditSession
    {
        bool HasChanges { get; }
        int SubmitChanges();
        void ChangeOrderItemComment(string comment, IOrder order, IOrderCookingItem item);
        void DeleteOrderItemComment(IOrder order, IOrderCookingItem item);
        void DeletePrintedOrderItemComment(IOrder order, IOrderCookingItem item);
        void AddOrderExternalData(string key, string value, IOrder order);
        void AddFlexibleSumDiscount(decimal sum, DiscountType discountType, IOrder order);
        void DeleteDiscount(DiscountItem discount, IOrder order);
        void AddPaymentItem(decimal sum, PaymentType paymentType, IOrder order);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class EditSessionExtensions
    {
        public static int SubmitChanges(this IEditSession session, IOperationService operationService) => session.SubmitChanges();
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class User
    {
        public bool IsSessionOpen { get; set; }
    }

    public sealed record Credentials;
}

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// The real IOrder has many more members than these.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        IReadOnlyList<Table> Tables { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<DiscountItem> Discounts { get; }
    }

    public interface IDeliveryOrder : IOrder;
    public interface IOrderItem;

    public interface IOrderCookingItem : IOrderItem
    {
        OrderItemComment Comment { get; }
        OrderItemStatus Status { get; }
    }

    public sealed record OrderItemComment(string Comment, bool Deleted);

    /// <summary>
    /// This stub has just one value; the real enum has several statuses.
    /// </summary>
    public enum OrderItemStatus
    {
        New,
    }

    public sealed record DiscountType(string Name);
    public sealed record DiscountItem(DiscountType DiscountType, decimal Sum);
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale;

    public sealed record Table(int Number, RestaurantSection RestaurantSection);
    public sealed record RestaurantSection(bool OrderItemCommentsEnabled);
}

namespace Resto.Front.Api.Data.Payments
{
    public sealed record PaymentType(string Name);
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen;

    public interface IOrderEditScreen : IScreen
    {
        IOrder Order { get; }
    }

    public interface IUnknownScreen : IScreen;
}

namespace Resto.Front.Api.Exceptions
{
    public sealed class EntityAlreadyInUseException : Exception;
    public sealed class ConstraintViolationException : Exception;
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext;
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
    }
}
