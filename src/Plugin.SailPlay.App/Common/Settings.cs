/*
 * Plug-in configuration read from XML: service URLs, staff PIN, and the names used to look up the
 * discount and payment types.
 */
namespace Plugin.SailPlay.App.Common;

public sealed class Settings
{
    public string SailPlayUrl { get; set; }
    public string ReissUrl { get; set; }
    public string Pin { get; set; }
    public string DiscountTypeName { get; set; }
    public string YandexPayPaymentTypeName { get; set; }
}
