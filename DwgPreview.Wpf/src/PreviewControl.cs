/*
 * Hosts a DWG/DXF preview inside a WPF UserControl by placing the session's WinForms control in a
 * WindowsFormsHost, and keeps read-only dependency properties in step with that session. A change
 * to Source, RuntimeDirectory or WorkspaceDirectory, or the Loaded event, queues one dispatcher
 * reload. Reload builds the session synchronously; ReloadAsync runs a staged pipeline: BeginLoad,
 * input preparation, optional CoreConsole extraction, model build, input audit, then
 * AttachSession. Each invalidation increments loadGeneration, and every running step compares its
 * captured generation so stale work stops or closes what it built. Replaced or unattached sessions
 * are closed through QueueDispose, and DrainOperationsAsync awaits all tracked load and close
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using DwgPreview.AlbeDor;

namespace DwgPreview.Wpf;

/// <summary>
/// DWG/DXF 预览控件。所有访问必须发生在 WPF UI 线程，释放后多数公开操作抛 ObjectDisposedException。
/// 控件拥有自己的 WinForms 图形宿主。构造不读取运行目录；加载时解析并初始化运行目录。
/// </summary>
public sealed class PreviewControl : UserControl, IDisposable
{
    /// <summary>
    /// The WPF content of the control. AttachSession sets its Child to the session control,
    /// QueueDispose clears that Child only if it still shows the closing session, and Dispose
    /// disposes the host itself.
    /// </summary>
    private readonly WindowsFormsHost host = new();
    /// <summary>
    /// The attached session. Document throws while it is null, so every forwarding method requires
    /// a finished attach.
    /// </summary>
    private AlbeDorPreviewSession? session;
    /// <summary>
    /// A session that has been created but is not yet attached. ReleaseDocument closes it when no
    /// session is attached, and the async finally block closes it if it never got attached.
    /// </summary>
    private AlbeDorPreviewSession? loadingSession;
    /// <summary>
    /// The load queued by QueueLoad. Explicit reload, close, unload and dispose abort it so a stale
    /// queued load cannot run after them.
    /// </summary>
    private DispatcherOperation? pendingLoad;
    private bool disposed;
    /// <summary>
    /// True while a load runs. When preparing is null at the same time, the load is in a
    /// synchronous, non-cancellable phase, and Reload and ReloadCoreAsync reject re-entry with
    /// InvalidOperationException.
    /// </summary>
    private bool applying;
    /// <summary>
    /// The token source for the current cancellable phase of an async load. While it is set, a new
    /// load or CancelLoad can cancel the running one; it is null around LoadPrepared and
    /// AttachSession.
    /// </summary>
    private CancellationTokenSource? preparing;
    /// <summary>
    /// Incremented by every InvalidatePreparation. Operations capture it at start and treat any
    /// later difference as "superseded".
    /// </summary>
    private long loadGeneration;
    /// <summary>
    /// The generation of the load that last set applying. Only that load clears applying in its
    /// finally, and ReleaseDocument, CloseDocument and OnUnloaded compare it to detect a load that
    /// started during their own work.
    /// </summary>
    private long applyingGeneration;
    /// <summary>
    /// The CoreConsoleRunner created by the current async load when no PrepareSnapshotAsync hook is
    /// set. InvalidatePreparation and CancelLoadAsync dispose it to interrupt a running extraction.
    /// </summary>
    private CoreConsoleRunner? defaultReader;
    /// <summary>
    /// The first failure of any close task. It is kept here because the task leaves closeTasks when
    /// it completes, so DrainOperationsAsync might not see it in the set.
    /// </summary>
    private Exception? closeError;
    private string? lastSnapshotDirectory;
    /// <summary>
    /// Tasks that TrackOperation registers and removes again when they finish. DrainOperationsAsync
    /// awaits whatever is left in both sets.
    /// </summary>
    private readonly HashSet<Task> preparationTasks = [];
    private readonly HashSet<Task> closeTasks = [];
    /// <summary>
    /// When set, it replaces the default CoreConsoleRunner extraction step of the async load.
    /// </summary>
    internal Func<DrawingSnapshot, IProgress<string>, CancellationToken, Task>? PrepareSnapshotAsync { get; set; }
    /// <summary>
    /// Source, RuntimeDirectory and WorkspaceDirectory all share OnInputChanged, so changing any of
    /// them cancels the current preparation and queues one reload.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(PreviewSource), typeof(PreviewControl), new PropertyMetadata(null, OnInputChanged));
    public static readonly DependencyProperty RuntimeDirectoryProperty = DependencyProperty.Register(
        nameof(RuntimeDirectory), typeof(string), typeof(PreviewControl), new PropertyMetadata(null, OnInputChanged));
    public static readonly DependencyProperty WorkspaceDirectoryProperty = DependencyProperty.Register(
        nameof(WorkspaceDirectory), typeof(string), typeof(PreviewControl), new PropertyMetadata(null, OnInputChanged));
    /// <summary>视口背景色，必须不透明；变化会同步到当前会话。</summary>
    public Color ViewportBackground
    {
        get => (Color)GetValue(ViewportBackgroundProperty);
        set
        {
            CheckOwner();
            SetValue(ViewportBackgroundProperty, value);
        }
    }

    /// <summary>
    /// The validate callback rejects any colour whose alpha is below 255. For example, A = 128
    /// fails, and WPF raises ArgumentException from SetValue.
    /// </summary>
    public static readonly DependencyProperty ViewportBackgroundProperty = DependencyProperty.Register(
        nameof(ViewportBackground), typeof(Color), typeof(PreviewControl),
        new PropertyMetadata(Colors.White, OnViewportBackgroundChanged),
        value => ((Color)value).A == byte.MaxValue);

    private CoreConsoleOptions coreConsole = CoreConsoleOptions.Resolve(null, null, 120);
    /// <summary>
    /// The options are only read when an async load creates a CoreConsoleRunner, so a change takes
    /// effect on the next load.
    /// </summary>
    public CoreConsoleOptions CoreConsole { get => coreConsole; set => coreConsole = value; }
    /// <summary>
    /// Describes the current load stage for diagnostics. BeginLoad rebuilds it for each request,
    /// later stages update Stage, and it is attached to exceptions from the load.
    /// </summary>
    private FailureContext failureContext = new(null, null, null, null, null, null, "empty", null, null, null);

    private static readonly DependencyPropertyKey StatusKey = DependencyProperty.RegisterReadOnly(
        nameof(Status), typeof(PreviewStatus), typeof(PreviewControl), new PropertyMetadata(PreviewStatus.Idle));
    private static readonly DependencyPropertyKey LastErrorKey = DependencyProperty.RegisterReadOnly(
        nameof(LastError), typeof(Exception), typeof(PreviewControl), new PropertyMetadata(null));
    private static readonly DependencyPropertyKey LoadMessageKey = DependencyProperty.RegisterReadOnly(
        nameof(LoadMessage), typeof(string), typeof(PreviewControl), new PropertyMetadata(""));
    private static readonly DependencyPropertyKey ActualEngineKey = DependencyProperty.RegisterReadOnly(
        nameof(ActualEngine), typeof(string), typeof(PreviewControl), new PropertyMetadata(null));
    private static readonly DependencyPropertyKey SupportsSourceAssociationKey = DependencyProperty.RegisterReadOnly(
        nameof(SupportsSourceAssociation), typeof(bool), typeof(PreviewControl), new PropertyMetadata(false));
    private static readonly DependencyPropertyKey SelectionKey = DependencyProperty.RegisterReadOnly(
        nameof(Selection), typeof(ViewportSelection), typeof(PreviewControl), new PropertyMetadata(null));
    private static readonly DependencyPropertyKey SelectedObjectsKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedObjects), typeof(PreviewObjectId[]), typeof(PreviewControl), new PropertyMetadata(Array.Empty<PreviewObjectId>()));
    private static readonly DependencyPropertyKey LayersKey = DependencyProperty.RegisterReadOnly(
        nameof(Layers), typeof(PreviewLayerInfo[]), typeof(PreviewControl), new PropertyMetadata(Array.Empty<PreviewLayerInfo>()));
    public static readonly DependencyProperty StatusProperty = StatusKey.DependencyProperty;
    public static readonly DependencyProperty LastErrorProperty = LastErrorKey.DependencyProperty;
    public static readonly DependencyProperty LoadMessageProperty = LoadMessageKey.DependencyProperty;
    public static readonly DependencyProperty ActualEngineProperty = ActualEngineKey.DependencyProperty;
    public static readonly DependencyProperty SupportsSourceAssociationProperty = SupportsSourceAssociationKey.DependencyProperty;
    public static readonly DependencyProperty SelectionProperty = SelectionKey.DependencyProperty;
    public static readonly DependencyProperty SelectedObjectsProperty = SelectedObjectsKey.DependencyProperty;
    public static readonly DependencyProperty LayersProperty = LayersKey.DependencyProperty;
    public PreviewSource? Source { get => (PreviewSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public string? RuntimeDirectory { get => (string?)GetValue(RuntimeDirectoryProperty); set => SetValue(RuntimeDirectoryProperty, value); }
    public string? WorkspaceDirectory { get => (string?)GetValue(WorkspaceDirectoryProperty); set => SetValue(WorkspaceDirectoryProperty, value); }
    public PreviewStatus Status => (PreviewStatus)GetValue(StatusProperty);
    public Exception? LastError => (Exception?)GetValue(LastErrorProperty);
    public string LoadMessage => (string)GetValue(LoadMessageProperty);
    public string? ActualEngine => (string?)GetValue(ActualEngineProperty);
    public bool SupportsSourceAssociation => (bool)GetValue(SupportsSourceAssociationProperty);
    public ViewportSelection? Selection => (ViewportSelection?)GetValue(SelectionProperty);
    /// <summary>
    /// Both getters return copies, so callers cannot mutate the arrays stored in the dependency
    /// properties.
    /// </summary>
    public PreviewObjectId[] SelectedObjects => ((PreviewObjectId[])GetValue(SelectedObjectsProperty)).ToArray();
    public PreviewLayerInfo[] Layers => ((PreviewLayerInfo[])GetValue(LayersProperty)).ToArray();
    /// <summary>
    /// After a failed or closed load, it still reports the last request's snapshot directory
    /// through lastSnapshotDirectory.
    /// </summary>
    public string? SnapshotDirectory { get { CheckOwner(); return session?.SnapshotDirectory ?? lastSnapshotDirectory; } }
    internal FailureContext DiagnosticContext { get { CheckOwner(); return session?.DiagnosticContext ?? failureContext; } }
    public string? SourceFormat { get { CheckOwner(); return session?.SourceFormat; } }
    public string[] PreviewWarnings { get { CheckOwner(); return session?.PreviewWarnings ?? []; } }
    public string[] AssociationWarnings { get { CheckOwner(); return session?.AssociationWarnings ?? []; } }
    public event Action<ViewportSelection>? SelectionChanged;
    public event Action<ViewportClick>? Clicked;
    public event Action<string, string>? Diagnostic;
    /// <summary>异步加载与关闭的生命周期诊断；观察者抛出的异常不会影响预览。</summary>
    public event Action<PreviewLifecycleEvent>? LifecycleDiagnostic;
    public event Action<PreviewObjectId[]>? ObjectSelectionChanged;
    public event Action<PreviewLayerInfo[]>? LayersChanged;
    /// <summary>
    /// These read Document, so they throw InvalidOperationException when no drawing is attached.
    /// </summary>
    public WorldRectangle InitialBounds => Document.InitialBounds;
    public WorldRectangle CurrentBounds => Document.CurrentBounds;
    public Size ViewportPixelSize => new(Document.WidthPixels, Document.HeightPixels);
    public int ViewportDpi => Document.Dpi;

    /// <summary>
    /// The constructor only wires the host and the Loaded and Unloaded handlers; runtime resolution
    /// waits until a load.
    /// </summary>
    public PreviewControl()
    {
        Content = host;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private static void OnInputChanged(
        DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((PreviewControl)sender).QueueLoad();
    }

    /// <summary>
    /// Set while a failed colour change is being written back, so the change callback does not push
    /// the old value into the session again.
    /// </summary>
    private bool restoringAppearance;

    /// <summary>
    /// Pushes the new colour into the attached session. On failure, it writes the old value back
    /// with SetCurrentValue, which keeps any binding, and reports the error through LastError
    /// instead of throwing. Without an attached session, only the property changes; the async load
    /// applies ViewportBackground to the session before attaching it.
    /// </summary>
    private static void OnViewportBackgroundChanged(
        DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var preview = (PreviewControl)sender;
        if (preview.restoringAppearance)
        {
            return;
        }

        preview.CheckOwner();
        var attached = preview.session;
        if (attached is null)
        {
            return;
        }

        try
        {
            attached.BackgroundColor = ToDrawingColor((Color)args.NewValue);
            // A successful update clears an error left by an earlier failure.
            preview.SetValue(LastErrorKey, null);
        }
        catch (Exception failure)
        {
            FailureContext.Attach(failure, preview.DiagnosticContext
                with { Stage = "background_update" });
            preview.restoringAppearance = true;
            try
            {
                preview.SetCurrentValue(ViewportBackgroundProperty, args.OldValue);
            }
            finally
            {
                preview.restoringAppearance = false;
            }
            preview.SetValue(LastErrorKey, failure);
        }
    }

    private static System.Drawing.Color ToDrawingColor(Color value)
        => System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);

    private void OnLoaded(object sender, RoutedEventArgs args) => QueueLoad();

    /// <summary>
    /// Called on every input change. It always invalidates the running preparation, even when no
    /// new load can be queued.
    /// </summary>
    private void QueueLoad()
    {
        // 输入变化会取消现有准备；仅在已加载且没有待执行的加载时排队一次。
        InvalidatePreparation();
        // Several input changes in one dispatcher turn collapse into a single queued load, and
        // nothing is queued before Loaded, because OnLoaded queues it then.
        if (disposed || !IsLoaded
            || pendingLoad?.Status == DispatcherOperationStatus.Pending)
        {
            return;
        }
        // The lambda clears pendingLoad before awaiting, so input changes made during that reload
        // can queue a further one.
        pendingLoad = Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            new Action(async () =>
            {
                pendingLoad = null;
                try { await ReloadAsync(); }
                catch (Exception)
                {
                    // 失败已发布为 Failed 状态和 LastError；异常不能逃出 async void。
                }
            }));
    }

    /// <summary>取消旧准备后同步重新读取并布局当前源。</summary>
    public void Reload()
    {
        // Synchronous path: it resolves, reads and lays out the source on the UI thread in one
        // call.
        CheckOwner();
        if (!IsLoaded)
        {
            throw new InvalidOperationException("预览控件必须加入已加载的 WPF 视图后才能打开图纸。");
        }
        // Re-entry is allowed while an async load is in its cancellable phase, because
        // InvalidatePreparation below cancels that load; during a synchronous build it is refused.
        if (applying && preparing is null)
        {
            throw new InvalidOperationException("预览正在加载，不能重入加载操作。");
        }
        InvalidatePreparation();
        pendingLoad?.Abort();
        pendingLoad = null;
        // Captured after InvalidatePreparation has incremented the counter, so it identifies this
        // load.
        var generation = loadGeneration;
        applying = true;
        applyingGeneration = generation;
        try
        {
            base.SetValue(LastErrorKey, null);
            // Property-change handlers run outside code, which may start another load or dispose
            // the control; this check stops the current load in that case.
            if (disposed || generation != loadGeneration)
            {
                return;
            }
            var request = BeginLoad();
            if (request is not null)
            {
                var loaded = AlbeDorPreviewSession.Load(request);
                // If Load itself triggered a newer load or disposal, the built session is closed
                // instead of attached.
                if (disposed || generation != loadGeneration)
                {
                    QueueDispose(loaded);
                    return;
                }
                // Recorded before attaching, so that if AttachSession throws before it takes the
                // session, ReleaseDocument in the catch block still finds and closes it.
                loadingSession = loaded;
                AttachSession(loaded);
            }
        }
        catch (Exception failure)
        {
            // Only the current generation records the failure, releases partial state and
            // publishes Failed. A cleanup error is kept as a secondary error of the load failure,
            // not in place of it.
            if (!disposed && generation == loadGeneration)
            {
                FailureContext.Attach(failure, failureContext);
                failureContext = FailureContext.From(failure) ?? failureContext;
                HostFailureDiagnostics.PreserveSecondary(
                    failure, "PreviewCleanupError", ReleaseDocument);
                PublishFailure(failure, generation);
            }
            throw;
        }
        finally
        {
            // A newer load may have claimed applying in the meantime; only the owner clears it.
            if (applyingGeneration == generation)
            {
                applying = false;
            }
        }
    }

    /// <summary>异步加载当前源；不需要异步准备的源退回同步 <see cref="Reload"/>。</summary>
    public Task ReloadAsync()
    {
        CheckOwner();
        // The returned task is also registered in preparationTasks, so DisposeAsync and
        // CancelLoadAsync wait for it.
        return TrackOperation(preparationTasks, ReloadCoreAsync);
    }

    /// <summary>
    /// It returns a TaskCompletionSource task instead of the action's own task, so the task leaves
    /// the set before awaiters are resumed. RunContinuationsAsynchronously keeps those awaiters
    /// from running inline inside SetResult or SetException.
    /// </summary>
    private Task TrackOperation(HashSet<Task> operations, Func<Task> action)
    {
        // 每个操作在运行期间登记到集合中，完成时移除。
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        operations.Add(completion.Task);
        // The local function runs synchronously until its first await, so the start of the action
        // runs before TrackOperation returns; QueueDispose relies on this.
        _ = TrackAndCompleteAsync();
        return completion.Task;
        async Task TrackAndCompleteAsync()
        {
            Exception? failure = null;
            try { await action(); }
            catch (Exception error)
            {
                failure = error;
                // 关闭操作保留首个失败，供等待操作时重新抛出。
                if (operations == closeTasks) closeError ??= error;
            }
            finally { operations.Remove(completion.Task); }
            if (failure is null)
            {
                completion.SetResult(true);
            }
            else
            {
                completion.SetException(failure);
                // 标记异常已观察，避免无人等待时报告未观察的任务异常。
                _ = completion.Task.Exception;
            }
        }
    }

    /// <summary>
    /// Invokes each subscriber separately, so one throwing observer neither stops the rest nor
    /// reaches the load or close code.
    /// </summary>
    private static void PublishLifecycle(Action<PreviewLifecycleEvent>? observers,
        PreviewLifecycleEvent value)
    {
        if (observers is null)
        {
            return;
        }
        foreach (var observer in observers.GetInvocationList().Cast<Action<PreviewLifecycleEvent>>())
        {
            try { observer(value); }
            catch (Exception cause)
            {
                try
                {
                    Trace.TraceError(
                        "DwgPreview lifecycle observer failed: {0}", cause);
                }
                catch (Exception)
                {
                    // 诊断观察者允许失效；不能破坏预览生命周期。
                }
            }
        }
    }

    private async Task ReloadCoreAsync()
    {
        CheckOwner();
        // Sources that need no async preparation take the synchronous Reload path inside the
        // tracked task.
        if (!AlbeDorPreviewSession.NeedsAsyncPreparation(Source?.Path,
            Source?.PreferredEngine))
        {
            Reload();
            return;
        }
        if (!IsLoaded) throw new InvalidOperationException("预览控件必须加入已加载的 WPF 视图后才能打开图纸。");
        if (applying && preparing is null) throw new InvalidOperationException("预览正在加载，不能重入加载操作。");
        InvalidatePreparation();
        pendingLoad?.Abort();
        pendingLoad = null;
        var generation = loadGeneration;
        // The id also names the snapshot directory in BeginLoad; QueueDispose later recovers it
        // with Path.GetFileName to tag close events.
        var operationId = Guid.NewGuid().ToString("N");
        var sourcePath = Source?.Path;
        string? snapshotDirectory = null;
        // Captured once, so the close of this load still reports to the subscribers present at its
        // start, even after Dispose clears the event.
        var diagnostic = LifecycleDiagnostic;
        var watch = Stopwatch.StartNew();
        var timings = new Dictionary<string, double>();
        // Holds the last stage reached; every lifecycle event, including failure and cancel,
        // reports it.
        string stage = "runtime_initialize";
        var cancellation = new CancellationTokenSource();
        void Emit(string outcome, Exception? error = null)
        {
            timings["total"] = watch.Elapsed.TotalMilliseconds;
            PublishLifecycle(diagnostic, new PreviewLifecycleEvent(operationId,
                "load", outcome, sourcePath, snapshotDirectory,
                new Dictionary<string, double>(timings), error, stage));
        }
        // True when the control was disposed or unloaded, or a newer generation started; it then
        // emits "superseded" so each load ends with exactly one final event.
        bool Superseded()
        {
            if (!disposed && IsLoaded && generation == loadGeneration) return false;
            Emit("superseded");
            return true;
        }
        // Progress messages show only while this load is current, still Loading and in its own
        // cancellable phase, so late reports from a cancelled extractor cannot overwrite a newer
        // message.
        void PublishProgress(string message)
        {
            if (!disposed && generation == loadGeneration && Status == PreviewStatus.Loading &&
                ReferenceEquals(preparing, cancellation) && !cancellation.IsCancellationRequested)
            {
                SetValue(LoadMessageKey, message);
            }
        }
        // 外层 finally 释放取消源；内层 finally 释放本次创建的读取器与未附加的会话。
        try
        {
        // Marks the cancellable phase; a new load or CancelLoad can now cancel this token.
        preparing = cancellation;
        applying = true;
        applyingGeneration = generation;
        CoreConsoleRunner? reader = null;
        AlbeDorPreviewSession? ownerCandidate = null;
        try
        {
            Emit("started");
            // Each property write and each await can run outside code, so the load rechecks
            // Superseded after every such step.
            if (Superseded()) return;
            SetValue(LastErrorKey, null);
            if (Superseded()) return;
            var request = BeginLoad(operationId, timings);
            snapshotDirectory = request?.SnapshotDirectory;
            if (Superseded()) return;
            if (request is null)
            {
                Emit("empty");
                return;
            }
            cancellation.Token.ThrowIfCancellationRequested();
            stage = "input_prepare";
            // Progress<T> posts reports to the synchronization context that is current when it is
            // created, here the UI thread, so PublishProgress may touch dependency properties.
            var progress = new Progress<string>(PublishProgress);
            async Task<PreparedPreviewInput> PrepareLoadAsync(PreviewRequest input,
                IProgress<string> progressSink, CancellationToken token)
            {
                var result = await PreparedPreviewInput.CreateAsync(input, progressSink, token);
                token.ThrowIfCancellationRequested();
                // Only sources that need CoreConsole get this extraction step; its time is
                // recorded under core_console_extract.
                if (AlbeDorPreviewSession.NeedsCoreConsole(input.SourcePath, input.PreferredEngine))
                {
                    var extractWatch = Stopwatch.StartNew();
                    failureContext = failureContext with { SourceSha256 = result.Snapshot.Sha256,
                        Stage = "core_console_extract" };
                    var prepareSnapshot = PrepareSnapshotAsync;
                    if (prepareSnapshot is not null)
                    {
                        await prepareSnapshot(result.Snapshot, progressSink, token);
                    }
                    else
                    {
                        // Stored as defaultReader so InvalidatePreparation or CancelLoadAsync can
                        // dispose it and interrupt the extraction; the finally block disposes it
                        // in every other case.
                        defaultReader = reader = new CoreConsoleRunner(CoreConsole);
                        await reader.PrepareAsync(result.Snapshot, progressSink, token);
                    }
                    timings["core_console_extract"] = extractWatch.Elapsed.TotalMilliseconds;
                }
                return result;
            }
            var prepared = await PrepareLoadAsync(request, progress, cancellation.Token);
            foreach (var pair in prepared.Timings) timings[pair.Key] = pair.Value;
            stage = "input_prepared";
            Emit("prepared");
            if (Superseded()) return;
            cancellation.Token.ThrowIfCancellationRequested();
            SetValue(LoadMessageKey, "正在创建预览模型与视图…");
            // 先让出 UI 线程以显示提示，再在 UI 线程构建模型与视图。
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (Superseded()) return;
            cancellation.Token.ThrowIfCancellationRequested();
            // LoadPrepared runs synchronously and cannot be cancelled, so the load leaves the
            // cancellable phase; a re-entrant Reload throws until preparing is set again.
            preparing = null;
            stage = "model_viewport_build";
            failureContext = failureContext with { SourceSha256 = prepared.Snapshot.Sha256,
                Stage = "build_model" };
            // Held as ownerCandidate until attached; if the load is superseded, cancelled or fails
            // first, the finally block closes it.
            var loaded = loadingSession = ownerCandidate = AlbeDorPreviewSession.LoadPrepared(
                request with { BackgroundColor = ToDrawingColor(ViewportBackground) },
                prepared.Snapshot, prepared.Parsed, prepared.ElapsedMs, timings, true);
            foreach (var pair in loaded.Timings) timings[pair.Key] = pair.Value;
            // The input audit is asynchronous, so the load becomes cancellable again.
            preparing = cancellation;
            stage = "input_verify";
            SetValue(LoadMessageKey, "正在校验预览输入…");
            if (Superseded()) return;
            cancellation.Token.ThrowIfCancellationRequested();
            await loaded.CompleteInputAuditAsync(cancellation.Token);
            if (Superseded()) return;
            cancellation.Token.ThrowIfCancellationRequested();
            preparing = null;
            // Applied again because the background may have changed during the audit, and the
            // change callback only updates the attached session.
            loaded.BackgroundColor = ToDrawingColor(ViewportBackground);
            foreach (var pair in loaded.Timings) timings[pair.Key] = pair.Value;
            // AttachSession returns false if a property write inside it superseded this load; the
            // event then reports "superseded".
            var attached = AttachSession(loaded);
            stage = "ready";
            Emit(attached ? "ready" : "superseded");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Emit("canceled");
            if (!disposed && generation == loadGeneration)
            {
                SetValue(StatusKey, PreviewStatus.Idle);
                SetValue(LoadMessageKey, "已取消加载。");
            }
        }
        catch (Exception error)
        {
            // A superseded load's failure is reported to lifecycle observers and then swallowed;
            // only the current generation publishes it and rethrows.
            Emit(generation == loadGeneration ? "failed" : "superseded_failed",
                error);
            if (!disposed && generation == loadGeneration)
            {
                FailureContext.Attach(error, failureContext);
                failureContext = FailureContext.From(error) ?? failureContext;
                HostFailureDiagnostics.PreserveSecondary(
                    error, "PreviewCleanupError", ReleaseDocument);
                PublishFailure(error, generation);
                throw;
            }
        }
        finally
        {
            // 候选会话未成功附加时由此排队关闭。
            if (ownerCandidate is not null && ReferenceEquals(loadingSession, ownerCandidate))
            {
                loadingSession = null;
                QueueDispose(ownerCandidate);
            }
            // 释放本次创建的 CoreConsole 读取器。
            reader?.Dispose();
            // Cleared only if it still points to this load's reader; a newer load may have
            // replaced it.
            if (ReferenceEquals(defaultReader, reader)) defaultReader = null;
            if (ReferenceEquals(preparing, cancellation)) preparing = null;
            if (applyingGeneration == generation) applying = false;
        }
        }
        finally { cancellation.Dispose(); }
    }

    /// <summary>取消正在进行的异步准备。</summary>
    public void CancelLoad()
    {
        CheckOwner();
        // During the synchronous build phase preparing is null, so this call does nothing then.
        preparing?.Cancel();
    }

    /// <summary>取消加载、释放默认读取器，并等待全部可追踪的加载与关闭操作完成。</summary>
    public async Task CancelLoadAsync()
    {
        CheckOwner();
        CancelLoad();
        // Disposing the reader interrupts an extraction that is not observing the token.
        defaultReader?.Dispose();
        await DrainOperationsAsync();
    }

    /// <summary>
    /// Increments the generation even when nothing is running, so queued and in-flight work sees
    /// itself superseded. Clearing applying lets a new load start at once, and the old load's
    /// finally leaves it alone because applyingGeneration no longer matches.
    /// </summary>
    private void InvalidatePreparation()
    {
        loadGeneration++;
        if (preparing is not null)
        {
            preparing.Cancel();
            applying = false;
        }
        defaultReader?.Dispose();
    }

    /// <summary>
    /// Releases the current document, resets the mirrors, publishes Loading, initializes the
    /// runtime and builds the request. It returns null when Source is null or the load was
    /// superseded; after each property write it rechecks, because change handlers may reload or
    /// dispose the control.
    /// </summary>
    private PreviewRequest? BeginLoad(
        string? operationId = null, IDictionary<string, double>? timings = null)
    {
        var generation = loadGeneration;
        var requestSource = Source;
        ReleaseDocument();
        if (disposed || generation != loadGeneration)
        {
            return null;
        }
        lastSnapshotDirectory = null;
        SetValue(LoadMessageKey, "");
        if (disposed || generation != loadGeneration)
        {
            return null;
        }
        failureContext = new FailureContext(
            requestSource?.Path, null, null,
            RuntimeDirectory, requestSource?.PreferredEngine, null,
            requestSource is null ? "empty" : "runtime_resolve", null, null, null);
        // An empty source ends in Idle without resolving or initializing the runtime.
        if (requestSource is null)
        {
            SetValue(StatusKey, PreviewStatus.Idle);
            return null;
        }
        SetValue(StatusKey, PreviewStatus.Loading);
        if (disposed || generation != loadGeneration)
        {
            return null;
        }
        var resolvedRuntime = RuntimeLocation.Resolve(
            AppContext.BaseDirectory, RuntimeDirectory,
            Environment.GetEnvironmentVariable("DWG_PREVIEW_ALBEDOR_DIRECTORY"));
        failureContext = failureContext with {
            RuntimeDirectory = resolvedRuntime, Stage = "runtime_initialize" };
        var runtimeWatch = Stopwatch.StartNew();
        RuntimeBootstrap.Initialize(resolvedRuntime);
        if (timings is not null)
        {
            timings["runtime_initialize"] = runtimeWatch.Elapsed.TotalMilliseconds;
        }
        // Without WorkspaceDirectory, snapshots go under the temp folder in DwgPreview\Wpf, and
        // each request gets its own subfolder named by the operation id or by a fresh GUID in
        // 32-hex-digit form.
        var workspace = Path.GetFullPath(WorkspaceDirectory
            ?? Path.Combine(Path.GetTempPath(), "DwgPreview", "Wpf"));
        lastSnapshotDirectory = Path.Combine(
            workspace, operationId ?? Guid.NewGuid().ToString("N"));
        failureContext = failureContext with {
            SnapshotDirectory = lastSnapshotDirectory, Stage = "snapshot_create" };
        return new PreviewRequest(Path.GetFullPath(requestSource.Path), lastSnapshotDirectory, requestSource.Bounds, requestSource.ExpectedSourceSha256, requestSource.PreferredEngine)
        {
            SubstituteMissingFonts = requestSource.SubstituteMissingFonts,
            BackgroundColor = ToDrawingColor(ViewportBackground)
        };
    }

    /// <summary>
    /// Reads every value from the session before changing any state, so an exception here leaves
    /// the session in loadingSession for the caller's cleanup. The Set helper stops at the first
    /// write after which this load is no longer current or attached, and returns false.
    /// </summary>
    private bool AttachSession(AlbeDorPreviewSession loaded)
    {
        var generation = loadGeneration;
        var engine = loaded.AdapterEngine;
        var association = loaded.SupportsSourceAssociation;
        var layers = loaded.GetLayers();
        var warnings = loaded.PreviewWarnings.Length;

        session = loaded;
        loadingSession = null;
        failureContext = session.DiagnosticContext;
        session.SelectionChanged += OnSelection;
        session.Clicked += OnClick;
        session.Diagnostic += OnDiagnostic;
        session.ObjectSelectionChanged += OnObjectSelection;
        session.LayersChanged += OnLayers;
        // Handlers and the host child are connected before the mirror properties, so a superseded
        // attach still leaves a fully attached session that ReleaseDocument can detach.
        host.Child = loaded.Control;
        if (!Set(ActualEngineKey, engine) ||
            !Set(SupportsSourceAssociationKey, association) ||
            !Set(LayersKey, layers))
        {
            return false;
        }
        // For example, three preview warnings produce a message with the count 3; zero warnings
        // clear the message.
        return Set(LoadMessageKey, warnings == 0 ? "" : $"预览有 {warnings} 条提示，详情见诊断日志。") &&
            Set(StatusKey, PreviewStatus.Ready);

        bool Set(DependencyPropertyKey key, object? value)
        {
            if (disposed || generation != loadGeneration || !ReferenceEquals(session, loaded))
            {
                return false;
            }
            SetValue(key, value);
            return true;
        }
    }

    /// <summary>释放当前已加载内容，再清空数据源，使控件回到空状态。</summary>
    public void CloseDocument()
    {
        // Runs every step even after a failure; the first error is rethrown at the end and later
        // errors are attached to it as secondary errors.
        CheckOwner();
        var requestSource = Source;
        var requestGeneration = applyingGeneration;
        Exception? failure = null;
        Attempt(InvalidatePreparation, "DwgPreview.cancel_load", ref failure);
        pendingLoad?.Abort();
        pendingLoad = null;
        Attempt(ReleaseDocument, "PreviewCleanupError", ref failure);
        // Source is cleared only if no one changed Source and no load started during the release.
        if (!disposed && ReferenceEquals(Source, requestSource) && applyingGeneration == requestGeneration)
        {
            // Clearing Source triggers OnInputChanged, which queues a new load; the abort below
            // removes that queued load.
            Attempt(() => SetCurrentValue(SourceProperty, null), "DwgPreview.clear_Source", ref failure);
            if (!disposed && Source is null && session is null && loadingSession is null)
            {
                pendingLoad?.Abort();
                pendingLoad = null;
                if (failure is null)
                {
                    lastSnapshotDirectory = null;
                    failureContext = new FailureContext(
                        null, null, null, RuntimeDirectory, null, null, "empty", null, null, null);
                    // Captured before the LastError write, whose handlers might start a new load;
                    // Idle is then set only if none started.
                    var nextGeneration = loadGeneration;
                    Attempt(() => SetValue(LastErrorKey, null), "DwgPreview.clear_LastError", ref failure);
                    if (failure is null && !disposed && nextGeneration == loadGeneration)
                    {
                        Attempt(() => SetValue(StatusKey, PreviewStatus.Idle),
                            "DwgPreview.set_Empty", ref failure);
                    }
                    if (failure is not null)
                    {
                        PublishFailure(failure, nextGeneration);
                    }
                }
                else
                {
                    PublishFailure(failure, loadGeneration);
                }
            }
        }
        if (failure is not null)
        {
            // Rethrows with the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// An event handler cannot usefully throw, so a release failure is published as Failed and
    /// LastError instead.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        if (disposed) return;
        InvalidatePreparation();
        pendingLoad?.Abort();
        pendingLoad = null;
        var requestGeneration = applyingGeneration;
        try
        {
            ReleaseDocument();
            if (!disposed && applyingGeneration == requestGeneration)
            {
                SetValue(StatusKey, PreviewStatus.Idle);
            }
        }
        catch (Exception failure)
        {
            if (!disposed && applyingGeneration == requestGeneration)
            {
                PublishFailure(failure, loadGeneration);
            }
        }
    }

    /// <summary>
    /// Writes LastError, then LoadMessage, then Failed. Each write can run handlers that start a
    /// newer load, so the generation is checked again between them. A failing write is kept as a
    /// secondary error. The message is shown only for PreviewGraphicsUnavailableException.
    /// </summary>
    private void PublishFailure(Exception error, long generation)
    {
        if (disposed || generation != loadGeneration) return;
        HostFailureDiagnostics.PreserveSecondary(error, "DwgPreview.set_LastError",
            () => SetValue(LastErrorKey, error));
        if (disposed || generation != loadGeneration) return;
        var message = error is PreviewGraphicsUnavailableException ? error.Message : "";
        HostFailureDiagnostics.PreserveSecondary(error, "DwgPreview.set_LoadMessage",
            () => SetValue(LoadMessageKey, message));
        if (!disposed && generation == loadGeneration)
        {
            HostFailureDiagnostics.PreserveSecondary(
                error, "DwgPreview.set_Failed",
                () => SetValue(StatusKey, PreviewStatus.Failed));
        }
    }

    private static void Attempt(Action action, string secondaryKey, ref Exception? primary)
    {
        // 已有首个错误时，后续操作的失败作为次要错误附加到首个错误上。
        if (primary is not null)
        {
            HostFailureDiagnostics.PreserveSecondary(primary, secondaryKey, action);
            return;
        }
        try { action(); }
        catch (Exception failure) { primary = failure; }
    }

    /// <summary>
    /// Detaches the attached session, or else the unattached loading session, and queues it for
    /// closing. It then resets the mirror properties, unless a load, a dispose or a new session
    /// appeared in the meantime.
    /// </summary>
    private void ReleaseDocument()
    {
        var previousLoad = applyingGeneration;
        var wasDisposed = disposed;
        var attached = session is not null;
        var previous = session ?? loadingSession;
        session = null;
        loadingSession = null;
        Exception? primary = null;
        if (previous is not null)
        {
            if (attached)
            {
                // Copies the closing session's diagnostic context, so later diagnostics still
                // describe the document that was shown.
                Attempt(() => failureContext = previous.DiagnosticContext,
                    "DwgPreview.close_context", ref primary);
            }
            // Only an attached session has event handlers and the host child to remove.
            Attempt(() => QueueDispose(previous, detachHost: attached),
                "PreviewCleanupError", ref primary);
        }
        // 仅当期间没有开始新的加载或释放时，才重置这些只读镜像属性。
        Set(ActualEngineKey, null);
        Set(SupportsSourceAssociationKey, false);
        Set(SelectionKey, null);
        Set(SelectedObjectsKey, Array.Empty<PreviewObjectId>());
        Set(LayersKey, Array.Empty<PreviewLayerInfo>());
        Set(LoadMessageKey, "");
        if (primary is not null)
        {
            ExceptionDispatchInfo.Capture(primary).Throw();
        }

        void Set(DependencyPropertyKey key, object? value)
        {
            if (applyingGeneration != previousLoad || disposed != wasDisposed ||
                session is not null || loadingSession is not null)
            {
                return;
            }
            Attempt(() => SetValue(key, value), "DwgPreview.clear_" + key.DependencyProperty.Name, ref primary);
        }
    }

    /// <summary>
    /// The handler and host detach runs before the first await inside the tracked task, so
    /// detachError is already set when TrackOperation returns and is rethrown to the caller. The
    /// close itself continues as a tracked task either way.
    /// </summary>
    private void QueueDispose(AlbeDor.AlbeDorPreviewSession previous, bool detachHost = false)
    {
        var operationId = Path.GetFileName(previous.SnapshotDirectory);
        var diagnostic = LifecycleDiagnostic;
        var context = failureContext;
        Exception? detachError = null;
        TrackOperation(closeTasks, async () =>
        {
        var watch = Stopwatch.StartNew();
        if (detachHost)
        {
            previous.SelectionChanged -= OnSelection;
            previous.Clicked -= OnClick;
            previous.Diagnostic -= OnDiagnostic;
            previous.ObjectSelectionChanged -= OnObjectSelection;
            previous.LayersChanged -= OnLayers;
            try
            {
                if (ReferenceEquals(host.Child, previous.Control))
                {
                    host.Child = null;
                }
            }
            catch (Exception failure)
            {
                FailureContext.Attach(failure, context);
                detachError = failure;
            }
        }
        PublishLifecycle(diagnostic, new PreviewLifecycleEvent(operationId,
            "close", "started", previous.SourcePath, previous.SnapshotDirectory,
            previous.Timings, null, "viewport_dispose"));
        try
        {
            await previous.DisposeAsync();
            // 关闭完成后补入 close_total 计时。
            var completedTimings = previous.Timings.ToDictionary(pair => pair.Key,
                pair => pair.Value);
            completedTimings["close_total"] = watch.Elapsed.TotalMilliseconds;
            // The outcome "input_changed" is reported when the session's input audit found the
            // source changed.
            PublishLifecycle(diagnostic, new PreviewLifecycleEvent(operationId,
                "close", previous.InputAuditStatus == "changed" ? "input_changed"
                : "completed", previous.SourcePath,
                previous.SnapshotDirectory, completedTimings, null, "closed"));
        }
        catch (Exception failure)
        {
            PublishLifecycle(diagnostic, new PreviewLifecycleEvent(operationId,
                "close", "failed", previous.SourcePath, previous.SnapshotDirectory,
                previous.Timings, failure,
                FailureContext.From(failure)?.Stage ?? "close"));
            // Rethrowing faults the tracked task, and TrackOperation records it in closeError.
            throw;
        }
        });
        if (detachError is not null)
        {
            ExceptionDispatchInfo.Capture(detachError).Throw();
        }
    }

    /// <summary>
    /// Loops until both sets stay empty, because finishing operations can queue more, for example a
    /// failed load queuing its session close. Only the first failure is kept and rethrown, starting
    /// from closeError recorded earlier.
    /// </summary>
    private async Task DrainOperationsAsync()
    {
        var failure = closeError;
        closeError = null;
        while (preparationTasks.Count != 0 || closeTasks.Count != 0)
        {
            var pending = preparationTasks.Concat(closeTasks).ToArray();
            try
            {
                await Task.WhenAll(pending);
            }
            catch (Exception error)
            {
                failure ??= error;
            }
            finally
            {
                foreach (var task in pending)
                {
                    preparationTasks.Remove(task);
                    closeTasks.Remove(task);
                }
            }
        }
        failure ??= closeError;
        closeError = null;
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Updates the mirror property before raising the event, so handlers read the new Selection.
    /// </summary>
    private void OnSelection(ViewportSelection value)
    {
        SetValue(SelectionKey, value);
        SelectionChanged?.Invoke(value);
    }

    private void OnClick(ViewportClick value) => Clicked?.Invoke(value);
    private void OnDiagnostic(string name, string value) => Diagnostic?.Invoke(name, value);

    private void OnObjectSelection(PreviewObjectId[] ids)
    {
        // The property and the event receive separate copies, so an event handler cannot alter the
        // stored array.
        SetValue(SelectedObjectsKey, ids.ToArray());
        ObjectSelectionChanged?.Invoke(ids.ToArray());
    }

    private void OnLayers(PreviewLayerInfo[] layers)
    {
        SetValue(LayersKey, layers.ToArray());
        LayersChanged?.Invoke(layers.ToArray());
    }

    /// <summary>校验调用线程，并在控件释放后抛出。</summary>
    private void CheckOwner()
    {
        // The thread check runs first, so a call from another thread throws
        // InvalidOperationException even after disposal.
        Dispatcher.VerifyAccess();
        PreviewCompatibility.ThrowIfDisposed(disposed, this);
    }
    private AlbeDorPreviewSession Document
    {
        get
        {
            CheckOwner();
            return session ?? throw new InvalidOperationException("尚未打开图纸。");
        }
    }

    // 以下方法转发到当前会话，须在 UI 线程调用且已打开图纸。
    public bool FocusPreview() => Document.FocusViewport();
    public void FitOverview() => Document.FitOverview();
    public void FitInitial() => Document.FitInitial();
    public void SetMode(ViewportMode mode) => Document.SetMode(mode);
    public ViewportSelection SetSelection(WorldRectangle? bounds) => Document.SetSelection(bounds);
    public void CancelSelection() => Document.CancelSelection();
    public void ClearHighlights(bool invalidateRows = false) => Document.ClearHighlights(invalidateRows);
    public void BindRows(ViewportRow[] rows, WorldRectangle bounds, string[] members)
        => Document.BindRows(rows, bounds, members);
    public void FocusRow(string lineId, bool zoom = true) => Document.FocusRow(lineId, zoom);
    public PreviewObjectInfo GetObjectInfo(PreviewObjectId id) => Document.GetObjectInfo(id);
    public PreviewSearchHit[] SearchText(string query, bool includeHidden = false, string? layer = null)
        => Document.SearchText(query, includeHidden, layer);
    public PreviewLayerInfo[] GetLayers() => Document.GetLayers();
    public void SetObjectSelection(IEnumerable<PreviewObjectId> ids) => Document.SetObjectSelection(ids);
    public void FocusObjects(IEnumerable<PreviewObjectId> ids) => Document.FocusObjects(ids);
    public void SetLayerVisibility(string name, bool visible)
        => Document.SetLayerVisibility(name, visible);
    public void SetLayerVisibility(IEnumerable<string> names, bool visible)
        => Document.SetLayerVisibility(names, visible);
    public void IsolateLayers(IEnumerable<string> names) => Document.IsolateLayers(names);
    public void ResetLayerVisibility() => Document.ResetLayerVisibility();
    public void VerifySource() => Document.VerifySource();
    public void CaptureViewportFrame(string path) => Document.CaptureViewportFrame(path);
    public string ExportImage(string directory, WorldRectangle bounds, int width = 2600, int padding = 32)
        => Document.ExportImage(directory, bounds, width, padding);
    /// <summary>把世界坐标换算为相对本控件的 WPF 设备无关坐标。</summary>
    public Point WorldToDip(double x, double y)
    {
        // Scales session pixels to host size, then maps into this control. Example: WidthPixels
        // 800 and host ActualWidth 400 map pixel x 200 to 100 DIP inside the host.
        var document = Document;
        var pixel = document.WorldToPixel(x, y);
        RequireLayout();
        return host.TranslatePoint(new Point(
            pixel[0] * host.ActualWidth / document.WidthPixels,
            pixel[1] * host.ActualHeight / document.HeightPixels), this);
    }

    /// <summary>返回本控件 WPF 坐标处命中的行标识。</summary>
    public string[] HitRowsAtDip(Point point)
    {
        var document = Document;
        // RequireLayout guarantees non-zero divisors before scaling.
        RequireLayout();
        if (!PreviewCompatibility.IsFinite(point.X) ||
            !PreviewCompatibility.IsFinite(point.Y))
        {
            throw new ArgumentException("拾取坐标必须有限。", nameof(point));
        }
        // The inverse of WorldToDip: with ActualWidth 400 and WidthPixels 800, host x 100 becomes
        // pixel x 200.
        var local = TranslatePoint(point, host);
        return document.HitRowsAtPixel(
            local.X * document.WidthPixels / host.ActualWidth,
            local.Y * document.HeightPixels / host.ActualHeight);
    }

    public PreviewObjectId[] HitObjectsAtDip(Point point)
    {
        var document = Document;
        RequireLayout();
        if (!PreviewCompatibility.IsFinite(point.X) ||
            !PreviewCompatibility.IsFinite(point.Y))
        {
            throw new ArgumentException("拾取坐标必须有限。", nameof(point));
        }
        // Same DIP-to-pixel conversion as HitRowsAtDip.
        var local = TranslatePoint(point, host);
        return document.HitObjectsAtPixel(
            local.X * document.WidthPixels / host.ActualWidth,
            local.Y * document.HeightPixels / host.ActualHeight);
    }
    /// <summary>
    /// Prevents division by zero and meaningless scaling before the first layout or before the
    /// session has a size.
    /// </summary>
    private void RequireLayout()
    {
        if (host.ActualWidth <= 0 || host.ActualHeight <= 0 ||
            Document.WidthPixels <= 0 || Document.HeightPixels <= 0)
        {
            throw new InvalidOperationException("预览控件尚未完成布局。");
        }
    }

    /// <summary>
    /// Sets disposed first, so handlers and callbacks running during cleanup see the control as
    /// disposed. Every cleanup step runs even after one fails. Events are cleared and Disposed is
    /// set in all cases, as a secondary step when a failure occurred, and then the first failure is
    /// rethrown.
    /// </summary>
    public void Dispose()
    {
        void MarkDisposed()
        {
            SelectionChanged = null;
            Clicked = null;
            Diagnostic = null;
            LifecycleDiagnostic = null;
            ObjectSelectionChanged = null;
            LayersChanged = null;
            SetValue(StatusKey, PreviewStatus.Disposed);
        }
        Dispatcher.VerifyAccess();
        // A second call does nothing.
        if (disposed) return;
        disposed = true;
        Exception? failure = null;
        Attempt(InvalidatePreparation, "DwgPreview.cancel_load", ref failure);
        pendingLoad?.Abort();
        pendingLoad = null;
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        Attempt(ReleaseDocument, "PreviewCleanupError", ref failure);
        Attempt(host.Dispose, "HostControlCleanupError", ref failure);
        if (failure is null)
        {
            MarkDisposed();
            return;
        }
        FailureContext.Attach(failure, failureContext with { Stage = "wpf_dispose" });
        HostFailureDiagnostics.PreserveSecondary(failure, "DwgPreview.status_cleanup", MarkDisposed);
        ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// 先同步释放控件，再等待全部挂起的加载与关闭操作完成；首个错误会被重新抛出。
    /// </summary>
    public async Task DisposeAsync()
    {
        // A Dispose failure takes precedence. A later drain failure is attached to it as a
        // secondary error through a callback that rethrows it.
        Dispatcher.VerifyAccess();
        Exception? failure = null;
        try { Dispose(); }
        catch (Exception error) { failure = error; }
        // Runs even if Dispose threw, so tracked loads and closes are still awaited.
        try { await DrainOperationsAsync(); }
        catch (Exception cleanupFailure)
        {
            if (failure is null)
            {
                failure = cleanupFailure;
            }
            else
            {
                HostFailureDiagnostics.PreserveSecondary(
                    failure, "PreviewAsyncCleanupError",
                    ExceptionDispatchInfo.Capture(cleanupFailure).Throw);
            }
        }
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
