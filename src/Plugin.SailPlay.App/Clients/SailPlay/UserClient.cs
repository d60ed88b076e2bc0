/*
 * Blocking JSON client for the SailPlay API. Every call POSTs a JSON body through Post, which
 * throws on a non-success HTTP status and returns the parsed status and data envelope. User
 * attributes are cached per phone for the life of the client.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Plugin.SailPlay.App.Clients.SailPlay.Params;
using Plugin.SailPlay.App.Models.SailPlay;

namespace Plugin.SailPlay.App.Clients.SailPlay;

public sealed class UserClient(string url)
{
    private readonly HttpClient _client = new() { BaseAddress = new Uri(url) };
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _attributes = new();

    public SailPlayResponse<UserInfo> GetUserInfo(UserIdParam user) => Post<UserInfo>("users/info", new { phone = user.Value });

    /// <summary>
    /// A failed request or a non-ok status throws and caches nothing for that phone, so the next
    /// call asks SailPlay again.
    /// </summary>
    public Dictionary<string, string> GetUserAttributes(string phone) => _attributes.GetOrAdd(phone, _ => Post<Dictionary<string, string>>("users/attributes", new { phone }).Require());

    public void CheckinStart(string phone) => _ = Post<object>("checkin/start", new { phone }).Require();

    /// <summary>
    /// A null data value gets past Require but throws when read through Value.
    /// </summary>
    public decimal Calc(string phone, decimal sum, Dictionary<string, string> attributes) => Post<decimal?>("purchases/calc", new { phone, sum, attributes }).Require().Value;

    private SailPlayResponse<T> Post<T>(string path, object body)
    {
        var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        var response = _client.PostAsync(path, content).Result.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<SailPlayResponse<T>>(response.Content.ReadAsStringAsync().Result);
    }
}
