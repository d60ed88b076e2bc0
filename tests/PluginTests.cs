/*
 * xUnit tests that load the built plug-in into the FrontHost stub and drive its hooks, extension
 * methods and private handler methods against one shared SailPlayServer. Each test gets a fresh
 * host, a newly constructed plug-in and an order with two items of 100 and 300. Parallel runs are
 * turned off because every test shares the static PluginContext and the server.
 */
using System.Reflection;
using Ninject;
using Oem.Core.Interfaces;
using Plugin.SailPlay.App;
using Plugin.SailPlay.App.Extensions;
using Plugin.SailPlay.App.Extensions.Order;
using Plugin.SailPlay.App.Extensions.Session;
using Plugin.SailPlay.App.Handlers;
using Plugin.SailPlay.App.Models.SailPlay;
using Resto.Front.Api.Extensions;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public abstract class PluginTest : IDisposable
{
    protected const string Phone = "79990000001";
    /// <summary>
    /// Static, so the listener on its fixed prefix is opened only once; a second instance on the
    /// same prefix would fail to start.
    /// </summary>
    protected static readonly SailPlayServer Server = new();
    protected readonly FrontHost Host = new();
    protected readonly IDisposable Plugin;
    protected readonly Order Order;

    protected PluginTest()
    {
        // Loading points PluginContext.Operations at this host and runs the plug-in constructor,
        // which resets the static settings and clients.
        Plugin = Host.LoadPlugin(typeof(SailPlayPlugin).Assembly.Location);
        Order = Host.AddOrder(100m, 300m);
    }

    public void Dispose() => Plugin.Dispose();

    /// <summary>
    /// Writes check-in data straight into the order without asking SailPlay.
    /// </summary>
    protected void CheckIn(string phone, string firstName = null) => Order.SetCheckinData(new CheckinData { UserPhone = phone, FirstName = firstName }, Host);

    /// <summary>
    /// Resolves the service through the plug-in's kernel, passing null for the point of sale and
    /// the context.
    /// </summary>
    protected bool LoyaltyAction() => PluginContext.Kernel.Get<ILoyaltyService>().NavigatingOnPaymentScreenAction((Order, null, Host, Host.ViewManager, null));

    protected void CallHandler(string method, params object[] arguments)
    {
        using var handler = new NavigatingScreenEventsHandler();
        // If the name is wrong, GetMethod returns null. Exceptions thrown by the method arrive
        // wrapped in TargetInvocationException.
        _ = typeof(NavigatingScreenEventsHandler).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, arguments);
    }
}

public sealed class PluginStartTests : PluginTest
{
    [Fact]
    public void StartAddsLoyaltyButtonAndDisposeRemovesIt()
    {
        // The plug-in start is expected to register exactly one button, and disposal to remove it.
        Assert.Equal("Программа лояльности", Assert.Single(Host.Buttons).caption);
        Plugin.Dispose();
        Assert.Empty(Host.Buttons);
    }
}

public sealed class PaymentScreenTests : PluginTest
{
    [Fact]
    public void CheckedInGuestGetsAttributesCheckinDiscountCommentsSentMarkAndReissPost()
    {
        CheckIn(Phone);
        CallHandler("SailPlayNavigatingToPaymentScreenActions", Order, Host, Host.ViewManager);
        CallHandler("AddCommentAboutGuestToPosition", Order, Host);

        Assert.Equal("{\"order_number\":\"1\",\"tables\":\"1\"}", Order.ExternalData["SailPlay.Attributes"]);
        Assert.Contains(Phone, Server.Checkins);
        Assert.Equal(40m, Assert.Single(Order.Discounts).Sum);
        Assert.All(Order.Items, item => Assert.Equal("Anna", ((Item)item).Comment.Comment));
        Assert.True(LoyaltyAction() && Order.IsSendedToSailPlay());
        // Waits up to five seconds for the Reiss post to reach the server.
        Assert.True(SpinWait.SpinUntil(() => Server.ReissOrders.Any(order => (Guid)order["id"] == Order.Id), 5000));
    }

    [Fact]
    public void UnknownGuestHasNoUserInfoAndFailedCalcAnsweredNoStoresNoDiscount()
    {
        CheckIn("70000000000");
        // The test treats this number as unknown, so the calc fails. Because the popup answers no
        // by default, the call throws without storing an amount.
        _ = Assert.Throws<InvalidOperationException>(() => Host.ViewManager.ShowRetryCalcIfError(Host, Order));
        Order.AddSailPlayDiscount(Host);
        Assert.Empty(Order.Discounts);
    }

    [Fact]
    public void LoyaltyActionLeavesAnonymousOrderUnsent() => Assert.False(LoyaltyAction() || Order.IsSendedToSailPlay());

    [Fact]
    public void YandexPayAddsPaymentOfOrderSum()
    {
        // The next test's plug-in rereads Settings.xml, so this change does not carry over.
        PluginContext.Settings.YandexPayPaymentTypeName = "Yandex Pay";
        PluginContext.YPayService.AddYPaymentItem(Order, Host, Host.ViewManager);
        Assert.Equal(new Payment(new("Yandex Pay"), 400m), Assert.Single(Order.Payments));
    }
}

public sealed class OrderEditScreenTests : PluginTest
{
    [Fact]
    public void ClearSailPlayPrefersAndGuestCommentsKeepCheckinAndStaffComments()
    {
        CheckIn(Phone, "Anna");
        Host.ViewManager.ShowRetryCalcIfError(Host, Order);
        Order.AddSailPlayDiscount(Host);
        _ = LoyaltyAction();

        // The clear only takes effect on submit, so the AddSailPlayDiscount that follows finds the
        // calc reset and adds nothing.
        _ = Host.CreateEditSession().ClearSailPlayPrefers(Order).SubmitChanges(Host);
        Order.AddSailPlayDiscount(Host);
        Order.AsUnsendedToSailPlay(Host);

        Assert.Empty(Order.Discounts);
        Assert.Equal(Phone, Order.GetCheckinData().UserPhone);
        Assert.False(Order.IsSendedToSailPlay());

        ((Item)Order.Items[1]).Comment = new("No onion", false);
        Order.Items = [.. Order.Items, new ServiceItem()];
        CallHandler("AddCommentAboutGuestToPosition", Order, Host);
        CallHandler("RemoveCommentAboutGuestToPosition", Order, Host);
        // The guest comment on the first item is removed while the staff comment survives; OfType
        // skips the service item.
        Assert.Equal([null, "No onion"], Order.Items.OfType<Item>().Select(item => item.Comment?.Comment));
    }

    private sealed class ServiceItem : Resto.Front.Api.Data.Orders.IOrderItem;
}
