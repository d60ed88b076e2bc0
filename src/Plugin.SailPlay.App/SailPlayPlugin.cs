/*
 * Boots the plug-in from its own folder. It opens a file log, reads Settings.xml, and fills
 * PluginContext with host services, clients and the kernel binding. It keeps the event handler and
 * the Reiss service so they can be disposed later.
 */
using System.Reactive.Disposables;
using System.Xml.Serialization;
using Ninject;
using Oem.Core.Interfaces;
using Plugin.SailPlay.App.Clients.SailPlay;
using Plugin.SailPlay.App.Common;
using Plugin.SailPlay.App.Handlers;
using Plugin.SailPlay.App.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.SailPlay.App;

public sealed class SailPlayPlugin : IFrontPlugin
{
    private readonly CompositeDisposable _disposable;

    public SailPlayPlugin()
    {
        // CodeBase is a URI, so LocalPath turns it into a file system path.
        var folder = Path.GetDirectoryName(new Uri(typeof(SailPlayPlugin).Assembly.CodeBase).LocalPath);
        Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(folder, "logs", "sailplay.log")).CreateLogger();
        using var stream = File.OpenRead(Path.Combine(folder, "Settings.xml"));
        // Settings are read first because the clients below need their URLs; a missing or
        // malformed file throws out of the constructor.
        var settings = PluginContext.Settings = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
        var reissClientService = new ReissClientService(settings.ReissUrl);
        PluginContext.Operations = Resto.Front.Api.PluginContext.Operations;
        PluginContext.Notifications = Resto.Front.Api.PluginContext.Notifications;
        PluginContext.Kernel = new StandardKernel();
        PluginContext.Kernel.Bind<ILoyaltyService>().To<LoyaltyService>();
        PluginContext.ReissClientService = reissClientService;
        PluginContext.UserClient = new UserClient(settings.SailPlayUrl);
        PluginContext.YPayService = new YPayService();
        _disposable = new CompositeDisposable(new NavigatingScreenEventsHandler(), reissClientService);
    }

    public void Dispose()
    {
        _disposable.Dispose();
        // Flushing comes after disposal so anything logged while disposing is still written.
        Log.CloseAndFlush();
    }
}
