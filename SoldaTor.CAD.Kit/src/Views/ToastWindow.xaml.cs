/*
 * Shows a short, non-interactive toast message centred near the bottom of the monitor that holds
 * the AutoCAD main window. The constructor flattens and shortens the text, picks an accent colour
 * by level and prepares a timer. On Loaded the window is positioned and the timer started. The
 * first tick fades the window out and closes it, and Closed detaches every handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using SoldaTor.CAD.Common.UI;

namespace SoldaTor.CAD.Kit.Views;

/// <summary>
/// Toast 通知窗体
/// </summary>
public partial class ToastWindow : Window
{
    private const int MonitorDefaultToNearest = 2;
    private const int MaximumVisibleMessageLength = 120;

    private readonly DispatcherTimer _timer;
    private bool _isClosing;

    public ToastWindow(string message, ToastLevel level, int durationSeconds)
    {
        InitializeComponent();

        MessageText.Text = CreateVisibleMessage(message);
        AccentBorder.Background = CreateBackground(level);

        // Durations below one second, including zero or negative values, are raised to one second.
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Max(1, durationSeconds))
        };
        _timer.Tick += Timer_Tick;

        Loaded += ToastWindow_Loaded;
        Closed += ToastWindow_Closed;
    }

    private static Brush CreateBackground(ToastLevel level) => level switch
    {
        ToastLevel.Success => new SolidColorBrush(Color.FromRgb(38, 126, 82)),
        ToastLevel.Warning => new SolidColorBrush(Color.FromRgb(151, 105, 29)),
        ToastLevel.Error => new SolidColorBrush(Color.FromRgb(161, 65, 65)),
        _ => new SolidColorBrush(Color.FromRgb(48, 48, 48))
    };

    private static string CreateVisibleMessage(string message)
    {
        // Line breaks become single spaces and blank lines are dropped, so "a\r\n\r\nb" becomes "a
        // b". A null message is treated as empty.
        var normalized = string.Join(
            " ",
            (message ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            .Trim();
        // Longer text keeps 119 characters plus an ellipsis, so a 200-character message is shown
        // as exactly 120 characters.
        return normalized.Length <= MaximumVisibleMessageLength
            ? normalized
            : normalized.Substring(0, MaximumVisibleMessageLength - 1) + "…";
    }

    private void ToastWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var workArea = GetActiveMonitorWorkArea();
        // Centres the window horizontally within the work area and leaves 50 units between its
        // bottom edge and the work area's bottom. ActualWidth and ActualHeight are only meaningful
        // after layout has run, which is why this happens in Loaded.
        Left = (workArea.Width - ActualWidth) / 2 + workArea.Left;
        Top = workArea.Bottom - ActualHeight - 50;
        _timer.Start();
    }

    private void ToastWindow_Closed(object sender, EventArgs e)
    {
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
        Loaded -= ToastWindow_Loaded;
        Closed -= ToastWindow_Closed;
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        // The flag keeps a second tick during the fade from starting another animation.
        if (_isClosing)
        {
            return;
        }

        _isClosing = true;
        _timer.Stop();

        var animation = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(0.5)));
        // Closing waits for the half-second fade from full to zero opacity to finish.
        animation.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, animation);
    }

    private static Rect GetActiveMonitorWorkArea()
    {
        try
        {
            // The AutoCAD main window, not this toast, decides the monitor. A zero handle, a
            // failed lookup or any exception falls through to the primary work area.
            var handle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
            if (handle != IntPtr.Zero)
            {
                var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
                if (monitor != IntPtr.Zero)
                {
                    // GetMonitorInfo requires cbSize to hold the structure size before the call.
                    var info = new MonitorInfo
                    {
                        cbSize = Marshal.SizeOf<MonitorInfo>()
                    };
                    if (GetMonitorInfo(monitor, ref info))
                    {
                        var rect = info.rcWork;
                        // The native work area is in device pixels; convert it to device-independent units.
                        var dpi = GetDpiForWindow(handle);
                        // A DPI of 0 is treated as 96. At 144 DPI the scale is 1.5, so a work area
                        // 2880 pixels wide becomes 1920 units.
                        var scale = dpi == 0 ? 1.0 : dpi / 96.0;
                        return new Rect(
                            x: rect.Left / scale,
                            y: rect.Top / scale,
                            width: (rect.Right - rect.Left) / scale,
                            height: (rect.Bottom - rect.Top) / scale);
                    }
                }
            }
        }
        catch
        {
            // Fall back to the primary work area when monitor metadata is unavailable.
        }

        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Field order and sequential layout match the native MONITORINFO structure so it can be passed
    /// by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
