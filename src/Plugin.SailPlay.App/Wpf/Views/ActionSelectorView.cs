/*
 * Builds the check-in window. The cashier types a guest phone and SailPlay is asked for that user.
 * If one is found, check-in data is stored on the order, success is reported and the window
 * closes.
 */
using System.Windows;
using System.Windows.Controls;
using Plugin.SailPlay.App.Clients.SailPlay.Params;
using Plugin.SailPlay.App.Extensions.Order;
using Plugin.SailPlay.App.Models.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.SailPlay.App.Wpf.Views;

public static class ActionSelectorView
{
    public static Window Generator(Guid orderId, IViewManager viewManager, Action<bool> onClose, IOperationService operationService)
    {
        var phone = new TextBox();
        var message = new TextBlock { Text = "Guest phone" };
        var checkin = new Button { Content = "Check in" };
        var window = ViewSession.CreateView(new StackPanel { Children = { message, phone, checkin } });
        checkin.Click += (_, _) =>
        {
            try
            {
                // Only Data is checked, so a non-ok answer without data reads as "guest not
                // found".
                var user = PluginContext.UserClient.GetUserInfo(UserIdParam.Phone.AsIs(phone.Text)).Data;
                if (user == null)
                {
                    message.Text = "Guest not found";
                    return;
                }

                operationService.GetOrderById(orderId).SetCheckinData(new CheckinData { UserPhone = phone.Text, FirstName = user.FirstName }, operationService);
                // onClose runs before the window closes. Any exception up to this point shows the
                // failure message and leaves the window open.
                onClose(true);
                window.Close();
            }
            catch
            {
                message.Text = "Check-in failed";
            }
        };
        return window;
    }
}
