using System;
using System.Threading;
using System.Windows;

namespace SoldaTor.Client.Utils;

/// <summary>
/// Keeps one client per name. A second start hands its launch page to the first one, which shows
/// its window, and then ends.
/// </summary>
internal static class WpfSingleInstance
{
    /// <summary>
    /// Returns the signals of the first instance, kept alive while it runs. In a second instance
    /// this does not return: it signals the first one and exits the process.
    /// </summary>
    public static IDisposable Make(string name, bool uniquePerUser, ClientLaunchPage? page, Action<ClientLaunchPage> navigate)
    {
        var eventName = uniquePerUser ? name + "-" + Environment.UserName : name;
        var signals = new SingleInstanceSignals(eventName);
        if (!signals.IsPrimary)
        {
            signals.Activate(page);
            signals.Dispose();
            Environment.Exit(0);
        }

        var dispatcher = Application.Current.Dispatcher;
        var listener = new Thread(() =>
        {
            try
            {
                while (signals.Activation.WaitOne())
                {
                    var requested = signals.TakeNavigation();
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (requested is { } target) navigate(target);
                        ShowMainWindow();
                    }));
                }
            }
            catch (ObjectDisposedException)
            {
                // The signals were released on exit.
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceListener"
        };
        listener.Start();
        return signals;
    }

    private static void ShowMainWindow()
    {
        var window = Application.Current?.MainWindow;
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }
}
