/*
 * Reads strings from the assembly's Strings resources for the current UI culture; an unknown key
 * gives null.
 */
using System.Resources;

namespace Plugin.SailPlay.App.Helpers;

public static class CultureHelper
{
    private static readonly ResourceManager Resources = new("Plugin.SailPlay.App.Resources.Strings", typeof(CultureHelper).Assembly);

    public static string GetCultureString(string key) => Resources.GetString(key);
}
