// Stand-in for the SailPlay API and Reiss servers: one HttpListener on 127.0.0.1, SailPlay users from users.json.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs;

public sealed class SailPlayServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JArray _users = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")));

    public SailPlayServer()
    {
        _listener.Prefixes.Add("http://127.0.0.1:5089/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
                Answer(await _listener.GetContextAsync());
        });
    }

    public ConcurrentQueue<JObject> ReissOrders { get; } = new();
    public ConcurrentQueue<string> Checkins { get; } = new();

    public void Dispose() => _listener.Close();

    private void Answer(HttpListenerContext context)
    {
        var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
        var user = _users.FirstOrDefault(u => (string)u["phone"] == (string)body["phone"]);
        object data = context.Request.Url.AbsolutePath switch
        {
            "/orders" => Record(ReissOrders, body),
            _ when user == null => null,
            "/users/info" => user,
            "/users/attributes" => user["attributes"],
            "/checkin/start" => Record(Checkins, (string)body["phone"]),
            "/purchases/calc" => (decimal)body["sum"] * (decimal)user["percent"] / 100,
            _ => null,
        };
        var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { status = data == null ? "not found" : "ok", data }));
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }

    private static T Record<T>(ConcurrentQueue<T> records, T record)
    {
        records.Enqueue(record);
        return record;
    }
}
