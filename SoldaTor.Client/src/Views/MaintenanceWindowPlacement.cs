using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using Serilog;

namespace SoldaTor.Client.Views;

/// <summary>
/// Remembers where the maintenance window was and how wide its preview was, and restores both the
/// next time it opens. A saved place that is off every screen is ignored.
/// </summary>
internal sealed class MaintenanceWindowPlacement
{
    private readonly Window _window;
    private readonly string _settingsPath;
    private readonly Action<double?> _applyPreviewWidth;
    private readonly Func<double?> _readPreviewWidth;

    private MaintenanceWindowPlacement(Window window, string settingsPath, Action<double?> applyPreviewWidth, Func<double?> readPreviewWidth)
    {
        _window = window;
        _settingsPath = settingsPath;
        _applyPreviewWidth = applyPreviewWidth;
        _readPreviewWidth = readPreviewWidth;
    }

    /// <param name="settingsPath">Only for tests; null uses the file under the local application data.</param>
    public static MaintenanceWindowPlacement Attach(Window window, string? settingsPath, Action<double?> applyPreviewWidth, Func<double?> readPreviewWidth)
    {
        var placement = new MaintenanceWindowPlacement(
            window ?? throw new ArgumentNullException(nameof(window)),
            settingsPath ?? Path.Combine(Alrato.Core.Utils.PathHelper.AppDataRoot, "MaintenanceWindow", "placement.json"),
            applyPreviewWidth,
            readPreviewWidth);
        placement.Restore();
        window.Closing += (_, _) => placement.Save();
        return placement;
    }

    /// <summary>Back to the default size, centred, with the default preview width.</summary>
    public void ResetToDefault(double width)
    {
        _window.WindowState = WindowState.Normal;
        _window.Width = width;
        var area = SystemParameters.WorkArea;
        _window.Left = area.Left + Math.Max(0, (area.Width - _window.Width) / 2);
        _window.Top = area.Top + Math.Max(0, (area.Height - _window.ActualHeight) / 2);
        _applyPreviewWidth(null);
    }

    private void Restore()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return;
            var saved = JsonSerializer.Deserialize<SavedPlacement>(File.ReadAllText(_settingsPath));
            if (saved is null || saved.Width < 200 || saved.Height < 150) return;
            var bounds = new Rect(saved.Left, saved.Top, saved.Width, saved.Height);
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(bounds)) return;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Left = saved.Left;
            _window.Top = saved.Top;
            _window.Width = saved.Width;
            _window.Height = saved.Height;
            if (saved.IsMaximized) _window.WindowState = WindowState.Maximized;
            if (saved.PreviewWidth is > 0) _applyPreviewWidth(saved.PreviewWidth);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "读取维护窗口位置失败: {Path}", _settingsPath);
        }
    }

    private void Save()
    {
        try
        {
            var bounds = _window.WindowState == WindowState.Normal
                ? new Rect(_window.Left, _window.Top, _window.Width, _window.Height)
                : _window.RestoreBounds;
            if (bounds.IsEmpty) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(new SavedPlacement
            {
                Left = bounds.Left,
                Top = bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height,
                IsMaximized = _window.WindowState == WindowState.Maximized,
                PreviewWidth = _readPreviewWidth()
            }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "保存维护窗口位置失败: {Path}", _settingsPath);
        }
    }

    private sealed class SavedPlacement
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsMaximized { get; set; }
        public double? PreviewWidth { get; set; }
    }
}
