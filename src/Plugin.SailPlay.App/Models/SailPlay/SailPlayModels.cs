/*
 * Models SailPlay's status and data envelope, plus the user and check-in data kept with orders.
 */
namespace Plugin.SailPlay.App.Models.SailPlay;

public sealed class SailPlayResponse<T>
{
    public string Status { get; set; }
    public T Data { get; set; }

    /// <summary>
    /// Only the exact status "ok" passes; anything else throws.
    /// </summary>
    public T Require() => Status == "ok" ? Data : throw new InvalidOperationException($"SailPlay answered {Status}");
}

public sealed class UserInfo
{
    public string FirstName { get; set; }
}

public sealed class CheckinData
{
    public string UserPhone { get; set; }
    public string FirstName { get; set; }
}
