/*
 * Hosts the DwgPreview viewport that shows a resource record's DWG file read-only, together with a
 * companion toolbar and an information window opened on demand. ShowDrawing and Clear set the
 * viewport source, and changes to the viewport's status and load message are watched through
 * dependency property descriptors. Those changes feed UpdateStatus, which reduces everything to
 * one normalized status and pushes the summary, button state and details to the state panel, the
 * toolbar and the information window. Failures from fit, background and picker actions are kept in
 * shared operation-error fields and appended to the summary until the next load or a successful
 * action clears them. Reloads are queued on the dispatcher and run only once the control and
 * viewport are loaded and the viewport is still idle. Dispose and DisposeAsync detach the handlers
 * and release the viewport, after which ShowDrawing throws and several handlers return early.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DwgPreview.AlbeDor;
using SoldaTor.Client.Services;
using SoldaTor.Client.ViewModels;
using SoldaTor.PublicLibrary.Core;
using ColorDialog = System.Windows.Forms.ColorDialog;
using IWin32Window = System.Windows.Forms.IWin32Window;
using PreviewControl = DwgPreview.Wpf.PreviewControl;
using PreviewSource = DwgPreview.Wpf.PreviewSource;
using PreviewStatus = DwgPreview.Wpf.PreviewStatus;
using Serilog;
using WinFormsColor = System.Drawing.Color;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace SoldaTor.Client.Views;

/// <summary>
/// 公共库资料 DWG 原文件的只读预览
/// </summary>
public partial class PublicLibraryDrawingPreview : UserControl, System.IDisposable
{
    /// <summary>
    /// Lt 默认的 CAD 暗灰背景，对应 WPF 颜色 #212830。
    /// </summary>
    public static readonly WpfColor CadDefaultBackgroundColor = WpfColor.FromRgb(0x21, 0x28, 0x30);

    /// <summary>
    /// Supplies the initial viewport background and receives each color the user applies.
    /// </summary>
    private readonly DwgPreviewPreferences _preferences;
    /// <summary>
    /// Both descriptors are kept so Dispose can remove the same value-changed handlers it added
    /// here.
    /// </summary>
    private readonly DependencyPropertyDescriptor _statusDescriptor;
    private readonly DependencyPropertyDescriptor _loadMessageDescriptor;
    /// <summary>
    /// Recomputed on every LayoutUpdated until disposal.
    /// </summary>
    private readonly PublicLibraryPreviewViewportClip _viewportClip = new();
    /// <summary>
    /// The last LastError instance that was logged, so a failure is logged once even though
    /// UpdateStatus runs many times.
    /// </summary>
    private System.Exception? _loggedError;
    /// <summary>
    /// This field and the next two are set together by SetOperationError; while _operationError is
    /// null, the summary and reload flag are ignored.
    /// </summary>
    private string _operationErrorSummary = string.Empty;
    private System.Exception? _operationError;
    private bool _operationCanReload;
    /// <summary>
    /// Code and name joined with " · ", shown only in the information window.
    /// </summary>
    private string _drawingName = string.Empty;
    /// <summary>
    /// Null while no information window is open; its Closed event resets this field.
    /// </summary>
    private PublicLibraryPreviewInformationWindow? _informationWindow;
    /// <summary>
    /// True while a source has been assigned but the viewport has not left Idle; it makes
    /// UpdateStatus report Loading instead of the viewport's stale status.
    /// </summary>
    private bool _sourcePending;
    private bool _disposed;

    /// <summary>
    /// 预览配套的工具栏。
    /// </summary>
    public PublicLibraryDrawingPreviewToolbar Toolbar { get; }

    /// <summary>
    /// 获取当前视口的背景颜色。
    /// </summary>
    internal WpfColor BackgroundColor => Viewport.ViewportBackground;

    public PublicLibraryDrawingPreview() : this(new DwgPreviewPreferences(null))
    {
    }

    /// <summary>
    /// InitializeComponent must run before the Viewport and the toolbar are touched, and the
    /// handlers are attached before UpdateStatus computes the first state.
    /// </summary>
    internal PublicLibraryDrawingPreview(DwgPreviewPreferences preferences)
    {
        _preferences = preferences;
        InitializeComponent();
        Toolbar = new PublicLibraryDrawingPreviewToolbar(this);
        Viewport.RuntimeDirectory = System.AppContext.BaseDirectory;
        Viewport.WorkspaceDirectory = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "SoldaTor", "LightningCAD", "DwgPreview");
        _statusDescriptor = DependencyPropertyDescriptor.FromProperty(PreviewControl.StatusProperty, typeof(PreviewControl));
        _statusDescriptor.AddValueChanged(Viewport, OnStatusChanged);
        _loadMessageDescriptor = DependencyPropertyDescriptor.FromProperty(PreviewControl.LoadMessageProperty, typeof(PreviewControl));
        _loadMessageDescriptor.AddValueChanged(Viewport, OnLoadMessageChanged);
        Viewport.LifecycleDiagnostic += OnLifecycleDiagnostic;
        // The background comes from the stored preferences, with the CAD dark gray passed in to
        // Load.
        Viewport.ViewportBackground = _preferences.Load(CadDefaultBackgroundColor);
        // Every Loaded, including one that follows moving the control to a new parent, queues a
        // deferred reload check.
        Loaded += (_, _) => ReloadAfterReparenting();
        // LayoutUpdated fires for any layout pass in the tree, so the clip is refreshed often.
        LayoutUpdated += ClipViewport;
        UpdateStatus();
    }

    /// <summary>
    /// 按资料记录加载和显示完整原文件。
    /// </summary>
    public void ShowDrawing(ResourceRecord record)
    {
        // VerifyAccess throws when called off the UI thread.
        Dispatcher.VerifyAccess();
        if (_disposed)
        {
            throw new System.ObjectDisposedException(GetType().FullName);
        }

        // The record hash is passed as ExpectedSourceSha256 alongside the path.
        var source = new PreviewSource(record.DrawingPath, "AcadSharp", ExpectedSourceSha256: record.DrawingHash);
        // Blank parts are dropped: code "A01" with an empty name gives "A01", and with name "Pump"
        // gives "A01 · Pump".
        _drawingName = string.Join(" · ", new[] { record.Resource.Code, record.Resource.Name }
            .Where(text => !string.IsNullOrWhiteSpace(text)));
        // Showing a source equal to the current one leaves the viewport alone and only refreshes
        // the name and status.
        if (!Equals(Viewport.Source, source))
        {
            // Marks the new source as loading until the viewport reports a status, and drops any
            // error left by the previous drawing.
            _sourcePending = true;
            _operationError = null;
            Viewport.Source = source;
        }

        UpdateStatus();
    }

    /// <summary>
    /// 清除当前图纸。
    /// </summary>
    public void Clear()
    {
        Dispatcher.VerifyAccess();
        if (_disposed)
        {
            return;
        }

        // Unlike ShowDrawing, a call after disposal returns silently; here the fields are reset so
        // UpdateStatus falls through to the no-drawing message.
        _drawingName = string.Empty;
        _sourcePending = false;
        _operationError = null;
        Viewport.Source = null;
        UpdateStatus();
    }

    private void OnStatusChanged(object? sender, System.EventArgs args)
    {
        // Idle with a source means the viewport has not started loading, so Loading stays on
        // screen and a reload is queued below.
        _sourcePending = Viewport.Status == PreviewStatus.Idle && Viewport.Source is not null;
        if (Viewport.Status == PreviewStatus.Loading)
        {
            _operationError = null;
        }

        UpdateStatus();
        if (_sourcePending)
        {
            ReloadAfterReparenting();
        }

        // Only a Ready viewport gets the queued fit to the whole drawing.
        if (Viewport.Status != PreviewStatus.Ready)
        {
            return;
        }

        // 异相位布局复用同一个控件实例时，状态事件可能在模型已构建后才到达。
        // 在 Loaded 优先级再建立整图范围，避免复用的视口停在默认缩放。
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
        {
            // Checked again because disposal or a new load can happen before the queued callback
            // runs.
            if (!_disposed && Viewport.Status == PreviewStatus.Ready)
            {
                FitDrawing(this, new RoutedEventArgs());
            }
        }));
    }

    private void OnLoadMessageChanged(object? sender, System.EventArgs args)
    {
        if (!_disposed)
        {
            UpdateStatus();
        }
    }

    private void ClipViewport(object? sender, System.EventArgs args)
    {
        _viewportClip.Update(this);
    }

    /// <summary>
    /// Chooses the log level by outcome: Error when the event carries an exception, Warning for
    /// "input_changed", Information otherwise; all three share one template and destructure
    /// TimingsMs.
    /// </summary>
    private static void OnLifecycleDiagnostic(PreviewLifecycleEvent value)
    {
        if (value.Error is not null)
        {
            Log.Error(value.Error,
                "公共库 DWG 预览生命周期: RequestId={RequestId}, Operation={Operation}, Outcome={Outcome}, Stage={Stage}, DrawingPath={DrawingPath}, Snapshot={Snapshot}, TimingsMs={@TimingsMs}",
                value.OperationId, value.Operation, value.Outcome, value.Stage, value.SourcePath, value.SnapshotDirectory, value.TimingsMs);
        }
        else if (value.Outcome == "input_changed")
        {
            Log.Warning(
                "公共库 DWG 预览生命周期: RequestId={RequestId}, Operation={Operation}, Outcome={Outcome}, Stage={Stage}, DrawingPath={DrawingPath}, Snapshot={Snapshot}, TimingsMs={@TimingsMs}",
                value.OperationId, value.Operation, value.Outcome, value.Stage, value.SourcePath, value.SnapshotDirectory, value.TimingsMs);
        }
        else
        {
            Log.Information(
                "公共库 DWG 预览生命周期: RequestId={RequestId}, Operation={Operation}, Outcome={Outcome}, Stage={Stage}, DrawingPath={DrawingPath}, Snapshot={Snapshot}, TimingsMs={@TimingsMs}",
                value.OperationId, value.Operation, value.Outcome, value.Stage, value.SourcePath, value.SnapshotDirectory, value.TimingsMs);
        }
    }

    /// <summary>
    /// 首次加载放到 WPF 完成当前异相位的 reparenting 后，避免父容器移动后出现静态占位。
    /// </summary>
    private void ReloadAfterReparenting()
    {
        // ContextIdle runs after pending layout and Loaded-priority work, so the check sees the
        // settled parent.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() =>
        {
            // Reloads only when a source is set and the viewport is still Idle, so an active or
            // finished load is never restarted here.
            if (!_disposed && IsLoaded && Viewport.IsLoaded && Viewport.Source is not null &&
                Viewport.Status == PreviewStatus.Idle)
            {
                ReloadDrawing(this, new RoutedEventArgs());
            }
        }));
    }

    private void UpdateStatus()
    {
        // No source gives Idle, a pending source gives Loading, otherwise the viewport's own
        // status; right after ShowDrawing while the old drawing is still Ready, this yields
        // Loading.
        var normalized = Viewport.Source is null
            ? PreviewStatus.Idle
            : _sourcePending
                ? PreviewStatus.Loading
                : Viewport.Status;
        // Read warnings only count for a Ready drawing.
        var releaseWarnings = normalized == PreviewStatus.Ready
            ? Viewport.PreviewWarnings
            : [];
        // False while loading, which disables the retry button and the toolbar reload.
        var hasSource = Viewport.Source is not null && normalized != PreviewStatus.Loading;
        RetryButton.IsEnabled = hasSource;
        string summaryCore;
        switch (normalized)
        {
            case PreviewStatus.Loading:
                // The live load message is used only when the viewport itself is loading; a
                // pending but still Idle source shows the generic text.
                summaryCore = Viewport.Status == PreviewStatus.Loading && !string.IsNullOrWhiteSpace(Viewport.LoadMessage)
                    ? Viewport.LoadMessage
                    : "正在加载图纸…";
                break;
            case PreviewStatus.Ready:
                // For example, two warnings produce "图纸已显示 · 2 项读取提示…".
                summaryCore = releaseWarnings.Length == 0
                    ? "图纸已显示，没有读取提示。"
                    : $"图纸已显示 · {releaseWarnings.Length} 项读取提示，部分内容可能未完整显示。";
                break;
            case PreviewStatus.Failed:
                summaryCore = !string.IsNullOrWhiteSpace(Viewport.LoadMessage)
                    ? Viewport.LoadMessage
                    : "图纸预览失败，可重新加载并查看详情。";
                break;
            default:
                summaryCore = "当前资料没有可预览的图纸。";
                break;
        }

        // An active operation error adds its summary after the status text.
        var summary = summaryCore;
        if (_operationError is not null)
        {
            summary = $"{summary} {_operationErrorSummary}";
        }

        // The panel shows only for Loading, Failed or an operation error; Ready and Idle hide it
        // and blank its text.
        var visibleState = normalized is PreviewStatus.Loading or PreviewStatus.Failed ||
                           _operationError is not null;
        StatePanel.Visibility = visibleState ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = visibleState ? summary : string.Empty;
        // Retry is offered for a failed load or for an operation error marked as reloadable.
        RetryButton.Visibility = normalized == PreviewStatus.Failed ||
                                 (_operationError is not null && _operationCanReload)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Fit needs Ready, reload needs a settled source, and background changes are blocked while
        // loading; the notice dot marks warnings, a failure or an operation error.
        Toolbar.UpdateState(
            normalized == PreviewStatus.Ready,
            hasSource,
            normalized != PreviewStatus.Loading,
            releaseWarnings.Length > 0 || normalized == PreviewStatus.Failed || _operationError is not null,
            summary);
        // Details hold the failure message, or the warnings separated by blank lines.
        var details = normalized == PreviewStatus.Failed
            ? Viewport.LastError?.Message ?? "未取得详细原因。"
            : string.Join(System.Environment.NewLine + System.Environment.NewLine, releaseWarnings);
        if (_operationError is not null)
        {
            // Blank entries are dropped, so a Ready drawing with no warnings shows only the
            // operation error block.
            details = string.Join(System.Environment.NewLine + System.Environment.NewLine, new[]
            {
                details,
                $"{_operationErrorSummary}{System.Environment.NewLine}{_operationError.Message}"
            }.Where(text => !string.IsNullOrWhiteSpace(text)));
        }

        // Refreshes the information window only if it is open.
        _informationWindow?.UpdateInformation(_drawingName, Viewport.Source?.Path ?? string.Empty,
            summary, details, hasSource);

        // Logs each distinct LastError instance once, compared by reference.
        if (normalized == PreviewStatus.Failed &&
            Viewport.LastError is { } failure &&
            !ReferenceEquals(_loggedError, failure))
        {
            _loggedError = failure;
            Log.Error(failure, "公共库 DWG 预览失败: {DrawingPath}", Viewport.Source?.Path);
        }
    }

    /// <summary>
    /// Called from the toolbar and from the fit queued after Ready; a failure becomes a reloadable
    /// operation error.
    /// </summary>
    internal void FitDrawing(object sender, RoutedEventArgs args)
    {
        try
        {
            Viewport.FitOverview();
        }
        catch (System.Exception exception)
        {
            Log.Error(exception, "公共库图纸整图适配失败");
            SetOperationError(exception, "无法调整图纸视图，请重新加载。", true);
            UpdateStatus();
        }
    }

    /// <summary>
    /// Does not refresh the display; each caller runs UpdateStatus itself.
    /// </summary>
    private void SetOperationError(System.Exception error, string summary, bool canReload)
    {
        _operationError = error;
        _operationErrorSummary = summary;
        _operationCanReload = canReload;
    }

    /// <summary>
    /// Runs as an event handler from the toolbar, the retry button and the information window; on
    /// success the status changes reach UpdateStatus through OnStatusChanged.
    /// </summary>
    internal async void ReloadDrawing(object sender, RoutedEventArgs args)
    {
        // The error is cleared before the reload so the status shown during loading carries no
        // stale message.
        _operationError = null;
        try
        {
            await Viewport.ReloadAsync();
        }
        catch (System.Exception)
        {
            // PreviewControl 已经把失败保存到 Status/LastError。这里不再把同一个错误
            // 作为未捕获异步事件传播；关闭后的窗口如果已释放，也不触碰死掉的控件对象。
            if (!_disposed)
            {
                UpdateStatus();
            }
        }
    }

    internal void ReportBackgroundPickerError(System.Exception error)
    {
        Log.Warning(error, "打开公共库 DWG 预览背景颜色选择器失败");
        // Marked as not reloadable, since reloading the drawing does not help an unopened picker.
        SetOperationError(error, "无法打开颜色选择器，请重试。", false);
        UpdateStatus();
    }

    /// <summary>
    /// Applies first and persists second: an apply failure returns before saving, so the stored
    /// preference keeps the old color.
    /// </summary>
    internal void ApplyBackgroundColor(WpfColor color)
    {
        try
        {
            _operationError = null;
            // 这是用户选择，必须覆盖 Reset 后的过渡绑定值；不能把 SetCurrentValue 写成本地优先级。
            Viewport.SetCurrentValue(PreviewControl.ViewportBackgroundProperty, color);
            // The value is read back to confirm it took effect; otherwise LastError or a new
            // InvalidOperationException is thrown into the catch below.
            if (Viewport.ViewportBackground != color)
            {
                throw Viewport.LastError ?? new System.InvalidOperationException("预览控件未能应用所选背景颜色。");
            }
        }
        catch (System.Exception exception)
        {
            Log.Error(exception, "更新公共库 DWG 预览背景颜色失败: {DrawingPath}", Viewport.Source?.Path);
            SetOperationError(exception, "无法更改图纸背景颜色，已保留原外观。", true);
            UpdateStatus();
            return;
        }

        try
        {
            _preferences.Save(color);
        }
        catch (System.Exception exception)
        {
            // The color stays applied, and the failure is recorded as not reloadable.
            SetOperationError(exception, "背景颜色已应用，但偏好未能保存；请重新选择颜色后重试。", false);
        }

        // When both steps succeed this also removes an earlier operation error from the display,
        // since it was cleared above.
        UpdateStatus();
    }

    /// <summary>
    /// 停止预览生命周期。公共库主窗口可以继续打开；资料 DWG 打开过程仍由主异步流程拥有任务，
    /// 这里不会尝试取消 DwgConverter.dll / AlbeDor 已经进入的中途对象。
    /// </summary>
    public void Dispose()
    {
        // Must run on the UI thread; a second call returns early.
        Dispatcher.VerifyAccess();
        if (_disposed)
        {
            return;
        }

        // The flag is set first so callbacks already queued on the dispatcher see it and do
        // nothing.
        _disposed = true;
        LayoutUpdated -= ClipViewport;
        // An open information window is closed along with the preview.
        _informationWindow?.CloseWithPreview();
        _informationWindow = null;
        // Removing the handlers keeps later viewport changes from reaching this disposed control.
        _statusDescriptor.RemoveValueChanged(Viewport, OnStatusChanged);
        _loadMessageDescriptor.RemoveValueChanged(Viewport, OnLoadMessageChanged);
        try
        {
            // 不能调用 PreviewControl.Clear()：它会清空 Source，从而触发 resource.Preview 写回。
            // Dispose 只拆除渲染资产，逻辑资料记录保持原样。
            Viewport.Dispose();
        }
        finally
        {
            // 视口停止后才拆除应用侧诊断钩子。
            Viewport.LifecycleDiagnostic -= OnLifecycleDiagnostic;
        }
    }

    /// <summary>
    /// Runs Dispose and then the viewport's async disposal even if the first step failed; the first
    /// exception is rethrown with its original stack, and a second one is only logged.
    /// </summary>
    public async Task DisposeAsync()
    {
        System.Exception? failure = null;
        try
        {
            Dispose();
        }
        catch (System.Exception exception)
        {
            failure = exception;
        }

        try
        {
            await Viewport.DisposeAsync();
        }
        catch (System.Exception exception)
        {
            if (failure is null)
            {
                failure = exception;
            }
            else
            {
                Log.Error(exception, "公共库 DWG 预览发生额外的异步收尾异常");
            }
        }

        if (failure is not null)
        {
            // The completion message is logged only when neither step threw.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }

        Log.Information("公共库 DWG 预览关闭完成：后台加载已结束，视口已释放，输入校验与诊断已完成");
    }

    /// <summary>
    /// Creates the information window on first use, owned by the toolbar's window; if the toolbar
    /// is not in a window, nothing opens.
    /// </summary>
    internal void ShowInformation(object sender, RoutedEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (_informationWindow is null)
        {
            var owner = Window.GetWindow(Toolbar);
            if (owner is null)
            {
                return;
            }

            _informationWindow = new PublicLibraryPreviewInformationWindow { Owner = owner };
            // The window's reload request goes through the same path as the toolbar reload.
            _informationWindow.ReloadRequested += ReloadDrawing;
            // Clearing the field on close makes the next call create a new window.
            _informationWindow.Closed += (_, _) => _informationWindow = null;
            // Content is filled before Show so the window never opens empty.
            UpdateStatus();
            _informationWindow.Show();
            return;
        }

        UpdateStatus();
        // An existing window is refreshed, restored if minimized and brought to the front.
        if (_informationWindow.WindowState == WindowState.Minimized)
        {
            _informationWindow.WindowState = WindowState.Normal;
        }

        _informationWindow.Activate();
    }
}
