/*
 * Shows one WPF window at a time on its own STA thread and blocks the caller until the window
 * closes. CurrentView holds the open window so Close can reach it from another thread.
 */
using System.Windows;
using Plugin.SailPlay.App.Helpers;
using Serilog;

namespace Plugin.SailPlay.App.Wpf;

public sealed class ViewSession
{
    public Window CurrentView { get; private set; }

    public void ShowView(Func<Window> generator)
    {
        var thread = new Thread(() =>
        {
            try
            {
                CurrentView = generator();
                _ = CurrentView.ShowDialog();
            }
            catch (Exception ex)
            {
                // Errors from building or showing the window are logged, not rethrown.
                Log.Error(ex, ex.Message);
            }
            finally
            {
                CurrentView = null;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    public static Window CreateView(UIElement content) =>
        new() { Title = CultureHelper.GetCultureString("string_loyalty_program"), Width = 300, SizeToContent = SizeToContent.Height, Content = content };

    public void Close()
    {
        var view = CurrentView;
        // Closing must run on the window's own dispatcher thread; with no window open, nothing
        // happens.
        view?.Dispatcher.Invoke(view.Close);
    }
}
