/*
 * Static state shared by the whole plug-in: host services, settings, clients and the DI kernel.
 * The plug-in constructor sets them, and they are null before it runs.
 */
using Ninject;
using Plugin.SailPlay.App.Clients.SailPlay;
using Plugin.SailPlay.App.Common;
using Plugin.SailPlay.App.Interfaces;
using Plugin.SailPlay.App.Services;
using Plugin.SailPlay.App.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;

namespace Plugin.SailPlay.App;

public static class PluginContext
{
    private static ViewSession _viewSession;

    public static IOperationService Operations { get; set; }
    public static INotificationService Notifications { get; set; }
    public static Settings Settings { get; set; }
    public static StandardKernel Kernel { get; set; }
    public static IReissClientService ReissClientService { get; set; }
    public static UserClient UserClient { get; set; }
    public static YPayService YPayService { get; set; }
    /// <summary>
    /// Created on first read.
    /// </summary>
    public static ViewSession ViewSession => _viewSession ??= new ViewSession();
    /// <summary>
    /// Each read authenticates again with the configured PIN; nothing is cached.
    /// </summary>
    public static Credentials Credentials => Operations.AuthenticateByPin(Settings.Pin);
}
