/*
 * Asks the cashier whether to pay with Yandex Pay, and adds a payment of the order's current
 * total.
 */
using System.Windows;
using Plugin.SailPlay.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.SailPlay.App.Services;

public sealed class YPayService
{
    public bool ShowPaymentConfirmView(IOrder order, IOperationService operationService) =>
        !string.IsNullOrEmpty(PluginContext.Settings.YandexPayPaymentTypeName)
        && MessageBox.Show($"Pay order {order.Number} with Yandex Pay?", "Yandex Pay", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

    public void AddYPaymentItem(IOrder order, IOperationService operationService, IViewManager viewManager)
    {
        var paymentType = operationService.GetPaymentTypes().First(type => type.Name == PluginContext.Settings.YandexPayPaymentTypeName);
        // The order is re-read so the sum includes discounts already submitted; for example, 400
        // minus a 40 discount gives 360.
        operationService.Submit(editSession => editSession.AddPaymentItem(order.GetCurrentVersion().ResultSum, paymentType, order));
    }
}
