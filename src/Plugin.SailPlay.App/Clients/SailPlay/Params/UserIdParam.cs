/*
 * Wraps a user identifier string; Phone.AsIs passes a phone through unchanged.
 */
namespace Plugin.SailPlay.App.Clients.SailPlay.Params;

public sealed class UserIdParam(string value)
{
    public string Value => value;

    public static class Phone
    {
        public static UserIdParam AsIs(string phone) => new(phone);
    }
}
