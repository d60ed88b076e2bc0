/*
 * Handles the navigate-to-payment hook. An order without check-in data is left untouched and false
 * is returned. Otherwise the order is marked as sent to SailPlay in its own submitted edit
 * session, and true is returned.
 */
using Oem.Core.Interfaces;
using Plugin.SailPlay.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Plugin.SailPlay.App.Services;

public sealed class LoyaltyService : ILoyaltyService
{
    public bool NavigatingOnPaymentScreenAction((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) arg)
    {
        if (arg.order.GetCheckinData() == null)
            return false;

        arg.order.SetData(OrderExtensions.SentKey, true, arg.operationService);
        return true;
    }
}
