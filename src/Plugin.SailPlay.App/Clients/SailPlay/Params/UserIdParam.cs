namespace Plugin.SailPlay.App.Clients.SailPlay.Params;

public sealed class UserIdParam
{
    private UserIdParam(string value) => Value = value;

    public string Value { get; }

    public static class Phone
    {
        public static UserIdParam AsIs(string phone) => new(phone);
    }
}
