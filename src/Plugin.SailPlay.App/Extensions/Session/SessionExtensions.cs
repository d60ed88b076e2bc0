/*
 * Queues, on the caller's edit session, removal of discounts of the SailPlay type and a reset of
 * the stored calc to JSON null. Nothing applies until the caller submits, and check-in data and
 * the sent mark are left alone.
 */
using Plugin.SailPlay.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.SailPlay.App.Extensions.Session;

public static class SessionExtensions
{
    public static IEditSession ClearSailPlayPrefers(this IEditSession editSession, IOrder order)
    {
        foreach (var discount in order.Discounts.Where(discount => discount.DiscountType.Name == PluginContext.Settings.DiscountTypeName))
            editSession.DeleteDiscount(discount, order);

        editSession.AddOrderExternalData(OrderExtensions.CalcKey, "null", order);
        return editSession;
    }
}
