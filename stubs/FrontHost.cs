// Stand-in for iiko Front, the host program: an in-memory POS; Main loads the plug-in and shows it one order.
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Stubs;

public sealed class FrontHost : IOperationService, INotificationService
{
    private readonly Dictionary<Guid, Order> _orders = new();
    private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new();
    private readonly Subject<IScreen> _screenChanged = new();
    private readonly User _user = new();
    private IScreen _screen;

    public List<(string caption, Action<(IOrder, IOperationService, IViewManager)> callback)> Buttons { get; } = new();
    public ViewManager ViewManager { get; } = new();

    IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> INotificationService.NavigatingToPaymentScreen => _navigatingToPaymentScreen;
    IObservable<IScreen> INotificationService.ScreenChanged => _screenChanged;

    public static void Main(string[] args)
    {
        using var server = new SailPlayServer();
        var host = new FrontHost();
        using var plugin = host.LoadPlugin(args[0]);
        var order = host.AddOrder(100m, 300m);
        Run(() => host._screenChanged.OnNext(host._screen = new OrderEditScreen(order)));
        Run(() => host.Buttons.ForEach(button => button.callback((order, host, host.ViewManager))));
        Run(() => host._navigatingToPaymentScreen.OnNext((order, null, host, host.ViewManager, null)));
        Console.WriteLine(JsonConvert.SerializeObject(order, Formatting.Indented));
    }

    public IFrontPlugin LoadPlugin(string path)
    {
        PluginContext.Operations = this;
        PluginContext.Notifications = this;
        var type = Assembly.LoadFrom(path).GetExportedTypes().Single(type => type.GetInterfaces().Contains(typeof(IFrontPlugin)));
        return (IFrontPlugin)Activator.CreateInstance(type);
    }

    public Order AddOrder(params decimal[] itemSums)
    {
        var order = new Order { Number = _orders.Count + 1, Items = itemSums.Select(sum => new Item { Sum = sum }).ToList() };
        _orders[order.Id] = order;
        return order;
    }

    public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
    {
        var button = (caption, callback);
        Buttons.Add(button);
        return Disposable.Create(() => Buttons.Remove(button));
    }

    public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> action)
    {
        if (_screen is IOrderEditScreen screen)
            action((screen.Order, this, ViewManager));
    }

    public User GetCurrentUser() => _user;
    /// <summary>
    /// Only the PIN 1234 authenticates here and any other PIN throws, whereas the real host checks
    /// the PIN against its own staff.
    /// </summary>
    public Credentials AuthenticateByPin(string pin) => pin == "1234" ? new Credentials() : throw new UnauthorizedAccessException();
    public void OpenPersonalSession(Credentials credentials, object role, User user) => user.IsSessionOpen = credentials != null;
    public IOrder GetOrderById(Guid id) => _orders[id];
    public string TryGetOrderExternalDataByKey(IOrder order, string key) => ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;
    /// <summary>
    /// This stub returns one fixed discount type named SailPlay instead of the types configured in
    /// the host.
    /// </summary>
    public IReadOnlyList<DiscountType> GetDiscountTypes() => [new DiscountType("SailPlay")];
    /// <summary>
    /// This stub returns one fixed payment type, Yandex Pay, instead of the host's configured ones.
    /// </summary>
    public IReadOnlyList<PaymentType> GetPaymentTypes() => [new PaymentType("Yandex Pay")];
    public IEditSession CreateEditSession() => new EditSession();

    private static void Run(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Plug-in error: {ex.Message}");
        }
    }
}

public sealed class EditSession : IEditSession
{
    private readonly List<Action> _changes = new();

    public bool HasChanges => _changes.Count > 0;

    public int SubmitChanges()
    {
        _changes.ForEach(change => change());
        return _changes.Count;
    }

    public void ChangeOrderItemComment(string comment, IOrder order, IOrderCookingItem item) => _changes.Add(() => ((Item)item).Comment = new OrderItemComment(comment, false));
    public void DeleteOrderItemComment(IOrder order, IOrderCookingItem item) => _changes.Add(() => ((Item)item).Comment = null);
    public void DeletePrintedOrderItemComment(IOrder order, IOrderCookingItem item) => _changes.Add(() => ((Item)item).Comment = new OrderItemComment(item.Comment.Comment, true));
    public void AddOrderExternalData(string key, string value, IOrder order) => _changes.Add(() => ((Order)order).ExternalData[key] = value);
    public void AddFlexibleSumDiscount(decimal sum, DiscountType discountType, IOrder order) => _changes.Add(() => ((Order)order).Discounts.Add(new DiscountItem(discountType, sum)));
    public void DeleteDiscount(DiscountItem discount, IOrder order) => _changes.Add(() => ((Order)order).Discounts.Remove(discount));
    public void AddPaymentItem(decimal sum, PaymentType paymentType, IOrder order) => _changes.Add(() => ((Order)order).Payments.Add(new Payment(paymentType, sum)));
}

public sealed class Order : IOrder
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Number { get; set; }
    public decimal ResultSum => Items.Cast<Item>().Sum(item => item.Sum) - Discounts.Sum(discount => discount.Sum);
    public IReadOnlyList<Table> Tables { get; set; } = [new Table(1, new RestaurantSection(true))];
    public IReadOnlyList<IOrderItem> Items { get; set; }
    public List<DiscountItem> Discounts { get; } = new();
    IReadOnlyList<DiscountItem> IOrder.Discounts => Discounts;
    public List<Payment> Payments { get; } = new();
    public Dictionary<string, string> ExternalData { get; } = new();
}

public sealed class Item : IOrderCookingItem
{
    public decimal Sum { get; set; }
    public OrderItemStatus Status { get; }
    public OrderItemComment Comment { get; set; }
}

public sealed class ViewManager : IViewManager
{
    public bool Answer { get; set; }
    /// <summary>
    /// No popup is shown here: the preset Answer, false by default, is returned at once, whereas
    /// the real view manager asks the cashier and waits for the reply.
    /// </summary>
    public bool ShowYesNoPopup(string title, string message) => Answer;
}

public sealed record Payment(PaymentType PaymentType, decimal Sum);
public sealed record OrderEditScreen(IOrder Order) : IOrderEditScreen;
