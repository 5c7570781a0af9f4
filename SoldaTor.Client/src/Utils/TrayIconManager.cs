using System;
using System.Reflection;
using System.Windows.Controls;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace SoldaTor.Client.Utils;

/// <summary>
/// The client's tray icon: a double click shows the window, the menu shows it or exits, and a
/// click on the last balloon runs that balloon's action.
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    private TaskbarIcon? _taskbarIcon;
    private Action? _balloonClicked;

    public void Initialize(Action showWindow, Action exitApplication)
    {
        if (_taskbarIcon is not null) return;

        var menu = new ContextMenu();
        var showItem = new MenuItem { Header = "显示主窗口" };
        showItem.Click += (_, _) => showWindow();
        var exitItem = new MenuItem { Header = "退出" };
        exitItem.Click += (_, _) => exitApplication();
        menu.Items.Add(showItem);
        menu.Items.Add(exitItem);

        _taskbarIcon = new TaskbarIcon
        {
            ToolTipText = App.ProductDisplayName,
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly()!.Location),
            ContextMenu = menu
        };
        _taskbarIcon.TrayLeftMouseDoubleClick += (_, _) => showWindow();
        _taskbarIcon.TrayBalloonTipClicked += (_, _) => _balloonClicked?.Invoke();
        _taskbarIcon.ForceCreate(enablesEfficiencyMode: false);
    }

    public void ShowBalloon(string title, string text, Action? onClick, int timeoutMs)
    {
        if (_taskbarIcon is null) return;
        _balloonClicked = onClick;
        _taskbarIcon.ShowNotification(title, text, NotificationIcon.Info, timeout: TimeSpan.FromMilliseconds(timeoutMs));
    }

    public void Dispose()
    {
        _taskbarIcon?.Dispose();
        _taskbarIcon = null;
        _balloonClicked = null;
    }
}
