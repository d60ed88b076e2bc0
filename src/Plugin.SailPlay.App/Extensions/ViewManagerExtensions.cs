/*
 * Runs the SailPlay calc for a checked-in order's total and attributes and stores the amount,
 * asking the cashier whether to retry after each failure.
 */
using Plugin.SailPlay.App.Extensions.Order;
using Plugin.SailPlay.App.Extensions.Order.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.SailPlay.App.Extensions;

public static class ViewManagerExtensions
{
    public static void ShowRetryCalcIfError(this IViewManager viewManager, IOperationService operationService, IOrder order)
    {
        var phone = order.GetCheckinData()?.UserPhone;
        // Orders without a check-in phone get no calc.
        if (string.IsNullOrWhiteSpace(phone))
            return;

        while (true)
        {
            try
            {
                order.SetData(OrderExtensions.CalcKey, PluginContext.UserClient.Calc(phone, order.ResultSum, order.GetOrderAttributes()), operationService);
                return;
            }
            catch (Exception ex)
            {
                // Yes loops for another attempt; no throws, wrapping the last failure.
                if (!viewManager.ShowYesNoPopup("SailPlay", $"SailPlay calc is failed: {ex.Message}. Retry?"))
                    throw new InvalidOperationException("SailPlay calc is cancelled", ex);
            }
        }
    }
}
