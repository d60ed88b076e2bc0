/*
 * Posts the order's id, number and total to Reiss whenever an event arrives on its subject.
 * Subject delivers each event on the thread that calls OnNext, which stays blocked until the post
 * ends.
 */
using System.Net.Http;
using System.Reactive.Subjects;
using System.Text;
using Newtonsoft.Json;
using Plugin.SailPlay.App.Interfaces;
using Plugin.SailPlay.App.Models.Reiss;
using Serilog;

namespace Plugin.SailPlay.App.Services;

public sealed class ReissClientService : IReissClientService, IDisposable
{
    private readonly Subject<RxOrderEvent> _sendOrder = new();
    private readonly HttpClient _client;

    public ReissClientService(string url)
    {
        _client = new HttpClient { BaseAddress = new Uri(url) };
        _ = _sendOrder.Subscribe(Post);
    }

    public ISubject<RxOrderEvent> SendOrder => _sendOrder;

    public void Dispose()
    {
        // Once disposed, pushing another event throws ObjectDisposedException.
        _sendOrder.Dispose();
        _client.Dispose();
    }

    private void Post(RxOrderEvent orderEvent)
    {
        // Failures, including the order lookup and non-success statuses, are only logged, so they
        // never reach the code pushing the event.
        try
        {
            var order = PluginContext.Operations.GetOrderById(orderEvent.OrderId);
            var body = JsonConvert.SerializeObject(new { id = order.Id, number = order.Number, sum = order.ResultSum });
            _ = _client.PostAsync("orders", new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Sending order {OrderId} to Reiss is failed", orderEvent.OrderId);
        }
    }
}
