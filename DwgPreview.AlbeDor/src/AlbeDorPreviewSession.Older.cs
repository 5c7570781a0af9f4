/*
 * Loads a drawing into an interactive preview and wraps it in a session bound to the thread that
 * created it. Load validates the snapshot, and LoadAsync may first run the CoreConsole step. Both
 * then go through LoadPrepared, which reads the copied drawing with the working directory switched
 * to the snapshot folder, builds and initializes the viewport, and saves a probe report. The
 * session forwards viewport events and passes calls through to the viewport only after CheckOwner
 * confirms the session is not disposed and the caller is on the owner thread. Most operations that
 * touch rows, frames or exports first re-verify the source snapshot. Dispose audits the source and
 * the copy against the creation hash and writes the final report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DwgPreview.AlbeDor;

public sealed class AlbeDorPreviewSession : IDisposable
{
    /// <summary>
    /// Owned by the session from construction, and disposed in Dispose.
    /// </summary>
    private readonly PreviewViewport viewport;
    /// <summary>
    /// Mutable probe report shared with the viewport and re-saved to the snapshot directory after
    /// background changes, frame captures, exports and disposal.
    /// </summary>
    private readonly ProbeReport report;
    private readonly DrawingSnapshot snapshot;
    /// <summary>
    /// Engine name as the caller asked for it, which may be null; it is kept only for failure
    /// contexts.
    /// </summary>
    private readonly string? requestedEngine;
    /// <summary>
    /// Set at the start of Dispose, so CheckOwner rejects any later use through
    /// PreviewCompatibility.ThrowIfDisposed.
    /// </summary>
    private bool disposed;

    public Control Control => viewport;
    public string SourcePath => snapshot.SourcePath;
    public string SourceSha256 => snapshot.Sha256;
    public string SnapshotDirectory => snapshot.Directory;
    /// <summary>
    /// Comes from the window stored in the report at load time, which is the request bounds or the
    /// computed drawing bounds. It does not change when the view is panned or zoomed.
    /// </summary>
    public WorldRectangle InitialBounds => WorldRectangle.FromArray(report.Options.Window);
    public WorldRectangle CurrentBounds { get { CheckOwner(); return viewport.CurrentBounds; } }
    public Color BackgroundColor
    {
        get
        {
            CheckOwner();
            return viewport.BackgroundColor;
        }
        set
        {
            CheckOwner();
            // The comparison uses 24-bit RGB only, so alpha is ignored. For example, if the
            // previous colour has ARGB 0xFF102030, masking gives 0x102030; if BackgroundRgb(value)
            // also yields 0x102030, the setter returns without repainting or saving.
            var rgb = PreviewColorRules.BackgroundRgb(value);
            var previous = viewport.BackgroundColor;
            if (rgb == (previous.ToArgb() & 0xffffff)) return;

            viewport.SetBackgroundColor(value);
            // If the report cannot be saved, PreserveSecondary is given a callback that puts the
            // previous colour back, and the save error is rethrown.
            try { ProbeIo.SaveReport(snapshot.Directory, report); }
            catch (Exception diagnostic) { ProbeIo.PreserveSecondary(diagnostic, report, "background_diagnostics_restore", () => viewport.SetBackgroundColor(previous)); throw; }
        }
    }
    public int WidthPixels => viewport.ViewWidth;
    public int HeightPixels => viewport.ViewHeight;
    public int Dpi => viewport.Dpi;
    public string AdapterEngine => report.AdapterEngine;
    public string[] PreviewWarnings => report.PreviewWarnings.ToArray();
    public string[] AssociationWarnings => report.GeometryIssues.ToArray();
    public event Action<ViewportSelection>? SelectionChanged;
    public event Action<ViewportClick>? Clicked;
    public event Action<string, string>? Diagnostic;

    public event Action<PreviewObjectId[]>? ObjectSelectionChanged;
    public event Action<PreviewLayerInfo[]>? LayersChanged;
    /// <summary>
    /// The field initializer runs during construction, which happens inside LoadPrepared, so the
    /// owner is the thread that loaded the drawing.
    /// </summary>
    private readonly int ownerThread = Environment.CurrentManagedThreadId;

    private AlbeDorPreviewSession(PreviewViewport viewport, ProbeReport report, DrawingSnapshot snapshot, string? requestedEngine)
    {
        this.viewport = viewport;
        this.report = report;
        this.snapshot = snapshot;
        this.requestedEngine = requestedEngine;
        // The forwarders are named methods rather than lambdas so that Dispose can remove exactly
        // these handlers with -=.
        viewport.SelectionChanged += ForwardSelection;
        viewport.Clicked += ForwardClick;
        viewport.Diagnostic += ForwardDiagnostic;
        viewport.ObjectSelectionChanged += ForwardObjectSelection;
        viewport.LayersChanged += ForwardLayers;
    }

    private void ForwardSelection(ViewportSelection value) => SelectionChanged?.Invoke(value);
    private void ForwardClick(ViewportClick value) => Clicked?.Invoke(value);
    private void ForwardDiagnostic(string name, string value) => Diagnostic?.Invoke(name, value);
    private void ForwardObjectSelection(PreviewObjectId[] ids) => ObjectSelectionChanged?.Invoke(ids);
    private void ForwardLayers(PreviewLayerInfo[] layers) => LayersChanged?.Invoke(layers);

    /// <summary>Read-only snapshot of the current selection (ids only).</summary>
    public PreviewObjectId[] SelectedObjects
    {
        get { CheckOwner(); return viewport.SelectedObjects; }
    }

    /// <summary>Facts for one previewed object.</summary>
    public PreviewObjectInfo GetObjectInfo(PreviewObjectId id)
    {
        CheckOwner();
        return viewport.GetObjectInfo(id);
    }

    public PreviewSearchHit[] SearchText(string query, bool includeHidden = false, string? layer = null)
    {
        CheckOwner();
        return viewport.SearchText(query, includeHidden, layer);
    }

    public PreviewLayerInfo[] GetLayers()
    {
        CheckOwner();
        return viewport.GetLayers();
    }

    /// <summary>Replace the selection with known preview objects.</summary>
    public void SetObjectSelection(IEnumerable<PreviewObjectId> ids)
    {
        CheckOwner();
        viewport.SetObjectSelection(ids);
    }

    /// <summary>Fit the view to the given objects.</summary>
    public void FocusObjects(IEnumerable<PreviewObjectId> ids)
    {
        CheckOwner();
        viewport.FocusObjects(ids);
    }

    /// <summary>Preview objects under a control pixel.</summary>
    public PreviewObjectId[] HitObjectsAtPixel(double x, double y)
    {
        CheckOwner();
        return viewport.HitObjects(x, y);
    }

    /// <summary>Show or hide one layer.</summary>
    public void SetLayerVisibility(string name, bool visible) =>
        SetLayerVisibility(new[] { name }, visible);

    public void SetLayerVisibility(IEnumerable<string> names, bool visible)
    {
        CheckOwner();
        viewport.SetLayerVisibility(names, visible);
    }

    public void IsolateLayers(IEnumerable<string> names)
    {
        CheckOwner();
        viewport.IsolateLayers(names);
    }

    public void ResetLayerVisibility()
    {
        CheckOwner();
        viewport.ResetLayerVisibility();
    }


    /// <summary>
    /// Kept out of line so that AlbeDor types are only resolved when this method runs, after the
    /// runtime has been set up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RuntimeDocumentCount()
    {
        RuntimeBootstrap.RequireSta();
        return AlbeDor.Runtime.DocumentManager.DocumentRts.Count();
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AlbeDorPreviewSession Load(PreviewRequest request)
    {
        RuntimeBootstrap.RequireSta();
        // Reading RuntimeDirectory throws if RuntimeBootstrap.Initialize has not run, so the load
        // fails before any snapshot is created.
        _ = RuntimeBootstrap.RuntimeDirectory;
        var background = PreviewColorRules.BackgroundRgb(request.BackgroundColor);
        if (request.Bounds is { } requestBounds) WorldRectangle.FromArray(requestBounds.ToArray());
        DrawingSnapshot snapshot;
        try
        {
            snapshot = DrawingSnapshot.Create(
                request.SourcePath, request.SnapshotDirectory, request.ExpectedSourceSha256);
        }
        catch (Exception exception)
        {
            // Failures while creating the snapshot carry the "snapshot_create" stage and no hash,
            // because no snapshot exists yet.
            FailureContext.Attach(exception, new FailureContext(
                request.SourcePath, null, request.SnapshotDirectory, RuntimeBootstrap.RuntimeDirectory,
                request.PreferredEngine, null, "snapshot_create", null, null, null));
            throw;
        }
        return LoadPrepared(request, snapshot);
    }


    public static async Task<AlbeDorPreviewSession> LoadAsync(PreviewRequest request,
        CoreConsoleOptions? coreConsole = null, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        RuntimeBootstrap.RequireSta();
        cancellationToken.ThrowIfCancellationRequested();
        // Requests that do not need CoreConsole go straight to the synchronous Load and never
        // await.
        if (!NeedsCoreConsole(request.SourcePath, request.PreferredEngine)) return Load(request);
        _ = RuntimeBootstrap.RuntimeDirectory;
        // A synchronization context is required so that the await below can resume on the UI
        // thread. The thread check after the await still enforces this.
        if (SynchronizationContext.Current == null)
            throw new InvalidOperationException("异步加载必须从 WPF 或 WinForms STA UI 上下文调用。");
        var owner = Environment.CurrentManagedThreadId;
        DrawingSnapshot? snapshot = null;
        try
        {
            snapshot = DrawingSnapshot.Create(
                request.SourcePath, request.SnapshotDirectory, request.ExpectedSourceSha256);
            // `using var` keeps the runner alive until the try block ends, which is after
            // LoadPrepared returns. When the caller gives no options,
            // CoreConsoleOptions.Resolve(null, null, 120) supplies them.
            using var runner = new CoreConsoleRunner(
                coreConsole ?? CoreConsoleOptions.Resolve(null, null, 120));
            await runner.PrepareAsync(snapshot, progress ?? new Progress<string>(), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Even with a context, the continuation can land on another thread; the AlbeDor and
            // OpenGL calls in LoadPrepared must stay on the original owner thread.
            if (Environment.CurrentManagedThreadId != owner)
                throw new InvalidOperationException("预览 UI 上下文已改变。");
            return LoadPrepared(request, snapshot);
        }
        catch (Exception exception)
        {
            // The catch covers the CoreConsole step and LoadPrepared alike, and labels the failure
            // with engine "CoreConsole" and stage "core_console_extract". It also records the
            // snapshot hash when one exists.
            FailureContext.Attach(exception, new FailureContext(
                request.SourcePath, snapshot?.Sha256, request.SnapshotDirectory,
                RuntimeBootstrap.RuntimeDirectory, "CoreConsole", null,
                "core_console_extract", null, null, null));
            throw;
        }
    }

    internal static bool NeedsCoreConsole(string path, string? preferredEngine)
    {
        // A null path becomes an empty string, whose extension is empty, so the method returns
        // false.
        var extension = System.IO.Path.GetExtension(path ?? "").ToLowerInvariant();
        if (extension is not ".dwg" and not ".dxf") return false;
        // When no engine is preferred, the default engine for the extension decides. For example,
        // "Plan.DXF" with a null engine lowercases to ".dxf" and compares DefaultDxfEngine with
        // "CoreConsole", ignoring case. Any extension other than .dwg or .dxf never needs
        // CoreConsole.
        return string.Equals(
            string.IsNullOrEmpty(preferredEngine) ? (extension == ".dxf" ? PreviewCapabilities.DefaultDxfEngine : PreviewCapabilities.DefaultDwgEngine)
                : preferredEngine,
            "CoreConsole", StringComparison.OrdinalIgnoreCase);
    }

    internal static AlbeDorPreviewSession LoadPrepared(PreviewRequest request, DrawingSnapshot snapshot)
    {
        RuntimeBootstrap.RequireSta();

        // A snapshot built earlier (for example by LoadAsync) must point at the same full source
        // path and snapshot directory as the request, compared without regard to case.
        if (!Path.GetFullPath(request.SourcePath)
            .Equals(snapshot.SourcePath, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFullPath(request.SnapshotDirectory)
            .Equals(snapshot.Directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("预先创建的图纸快照与本次预览请求不一致。");

        snapshot.Verify();
        var background = PreviewColorRules.BackgroundRgb(request.BackgroundColor);

        // Before and after the load, both hashes hold the snapshot hash; snapshot.Verify is what
        // checks the files against it.
        var report = new ProbeReport
        {
            SourcePath = snapshot.SourcePath,
            SourceSha256 = snapshot.Sha256,
            CopySha256 = snapshot.Sha256,
            RuntimeDirectory = RuntimeBootstrap.RuntimeDirectory
        };
        report.Options.SubstituteMissingFonts = request.SubstituteMissingFonts;
        report.Options = report.Options.WithBackground(background);
        var sw = Stopwatch.StartNew();
        // The previous directory is saved because the working directory is process-wide and is
        // switched to the snapshot folder while the drawing is read and the viewport is built.
        // Relative paths resolve against that folder during this time.
        var previousDirectory = Directory.GetCurrentDirectory();
        // Tracks whether the switch back has already happened, so the catch block restores the
        // directory only when the success path did not reach that point.
        var workingDirectoryRestored = false;
        PreviewViewport? viewport = null;
        try
        {
            Directory.SetCurrentDirectory(snapshot.Directory);
            Adapters.CadEngineType? preferredEngine = default;
            // An empty or null engine leaves preferredEngine null, which lets DrawingLoader
            // choose. A name that does not parse as a CadEngineType (case-insensitive) is rejected
            // before any reading.
            if (!string.IsNullOrEmpty(request.PreferredEngine))
            {
                if (Enum.TryParse<Adapters.CadEngineType>(
                    request.PreferredEngine, true, out var engine))
                {
                    preferredEngine = engine;
                }
                else
                {
                    throw new NotSupportedException(
                        $"未知的 CAD 引擎: '{request.PreferredEngine}'");
                }
            }
            var (document, drawing) = DrawingLoader.Read(
                snapshot.CopyPath, report, preferredEngine);
            // Explicit request bounds take priority over bounds computed from the drawing. The
            // chosen window becomes InitialBounds.
            report.Options.Window = request.Bounds is { } requestBounds
                ? requestBounds.ToArray()
                : DrawingBounds.Of(drawing, report);
            // Checks the render projection for the window at a fixed 2600×1900 size before the
            // viewport exists. Any exception here goes to the catch block, where there is no
            // viewport to dispose.
            new ViewportTransform(WorldRectangle.FromArray(report.Options.Window), 2600d, 1900d).RequireRenderProjection();
            viewport = new PreviewViewport(document, drawing, report) { Dock = DockStyle.Fill };
            viewport.Initialize();
            DrawingLoader.SaveDiagnostics(snapshot.Directory, drawing, report);
            TextFontDiagnostics.Save(snapshot.Directory, document, drawing, report);
            viewport.EnableInteraction(snapshot.Directory);
            // The snapshot is verified again after loading so that a change to the source or copy
            // during the read fails the load.
            snapshot.Verify();
            report.SourceAfterSha256 = snapshot.Sha256;
            report.CopyAfterSha256 = snapshot.Sha256;
            // Status order: no elements gives "empty_drawing". Elements with zero draw objects
            // gives "draw_failed". Otherwise the status is "scene_ready", which
            // CaptureViewportFrame later promotes.
            report.Status = drawing.Elements.Count == 0 ? "empty_drawing"
                : report.DrawObjectCount == 0 ? "draw_failed" : "scene_ready";
            report.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            // The working directory is restored before the report is saved, so a failure in
            // SaveReport does not leave the process in the snapshot folder.
            Directory.SetCurrentDirectory(previousDirectory);
            workingDirectoryRestored = true;
            ProbeIo.SaveReport(snapshot.Directory, report);
            return new AlbeDorPreviewSession(viewport, report, snapshot, request.PreferredEngine);
        }
        catch (Exception exception)
        {
            // The context is captured from the report as it stands at failure time, so its stage,
            // engine and GL fields show how far loading got.
            FailureContext.Attach(exception, CaptureFailureContext(
                snapshot, report, request.PreferredEngine));
            report.Status = "failed";
            report.FailureType = exception.GetType().FullName!;
            report.FailureMessage = exception.Message;
            report.FailureStack = exception.ToString();
            // Each cleanup step runs under PreserveSecondary with its own label. The bare `throw`
            // then rethrows the original exception with its stack.
            if (!workingDirectoryRestored)
            {
                ProbeIo.PreserveSecondary(exception, report,
                    "working_directory_restore",
                    () => Directory.SetCurrentDirectory(previousDirectory));
            }
            ProbeIo.PreserveSecondary(exception, report, "cleanup",
                () => viewport?.Dispose());
            ProbeIo.PreserveSecondary(exception, report, "diagnostics_write",
                () => ProbeIo.SaveReport(snapshot.Directory, report));
            throw;
        }
    }

    internal FailureContext DiagnosticContext
    {
        get
        {
            CheckOwner();
            return CaptureFailureContext(snapshot, report, requestedEngine);
        }
    }

    /// <summary>
    /// Combines snapshot identity with the report's current engine, stage, format and GL details.
    /// It is used for load failures, DiagnosticContext and Dispose.
    /// </summary>
    private static FailureContext CaptureFailureContext(
        DrawingSnapshot snapshot, ProbeReport report, string? requested) => new(
        snapshot.SourcePath, snapshot.Sha256, snapshot.Directory,
        report.RuntimeDirectory, requested, report.AdapterEngine, report.Stage,
        report.SourceFormat, report.GlVersion, report.GlRenderer);

    private void CheckOwner()
    {
        // The disposed check comes first, so a disposed session reports disposal rather than a
        // thread mismatch.
        PreviewCompatibility.ThrowIfDisposed(disposed, this);
        if (Environment.CurrentManagedThreadId != ownerThread)
            throw new InvalidOperationException("预览必须由创建它的 STA UI 线程调用。");
    }

    public void VerifySource()
    {
        CheckOwner();
        snapshot.Verify();
    }

    public string SourceFormat => report.SourceFormat;

    public bool SupportsSourceAssociation => report.SupportsSourceAssociation;

    public void FitOverview() { CheckOwner(); viewport.FitOverview(); }
    public void FitInitial() { CheckOwner(); viewport.FitInitial(); }
    public bool FocusViewport() { CheckOwner(); viewport.SetGlControlFocus(); return viewport.ContainsFocus; }
    /// <summary>
    /// A throw expression rejects only Entity mode, and only when the parse result lacks verified
    /// source association. All other modes pass through unchanged.
    /// </summary>
    public void SetMode(ViewportMode mode) { CheckOwner(); viewport.SetMode(
        mode == ViewportMode.Entity && !SupportsSourceAssociation
            ? throw new InvalidOperationException("当前解析结果支持范围选择，尚不具备经过验证的 DWG 源实体关联能力。") : mode); }
    public ViewportSelection SetSelection(WorldRectangle? bounds) { CheckOwner(); return viewport.SetSelection(bounds); }
    public void CancelSelection() { CheckOwner(); viewport.CancelSelection(); }
    public void ClearHighlights(bool invalidateRows = false) { CheckOwner(); viewport.ClearOverlay(invalidateRows); }
    /// <summary>
    /// Rows are bound only after the snapshot verifies and source association is confirmed.
    /// </summary>
    public void BindRows(ViewportRow[] rows, WorldRectangle bounds, string[] members)
    {
        CheckOwner();
        VerifySource();
        if (!SupportsSourceAssociation)
            throw new InvalidOperationException(
                "当前解析结果尚不具备经过验证的 DWG 源实体关联能力，不能绑定识别行。");

        viewport.BindRows(rows, bounds, members);
    }
    public void FocusRow(string lineId, bool zoom = true) { CheckOwner(); VerifySource(); viewport.FocusRow(lineId, zoom); }
    public string[] HitRowsAtPixel(double x, double y) { CheckOwner(); VerifySource(); return viewport.HitRows(x, y); }
    public double[] WorldToPixel(double x, double y) { CheckOwner(); return viewport.WorldToPixel(x, y); }

    public void CaptureViewportFrame(string path)
    {
        CheckOwner();
        VerifySource();
        viewport.CaptureViewportFrame(Path.GetFullPath(path));
        // Only "scene_ready" is promoted. Statuses such as "empty_drawing", "draw_failed" or
        // "input_changed" are kept as they are.
        if (report.Status == "scene_ready") report.Status = "frame_captured";
        ProbeIo.SaveReport(snapshot.Directory, report);
    }

    public string ExportImage(string directory, WorldRectangle bounds, int width = 2600, int padding = 32)
    {
        CheckOwner();
        VerifySource();
        // The transform is built and discarded before the directory is created, so if its
        // constructor rejects the bounds, width or padding, nothing has been created on disk.
        _ = new ImageTransform(bounds.ToArray(), width, padding);
        directory = Path.GetFullPath(directory);
        // The target must be a brand-new path; an existing directory or a file of that name is
        // refused, so the export never mixes with older output.
        if (Directory.Exists(directory) || File.Exists(directory))
            throw new IOException("图像导出目录必须是新目录。");
        Directory.CreateDirectory(directory);
        viewport.RenderPng(directory, "Drawing.png", bounds.ToArray(), width, padding);
        snapshot.Verify();
        ProbeIo.SaveReport(snapshot.Directory, report);
        return Path.Combine(directory, "Drawing.png");
    }

    public void Dispose()
    {
        // A repeated Dispose returns before CheckOwner, so it is a no-op on any thread. Because
        // disposed is set before cleanup, a Dispose that fails is not run again.
        if (disposed) return;
        CheckOwner();
        disposed = true;
        viewport.SelectionChanged -= ForwardSelection;
        viewport.Clicked -= ForwardClick;
        viewport.Diagnostic -= ForwardDiagnostic;
        viewport.ObjectSelectionChanged -= ForwardObjectSelection;
        viewport.LayersChanged -= ForwardLayers;
        // Clearing the events drops every subscriber that the caller attached to the session.
        ObjectSelectionChanged = null;
        LayersChanged = null;
        SelectionChanged = null;
        Clicked = null;
        Diagnostic = null;
        Exception? primary = null;
        // A viewport disposal failure is kept as the primary exception so that the audit and
        // report still run.
        try { viewport.Dispose(); }
        catch (Exception exception) { primary = exception; }

        report.LifecycleStage = primary == null ? "viewport_unloaded" : "viewport_unload_failed";
        // The local stage names the failure for the failure context. It stays null when disposal
        // succeeded, unless the audit fails later.
        var lifecycleStage = primary == null ? null : "viewport_unload_failed";
        void AuditInputs()
        {
            // A missing file hashes to "", which never equals the creation hash, so a deleted
            // source or copy marks the session "input_changed".
            report.SourceAfterSha256 = File.Exists(SourcePath) ? ProbeIo.Hash(SourcePath) : "";
            report.CopyAfterSha256 = File.Exists(snapshot.CopyPath) ? ProbeIo.Hash(snapshot.CopyPath) : "";
            if (report.SourceAfterSha256 != SourceSha256 || report.CopyAfterSha256 != SourceSha256)
                report.Status = "input_changed";
        }

        // After a viewport failure, audit errors are only secondary. Without one, an audit failure
        // becomes the primary exception with stage "dispose_input_audit".
        if (primary != null) ProbeIo.PreserveSecondary(primary, report, "input_audit", AuditInputs);
        else
        {
            try { AuditInputs(); }
            catch (Exception exception) { primary = exception; lifecycleStage = "dispose_input_audit"; }
        }
        if (primary == null)
        {
            try { ProbeIo.SaveReport(snapshot.Directory, report); }
            catch (Exception exception)
            {
                // When cleanup succeeded but the report cannot be written, the save exception is
                // rethrown with stage "dispose_diagnostics".
                FailureContext.Attach(exception, CaptureFailureContext(snapshot, report, requestedEngine) with { Stage = "dispose_diagnostics" });
                throw;
            }
        }
        else
        {
            FailureContext.Attach(primary, CaptureFailureContext(snapshot, report, requestedEngine) with
            {
                Stage = lifecycleStage
            });
            report.Status = "failed";
            report.FailureType = primary.GetType().FullName!;
            report.FailureMessage = primary.Message;
            report.FailureStack = primary.ToString();
            ProbeIo.PreserveSecondary(primary, report, "diagnostics_write", () => ProbeIo.SaveReport(snapshot.Directory, report));
            // ExceptionDispatchInfo rethrows the primary exception with its original stack trace
            // instead of starting a new one here.
            ExceptionDispatchInfo.Capture(primary).Throw();
        }
    }
}
