/*
 * Shows a read-only DWG preview of a resource record and reports the viewport's state through
 * buttons, a status panel, a warning dot and an optional detail window. ShowDrawing and Clear set
 * the viewport's Source. A Status listener then runs OnStatusChanged, which refreshes the UI
 * through UpdateStatus, fits the drawing once it is Ready, and queues a reload when the viewport
 * sits Idle while still holding a source. _drawingName, _sourcePending and _operationError are
 * shared state that UpdateStatus reads. Public calls must run on the dispatcher thread, and
 * Dispose detaches the listener before it releases the viewport.
 */
using DwgPreview.Wpf;
using SoldaTor.PublicLibrary.Core;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.IO;

namespace SoldaTor.Client.Views;

/// <summary>
/// 公共库管理窗口右侧的只读 DWG 预览。
/// </summary>
public partial class PublicLibraryDrawingPreview : UserControl, IDisposable
{
    /// <summary>
    /// Kept so Dispose can remove the same Status handler it added; AddValueChanged holds the
    /// handler until RemoveValueChanged is called.
    /// </summary>
    private readonly DependencyPropertyDescriptor _statusDescriptor;
    private string _drawingName = string.Empty;
    /// <summary>
    /// Last viewport failure already logged. It is compared by reference, so each failure is logged
    /// once although UpdateStatus runs many times.
    /// </summary>
    private System.Exception _loggedError;
    /// <summary>
    /// Error from fitting the view. It overrides the summary text until a load, reload, new source
    /// or Clear resets it.
    /// </summary>
    private System.Exception _operationError;
    private PublicLibraryPreviewInformationWindow _informationWindow;
    /// <summary>
    /// Set while a source is assigned but not yet loading or loaded; UpdateStatus then reports
    /// Loading instead of the viewport's Idle.
    /// </summary>
    private bool _sourcePending;
    private bool _disposed;

    /// <summary>
    /// 初始化预览视图。
    /// </summary>
    public PublicLibraryDrawingPreview()
    {
        InitializeComponent();

        Viewport.RuntimeDirectory = AppContext.BaseDirectory;
        Viewport.WorkspaceDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor",
            "LightningCAD",
            "DwgPreview");
        _statusDescriptor = DependencyPropertyDescriptor.FromProperty(
            PreviewControl.StatusProperty,
            typeof(PreviewControl));
        // Every Status change of the viewport now drives OnStatusChanged, until Dispose removes
        // the handler.
        _statusDescriptor.AddValueChanged(Viewport, OnStatusChanged);
        // 控件重新挂载到视觉树后安排一次重新加载。
        Loaded += (_, _) => ReloadAfterReparenting();
        // Source is still null here, so this shows the Idle state: no panel, and fit, reload and
        // retry are disabled.
        UpdateStatus();
    }

    /// <summary>
    /// 读取已通过完整性验证的资产并显示 DWG 预览。
    /// </summary>
    public void ShowDrawing(ResourceRecord record)
    {
        // Throws when called off the UI thread, because the method writes to controls directly.
        Dispatcher.VerifyAccess();
        if (_disposed) throw new ObjectDisposedException(GetType().FullName);

        PreviewSource source = new(
            record.DrawingPath,
            "AcadSharp",
            expectedSha256: record.DrawingHash);
        // Joins only the non-blank parts, e.g. code "A1" with a blank name gives "A1"; if both are
        // blank the name is empty and the detail window shows its "no drawing" text.
        _drawingName = string.Join(
            " · ",
            new[] { record.Resource.Code, record.Resource.Name }
                .Where(text => !string.IsNullOrWhiteSpace(text)));
        // An equal source is not assigned again, so reselecting the same record does not restart
        // loading; UpdateStatus still runs to refresh the name.
        if (!Equals(Viewport.Source, source))
        {
            // Marked pending before assignment so the status reads Loading even if the viewport
            // stays Idle until it is loaded.
            _sourcePending = true;
            _operationError = null;
            Viewport.Source = source;
        }
        UpdateStatus();
    }

    /// <summary>
    /// 清空当前图纸，确保不会保留旧资料的绘图记录。
    /// </summary>
    public void Clear()
    {
        Dispatcher.VerifyAccess();
        // 受控窗口已释放本控件时不访问已释放的预览画面。
        if (_disposed) return;
        _drawingName = string.Empty;
        _sourcePending = false;
        _operationError = null;
        // A null source makes UpdateStatus report Idle and disables reload and retry.
        Viewport.Source = null;
        UpdateStatus();
    }

    private void OnStatusChanged(object sender, EventArgs args)
    {
        // Idle with a source means the drawing has not loaded, for example while the viewport was
        // off the visual tree; this keeps the UI on Loading and queues a reload.
        _sourcePending = Viewport.Status == PreviewStatus.Idle && Viewport.Source != null;
        // A fresh load clears any earlier fit error.
        if (Viewport.Status == PreviewStatus.Loading) _operationError = null;
        UpdateStatus();
        if (_sourcePending) ReloadAfterReparenting();
        if (Viewport.Status != PreviewStatus.Ready) return;

        // Fitting waits for Loaded priority so layout has run first. Status and disposal are
        // checked again because either may change before the callback runs.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (!_disposed && Viewport.Status == PreviewStatus.Ready)
                {
                    FitDrawing(this, new RoutedEventArgs());
                }
            }));
    }

    /// <summary>
    /// Runs at ContextIdle and reloads only when both controls are loaded and the viewport is Idle
    /// with a source. A call that finds the status already moved on does nothing.
    /// </summary>
    private void ReloadAfterReparenting()
    {
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                if (!_disposed &&
                    IsLoaded &&
                    Viewport.IsLoaded &&
                    Viewport.Source != null &&
                    Viewport.Status == PreviewStatus.Idle)
                {
                    ReloadDrawing(this, new RoutedEventArgs());
                }
            }));
    }

    private void UpdateStatus()
    {
        // Effective status: no source gives Idle, pending gives Loading, otherwise the viewport's
        // status. E.g. Ready with 2 warnings enables Fit, hides the panel, shows the dot and puts
        // the 2-warning text into the tooltip.
        PreviewStatus status = Viewport.Source == null
            ? PreviewStatus.Idle
            : _sourcePending
                ? PreviewStatus.Loading
                : Viewport.Status;
        string[] warnings = status == PreviewStatus.Ready ? Viewport.PreviewWarnings : [];
        FitButton.IsEnabled = status == PreviewStatus.Ready;
        ReloadButton.IsEnabled = Viewport.Source != null &&
            status != PreviewStatus.Loading;
        RetryButton.IsEnabled = ReloadButton.IsEnabled;
        string resultText = status switch
        {
            PreviewStatus.Loading => "正在加载图纸…",
            PreviewStatus.Ready => warnings.Length == 0
                ? "图纸已显示，没有读取提示。"
                : $"图纸已显示 · {warnings.Length} 项读取提示，部分内容可能未完整显示。",
            PreviewStatus.Failed => "图纸预览失败，可重新加载并查看详情。",
            _ => "当前资料没有可预览的图纸。"
        };
        string statusText = resultText;
        // A fit error replaces only the text; the status used for buttons stays as it is.
        if (_operationError != null) statusText = "无法调整图纸视图，请重新加载。";
        bool hasNotice = status == PreviewStatus.Loading ||
            status == PreviewStatus.Failed || _operationError != null;
        StatePanel.Visibility = hasNotice ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = hasNotice ? statusText : string.Empty;
        RetryButton.Visibility = status == PreviewStatus.Failed ||
            _operationError != null
                ? Visibility.Visible
                : Visibility.Collapsed;
        StatusDot.Visibility = warnings.Length > 0 ||
            status == PreviewStatus.Failed || _operationError != null
                ? Visibility.Visible
                : Visibility.Collapsed;
        InformationButton.ToolTip = "预览信息：" + statusText;
        // Details come first from the load failure, then from a fit error, then from warnings
        // separated by blank lines.
        string details = status == PreviewStatus.Failed
            ? Viewport.LastError?.Message ?? "未取得详细原因。"
            : _operationError?.Message ?? string.Join(
                Environment.NewLine + Environment.NewLine,
                warnings);
        _informationWindow?.UpdateInformation(_drawingName, statusText, details);
        // Logs each distinct failure once, with the drawing path.
        if (status == PreviewStatus.Failed && Viewport.LastError is Exception error &&
            !ReferenceEquals(error, _loggedError))
        {
            _loggedError = error;
            Serilog.Log.Error(error, "公共库 DWG 预览失败: {DrawingPath}", Viewport.Source?.Path);
        }
    }

    /// <summary>
    /// Fit errors are logged and stored rather than thrown, which shows the retry button and the
    /// error text.
    /// </summary>
    private void FitDrawing(object sender, RoutedEventArgs args)
    {
        try { Viewport.FitOverview(); }
        catch (Exception error)
        {
            Serilog.Log.Error(error, "公共库图纸整图适配失败");
            _operationError = error;
            UpdateStatus();
        }
    }

    private void ReloadDrawing(object sender, RoutedEventArgs args)
    {
        // Cleared first so a retry removes the fit error message even if the reload throws.
        _operationError = null;
        try
        {
            Viewport.Reload();
        }
        catch (Exception)
        {
            // 重新加载失败时保持窗口可操作。
            UpdateStatus();
        }
    }

    /// <summary>
    /// 释放预览控件和信息窗口。
    /// </summary>
    public void Dispose()
    {
        Dispatcher.VerifyAccess();
        if (_disposed) return;
        // Set first so queued dispatcher callbacks and later Clear or ShowDrawing calls stop
        // touching the viewport.
        _disposed = true;
        _informationWindow?.Close();
        _informationWindow = null;
        // Detached before the viewport is disposed so no status change reaches a disposed control.
        _statusDescriptor.RemoveValueChanged(Viewport, OnStatusChanged);
        Viewport.Dispose();
    }

    private void ShowInformation(object sender, RoutedEventArgs args)
    {
        if (_disposed) return;
        if (_informationWindow == null)
        {
            // The window needs an owner; if the control is not inside a window, the click does
            // nothing.
            Window owner = Window.GetWindow(this);
            if (owner == null) return;
            _informationWindow = new PublicLibraryPreviewInformationWindow
            {
                Owner = owner
            };
            // Clearing the field on close makes the next click build a new window.
            _informationWindow.Closed += (_, _) => _informationWindow = null;
            // Fills the window's text before it first appears.
            UpdateStatus();
            _informationWindow.Show();
            return;
        }

        UpdateStatus();
        // A minimized window is restored before activation so the click brings it into view.
        if (_informationWindow.WindowState == WindowState.Minimized)
            _informationWindow.WindowState = WindowState.Normal;
        _informationWindow.Activate();
    }
}
