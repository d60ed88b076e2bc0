/*
 * Builds a read-only window listing the checked-in guest's first name, phone and SailPlay
 * attributes as "key: value" lines, and reports false through onClose when it closes.
 */
using System.Windows;
using System.Windows.Controls;
using Plugin.SailPlay.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.SailPlay.App.Wpf.Views;

public static class OrderGuestInfoView
{
    public static Window Generator(Guid orderId, IViewManager viewManager, Action<bool> onClose, IOperationService operationService)
    {
        var checkinData = operationService.GetOrderById(orderId).GetCheckinData();
        // The order must carry check-in data; the attributes come from the per-phone cache.
        var attributes = PluginContext.UserClient.GetUserAttributes(checkinData.UserPhone).Select(attribute => $"{attribute.Key}: {attribute.Value}");
        var window = ViewSession.CreateView(new TextBlock { Text = string.Join(Environment.NewLine, new[] { checkinData.FirstName, checkinData.UserPhone }.Concat(attributes)) });
        window.Closed += (_, _) => onClose(false);
        return window;
    }
}
