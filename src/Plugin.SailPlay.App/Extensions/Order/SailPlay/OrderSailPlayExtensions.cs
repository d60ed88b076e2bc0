/*
 * Builds the order attributes sent with a SailPlay calc, and stores an attribute set on the order.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.SailPlay.App.Extensions.Order.SailPlay;

public static class OrderSailPlayExtensions
{
    /// <summary>
    /// Order 1 at tables 3 and 5 gives order_number "1" and tables "3,5".
    /// </summary>
    public static Dictionary<string, string> GetOrderAttributes(this IOrder order) => new()
    {
        ["order_number"] = order.Number.ToString(),
        ["tables"] = string.Join(",", order.Tables.Select(table => table.Number)),
    };

    public static IOrder SetSailPlayAttributes(this IOrder order, Dictionary<string, string> attributes, IOperationService operationService)
    {
        order.SetData("SailPlay.Attributes", attributes, operationService);
        return order;
    }
}
