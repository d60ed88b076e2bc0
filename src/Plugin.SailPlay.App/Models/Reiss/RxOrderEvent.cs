/*
 * Carries the id of the order to send; when omitted it is Guid.Empty.
 */
namespace Plugin.SailPlay.App.Models.Reiss;

public sealed class RxOrderEvent
{
    public RxOrderEvent(Guid orderId = default) => OrderId = orderId;

    public Guid OrderId { get; set; }
}
