/*
 * Keeps plug-in state on iiko orders as JSON strings in order external data, reads it back, and
 * adds the SailPlay discount from a stored calc result. Every write creates its own edit session
 * and submits it at once, so each call is a separate change. Reads go through
 * PluginContext.Operations.
 */
using Newtonsoft.Json;
using Plugin.SailPlay.App.Models.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;

namespace Plugin.SailPlay.App.Extensions.Order;

public static class OrderExtensions
{
    internal const string SentKey = "SailPlay.Sent";
    internal const string CalcKey = "SailPlay.Calc";

    public static IOrder GetCurrentVersion(this IOrder order) => PluginContext.Operations.GetOrderById(order.Id);

    public static CheckinData GetCheckinData(this IOrder order) => order.GetData<CheckinData>("SailPlay.Checkin");

    public static void SetCheckinData(this IOrder order, CheckinData checkinData, IOperationService operationService) => order.SetData("SailPlay.Checkin", checkinData, operationService);

    /// <summary>
    /// An absent key reads as null, so an order that was never marked counts as unsent.
    /// </summary>
    public static bool IsSendedToSailPlay(this IOrder order) => order.GetData<bool?>(SentKey) == true;

    public static void AsUnsendedToSailPlay(this IOrder order, IOperationService operationService) => order.SetData(SentKey, false, operationService);

    public static void AddSailPlayDiscount(this IOrder order, IOperationService operationService)
    {
        // Holds the amount from the last calc. For example, a stored "40" gives a flexible
        // discount of 40, while a missing value or one reset to "null" adds nothing.
        var sum = order.GetData<decimal?>(CalcKey);
        if (sum == null)
            return;

        // Throws if no discount type has the configured name.
        var discountType = operationService.GetDiscountTypes().First(type => type.Name == PluginContext.Settings.DiscountTypeName);
        operationService.Submit(editSession => editSession.AddFlexibleSumDiscount(sum.Value, discountType, order));
    }

    /// <summary>
    /// A missing key becomes the JSON "null", which gives the default of T: null for reference and
    /// nullable types.
    /// </summary>
    internal static T GetData<T>(this IOrder order, string key) => JsonConvert.DeserializeObject<T>(PluginContext.Operations.TryGetOrderExternalDataByKey(order, key) ?? "null");

    internal static void SetData(this IOrder order, string key, object value, IOperationService operationService) =>
        operationService.Submit(editSession => editSession.AddOrderExternalData(key, JsonConvert.SerializeObject(value), order));

    internal static void Submit(this IOperationService operationService, Action<IEditSession> change)
    {
        var editSession = operationService.CreateEditSession();
        change(editSession);
        _ = editSession.SubmitChanges(operationService);
    }
}
