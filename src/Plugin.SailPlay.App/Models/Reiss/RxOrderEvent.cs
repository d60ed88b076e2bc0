namespace Plugin.SailPlay.App.Models.Reiss;

public sealed class RxOrderEvent
{
    public RxOrderEvent()
    {
    }

    public RxOrderEvent(Guid orderId) => OrderId = orderId;

    public Guid OrderId { get; set; }
}
