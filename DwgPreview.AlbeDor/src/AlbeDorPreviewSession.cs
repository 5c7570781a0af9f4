/*
 * Wraps one loaded CAD drawing preview in a session object bound to the thread that created it.
 * Load and LoadAsync produce a DrawingSnapshot and pass it to LoadPrepared, which reads the
 * snapshot copy into a document, builds a PreviewViewport, records stage timings and a status in a
 * ProbeReport, and saves that report into the snapshot directory. The async path prepares DWG/DXF
 * input in the background, builds the session on the UI thread, then hashes the input on the
 * thread pool. Public members check the calling thread and the disposed flag before delegating to
 * the viewport. Disposal unloads the viewport on the owning thread, then audits the input hashes
 * and writes the final report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using OpenTK.WinForms;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DwgPreview.AlbeDor.Adapters;

namespace DwgPreview.AlbeDor
{
    public sealed class AlbeDorPreviewSession : IDisposable
    {
        // The session is the unique owner of one source snapshot, its runtime
        // document and its viewport.
        private readonly PreviewViewport viewport;
        /// <summary>
        /// Mutable diagnostics record shared by every phase: loading, the deferred audit, frame
        /// capture, image export, the background setter and disposal all write into it and save it
        /// to the snapshot directory.
        /// </summary>
        private readonly ProbeReport report;
        private readonly DrawingSnapshot snapshot;
        private readonly string requestedEngine;
        /// <summary>
        /// Captured by the field initializer, so it is the thread that ran the constructor, which
        /// LoadPrepared reaches only after RequireSta; CheckOwner compares every later call against
        /// it.
        /// </summary>
        private readonly int ownerThread = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Set by ReleaseViewport before anything is released, so a second Dispose or DisposeAsync
        /// returns early and any other checked member fails in CheckOwner.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Holds the thread-pool finish started by DisposeAsync so repeated DisposeAsync calls
        /// return the same task; it stays null when the session was disposed synchronously.
        /// </summary>
        private Task disposalTask;

        private AlbeDorPreviewSession(PreviewViewport viewport, ProbeReport report,
            DrawingSnapshot snapshot, string requestedEngine)
        {
            this.viewport = viewport;
            this.report = report;
            this.snapshot = snapshot;
            this.requestedEngine = requestedEngine;
            // The session re-raises the viewport's events under its own events so hosts subscribe
            // only to the session; ReleaseViewport removes these same handlers.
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

        /// <summary>
        /// Returns a new dictionary on each read, so callers cannot change the report's own timing
        /// table.
        /// </summary>
        internal IReadOnlyDictionary<string, double> Timings =>
            new Dictionary<string, double>(report.StageTimingsMs);
        internal string InputAuditStatus => report.InputAuditStatus;

        /// <summary>
        /// Every viewport pass-through below calls CheckOwner first, so a call from another thread
        /// or after disposal fails before it reaches the viewport.
        /// </summary>
        public PreviewObjectId[] SelectedObjects { get { CheckOwner(); return viewport.SelectedObjects; } }
        public PreviewObjectInfo GetObjectInfo(PreviewObjectId id) { CheckOwner(); return viewport.GetObjectInfo(id); }
        public PreviewSearchHit[] SearchText(string query, bool includeHidden = false, string layer = null)
        { CheckOwner(); return viewport.SearchText(query, includeHidden, layer); }
        public PreviewLayerInfo[] GetLayers() { CheckOwner(); return viewport.GetLayers(); }
        public void SetObjectSelection(IEnumerable<PreviewObjectId> ids)
        { CheckOwner(); viewport.SetObjectSelection(ids); }
        public void FocusObjects(IEnumerable<PreviewObjectId> ids) { CheckOwner(); viewport.FocusObjects(ids); }
        public PreviewObjectId[] HitObjectsAtPixel(double x, double y) { CheckOwner(); return viewport.HitObjects(x, y); }
        public void SetLayerVisibility(string name, bool visible)
        { SetLayerVisibility(new[] { name }, visible); }
        public void SetLayerVisibility(IEnumerable<string> names, bool visible)
        { CheckOwner(); viewport.SetLayerVisibility(names, visible); }
        public void IsolateLayers(IEnumerable<string> names) { CheckOwner(); viewport.IsolateLayers(names); }
        public void ResetLayerVisibility() { CheckOwner(); viewport.ResetLayerVisibility(); }

        /// <summary>
        /// NoInlining keeps this method a separate JIT unit, so the runtime types it names are
        /// resolved when it is compiled rather than inside a caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RuntimeDocumentCount()
        {
            // The concrete DocumentManager is resolved here, on the host
            // computer's actual bootstrap path, without constructing a drawing
            // or requiring an OpenGL context.
            RuntimeBootstrap.RequireSta();
            return global::AlbeDor.Runtime.DocumentManager.DocumentRts.Count();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AlbeDorPreviewSession Load(PreviewRequest request)
        {
            // Load requires an STA thread because the viewport built later is a WinForms control
            // bound to that thread.
            RuntimeBootstrap.RequireSta();
            // Resolving the directory loads the real runtime; do it before any
            // source byte is parsed or rendered.
            _ = RuntimeBootstrap.RuntimeDirectory;
            // Both results are discarded; the color and bounds conversions run only for their own
            // checks, before a snapshot is created or the source is read.
            PreviewColorRules.BackgroundRgb(request.BackgroundColor);
            if (request.Bounds.HasValue)
                WorldRectangle.FromArray(request.Bounds.Value.ToArray());
            DrawingSnapshot snapshot;
            try
            {
                snapshot = DrawingSnapshot.Create(request.SourcePath, request.SnapshotDirectory,
                    request.ExpectedSourceSha256);
            }
            catch (Exception error)
            {
                // Snapshot creation failed, so there is no hash yet and the context carries null
                // in its place, with stage "snapshot_create".
                FailureContext.Attach(error, new FailureContext(request.SourcePath, null,
                    request.SnapshotDirectory, RuntimeBootstrap.RuntimeDirectory,
                    request.PreferredEngine, null, "snapshot_create"));
                // A bare throw rethrows with the original stack and the attached failure context.
                throw;
            }
            // LoadPrepared runs with its defaults here: no prepared input, no background timings,
            // and the input audit done inline rather than deferred.
            return LoadPrepared(request, snapshot);
        }

        /// <summary>Load DXF/DWG input without freezing WinForms during asynchronous external extraction.</summary>
        /// <param name="request">Immutable request prepared by the library caller.</param>
        /// <param name="coreConsole">Explicit CoreConsole file paths and resource limits.</param>
        /// <param name="progress">Progress messages are delivered on this STA synchronization context.</param>
        /// <param name="cancellationToken">Cancels extraction and container parsing before UI commit.</param>
        /// <returns>A disposable host-owned preview session.</returns>
        public static async Task<AlbeDorPreviewSession> LoadAsync(
            PreviewRequest request,
            CoreConsoleOptions coreConsole = null,
            IProgress<string> progress = null,
            CancellationToken cancellationToken = default)
        {
            RuntimeBootstrap.RequireSta();
            // An already cancelled token stops the load before any path or runtime work.
            cancellationToken.ThrowIfCancellationRequested();
            // Only DWG/DXF whose chosen engine is CoreConsole or AcadSharp needs background
            // preparation; for example "plan.pdf" yields no engine, so the call falls back to the
            // synchronous Load.
            if (!NeedsAsyncPreparation(request.SourcePath, request.PreferredEngine))
                return Load(request);
            // Turns both paths into absolute paths before the first await, fixing them against the
            // working directory of this moment; LoadPrepared later changes the working directory
            // and compares full paths against the snapshot.
            request = request with {
                SourcePath = Path.GetFullPath(request.SourcePath),
                SnapshotDirectory = Path.GetFullPath(request.SnapshotDirectory)
            };
            _ = RuntimeBootstrap.RuntimeDirectory;
            // Each await below must resume on the UI thread, which requires a current
            // SynchronizationContext; without one, continuations would run on pool threads.
            if (SynchronizationContext.Current == null)
                throw new InvalidOperationException("异步加载必须从 WPF 或 WinForms STA UI 上下文调用。");
            // Remembered before the awaits so the code can confirm afterwards that continuations
            // came back to the same thread.
            int owner = Environment.CurrentManagedThreadId;
            DrawingSnapshot snapshot = null;
            try
            {
                // A Progress<string> created here captures the current UI SynchronizationContext,
                // and it lets the later Report calls run without a null check.
                progress ??= new Progress<string>();
                PreparedPreviewInput input = await PreparedPreviewInput.CreateAsync(
                    request, progress, cancellationToken);
                snapshot = input.Snapshot;
                // The external CoreConsole step runs only for that engine; the runner is disposed
                // as soon as its preparation finishes, whether it succeeds or fails.
                if (NeedsCoreConsole(request.SourcePath, request.PreferredEngine))
                    using (CoreConsoleRunner runner = new(
                        coreConsole ?? CoreConsoleOptions.Resolve(null, null, 120)))
                        await runner.PrepareAsync(snapshot, progress, cancellationToken);
                // Cancellation is checked once more after the last background step, so a cancelled
                // load never starts building the viewport.
                cancellationToken.ThrowIfCancellationRequested();
                // If a continuation resumed on another thread, building the STA-bound viewport
                // there would break thread affinity, so the load stops instead.
                if (Environment.CurrentManagedThreadId != owner)
                    throw new InvalidOperationException("预览 UI 上下文已改变。");
                progress.Report("正在创建预览模型与视图…");
                // deferInputAudit is true, so LoadPrepared skips its inline hash checks and the
                // audit runs next, off the UI thread.
                AlbeDorPreviewSession loaded = LoadPrepared(
                    request, snapshot, input.Parsed, input.ElapsedMs, input.Timings, true);
                try
                {
                    // If the audit fails or is cancelled, the already built session is released
                    // below before the error propagates, so the caller never gets a half-verified
                    // session.
                    await loaded.CompleteInputAuditAsync(cancellationToken);
                    return loaded;
                }
                catch (Exception error)
                {
                    // A cancellation or audit failure releases the session
                    // before the failure is reported to the caller.
                    try { await loaded.DisposeAsync(); }
                    catch (Exception cleanup)
                    { error.Data["PreviewCleanupError"] = cleanup.ToString(); }
                    throw;
                }
            }
            catch (Exception error)
            {
                // snapshot is still null when preparation failed before producing one; the stage
                // label is chosen by engine, "core_console_extract" for CoreConsole and
                // "acadsharp_prepare" otherwise.
                FailureContext.Attach(error, new FailureContext(
                    request.SourcePath, snapshot?.Sha256, request.SnapshotDirectory,
                    RuntimeBootstrap.RuntimeDirectory, request.PreferredEngine, null,
                    NeedsCoreConsole(request.SourcePath, request.PreferredEngine)
                        ? "core_console_extract" : "acadsharp_prepare"));
                throw;
            }
        }

        internal async Task CompleteInputAuditAsync(CancellationToken cancellationToken)
        {
            // The audit may only begin on the owning thread of a live session.
            CheckOwner();
            try
            {
                // The full-input hash runs on the thread pool; its result is
                // committed back on the owning thread.
                (int threadId, double elapsedMs) audit = await Task.Run(() =>
                {
                    Stopwatch stage = Stopwatch.StartNew();
                    snapshot.Verify(cancellationToken);
                    return (Environment.CurrentManagedThreadId, stage.Elapsed.TotalMilliseconds);
                }, cancellationToken);
                // Cancellation arriving after the hash finished still discards the result instead
                // of marking the input verified.
                cancellationToken.ThrowIfCancellationRequested();
                // The session may have been disposed during the await; this second check stops the
                // result from being committed into a released session.
                CheckOwner();
                // The thread id comes from the pool thread that ran Verify, so the report shows
                // the hash ran off the UI thread.
                report.StageTimingsMs["input_verify"] = audit.elapsedMs;
                report.InputAuditThreadId = audit.threadId;
                report.SourceAfterSha256 = snapshot.Sha256;
                report.CopyAfterSha256 = snapshot.Sha256;
                report.InputAuditStatus = "verified";
                ProbeIo.SaveReport(snapshot.Directory, report);
            }
            catch (Exception error)
            {
                // Failure details are written only when the session is still live and the caller
                // did not cancel; a disposed or cancelled session keeps the report state it
                // already had.
                if (!disposed && !cancellationToken.IsCancellationRequested)
                {
                    report.Status = "failed";
                    report.FailureType = error.GetType().FullName;
                    report.FailureMessage = error.Message;
                    report.FailureStack = error.ToString();
                    FailureContext.Attach(error, CaptureFailureContext(snapshot, report,
                        requestedEngine) with { Stage = "input_verify" });
                    // The report save goes through PreserveSecondary under "diagnostics_write",
                    // and the throw below rethrows the audit error whatever the save does.
                    ProbeIo.PreserveSecondary(error, report, "diagnostics_write",
                        () => ProbeIo.SaveReport(snapshot.Directory, report));
                }
                throw;
            }
        }

        internal static bool NeedsCoreConsole(string path, string preferredEngine)
        {
            // Engine names compare ignoring case, so a preferred engine of "coreconsole" still
            // selects the CoreConsole path.
            return string.Equals(InputEngine(path, preferredEngine), "CoreConsole",
                StringComparison.OrdinalIgnoreCase);
        }

        internal static bool NeedsAcadSharp(string path, string preferredEngine)
        {
            return string.Equals(InputEngine(path, preferredEngine), "AcadSharp",
                StringComparison.OrdinalIgnoreCase);
        }

        internal static bool NeedsAsyncPreparation(string path, string preferredEngine)
        {
            // Explicitly selected synthetic checks may remain synchronous;
            // every production DXF/DWG path with external parsing is async.
            return NeedsCoreConsole(path, preferredEngine)
                || NeedsAcadSharp(path, preferredEngine);
        }

        private static string InputEngine(string path, string preferredEngine)
        {
            // A null path becomes "", whose extension is empty, so a null path selects no engine.
            string extension = Path.GetExtension(path ?? "").ToLowerInvariant();
            if (extension is not (".dwg" or ".dxf")) return null;
            // A caller's preferred engine wins over the default, but only for .dwg and .dxf files;
            // for example "A.DXF" with no preference yields PreviewCapabilities.DefaultDxfEngine.
            if (!string.IsNullOrEmpty(preferredEngine)) return preferredEngine;
            return extension == ".dxf"
                ? PreviewCapabilities.DefaultDxfEngine
                : PreviewCapabilities.DefaultDwgEngine;
        }

        internal static AlbeDorPreviewSession LoadPrepared(PreviewRequest request,
            DrawingSnapshot snapshot, IPreparedCadInput prepared = null,
            double backgroundPreparationMs = 0, IReadOnlyDictionary<string, double> preparationTimings = null,
            bool deferInputAudit = false)
        {
            RuntimeBootstrap.RequireSta();
            // The snapshot must describe this request: both the source path and the snapshot
            // directory must match as full paths, ignoring case, or the load is refused.
            if (!Path.GetFullPath(request.SourcePath).Equals(snapshot.SourcePath,
                    StringComparison.OrdinalIgnoreCase)
                || !Path.GetFullPath(request.SnapshotDirectory).Equals(snapshot.Directory,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("预先创建的图纸快照与本次预览请求不一致。");
            }
            // In the synchronous case the input is hashed before parsing and again after
            // interaction setup (see below); the async path defers both to
            // CompleteInputAuditAsync.
            if (!deferInputAudit) snapshot.Verify();
            // The background color converts before any loading work, so an unusable color fails
            // before the working directory changes.
            uint background = PreviewColorRules.BackgroundRgb(request.BackgroundColor);
            ProbeReport report = new() {
                SourcePath = snapshot.SourcePath,
                SourceSha256 = snapshot.Sha256,
                CopySha256 = snapshot.Sha256,
                RuntimeDirectory = RuntimeBootstrap.RuntimeDirectory,
                BackgroundPreparationMs = backgroundPreparationMs
            };
            // SubstituteMissingFonts is set on Options before WithBackground builds the Options
            // kept in the report.
            report.Options.SubstituteMissingFonts = request.SubstituteMissingFonts;
            // Stage timings measured during background preparation are merged first, so the local
            // stages below add to them or replace same-named entries.
            if (preparationTimings != null)
                foreach (KeyValuePair<string, double> timing in preparationTimings)
                    report.StageTimingsMs[timing.Key] = timing.Value;
            report.Options = report.Options.WithBackground(background);
            Stopwatch total = Stopwatch.StartNew();
            // Relative working paths resolve inside the snapshot directory while
            // loading; the previous working directory is restored afterwards.
            string previousDirectory = Directory.GetCurrentDirectory();
            // Records whether the working directory was already put back, so the catch block
            // restores it only when the try block had not.
            bool directoryRestored = false;
            // Kept outside the try so the catch block can dispose a viewport whose setup failed
            // partway.
            PreviewViewport viewport = null;
            try
            {
                Directory.SetCurrentDirectory(snapshot.Directory);
                CadEngineType? requested = null;
                // Parsing ignores case; an empty or null preference leaves requested null so
                // DrawingLoader picks the engine itself.
                if (!string.IsNullOrEmpty(request.PreferredEngine))
                {
                    if (!Enum.TryParse(request.PreferredEngine, true, out CadEngineType parsed))
                        throw new NotSupportedException(
                            $"未知的 CAD 引擎: '{request.PreferredEngine}'");
                    requested = parsed;
                }
                // Each stage below restarts this stopwatch and stores its elapsed milliseconds
                // under its own key, so the timings do not overlap.
                Stopwatch phase = Stopwatch.StartNew();
                (global::AlbeDor.Core.LcDocument document, AuditedDrawing drawing) = DrawingLoader.Read(
                    snapshot.CopyPath, report, requested, prepared);
                report.StageTimingsMs["model_build"] = phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                // Caller-supplied bounds take precedence; otherwise the window is computed from
                // the loaded drawing.
                report.Options.Window = request.Bounds?.ToArray()
                    ?? DrawingBounds.Of(drawing, report);
                // The transform is built only to run its projection check against the chosen
                // window, so a window that cannot be projected fails here, before the viewport is
                // created.
                new ViewportTransform(WorldRectangle.FromArray(
                    report.Options.Window), 2600, 1900).RequireRenderProjection();
                report.StageTimingsMs["bounds"] = phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                // Dock Fill makes the control fill whatever container the host places it in.
                viewport = new PreviewViewport(document, drawing, report) {
                    Dock = DockStyle.Fill
                };
                viewport.Initialize();
                report.StageTimingsMs["viewport_initialize"] = phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                DrawingLoader.SaveDiagnostics(snapshot.Directory, drawing, report);
                report.StageTimingsMs["source_diagnostics"] = phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                TextFontDiagnostics.Save(snapshot.Directory, document, drawing, report);
                report.StageTimingsMs["font_diagnostics"] = phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                // Interaction is enabled only after both diagnostics files are written.
                viewport.EnableInteraction(snapshot.Directory);
                report.StageTimingsMs["interaction_initialize"] = phase.Elapsed.TotalMilliseconds;
                // Repeat the full-input audit after the parse/render/interaction
                // work rather than before it.
                if (!deferInputAudit)
                {
                    phase.Restart();
                    snapshot.Verify();
                    report.StageTimingsMs["input_verify"] = phase.Elapsed.TotalMilliseconds;
                    report.SourceAfterSha256 = snapshot.Sha256;
                    report.CopyAfterSha256 = snapshot.Sha256;
                    report.InputAuditStatus = "verified";
                    report.InputAuditThreadId = Environment.CurrentManagedThreadId;
                }
                // Status order: no elements gives "empty_drawing"; elements with zero drawn
                // objects gives "draw_failed"; otherwise "scene_ready". For example 5 elements and
                // 0 draw objects yields "draw_failed".
                report.Status = drawing.Elements.Count == 0 ? "empty_drawing"
                    : report.DrawObjectCount == 0 ? "draw_failed" : "scene_ready";
                report.ElapsedMs = total.Elapsed.TotalMilliseconds;
                // The working directory is put back before the report is saved and the session
                // returned, and the flag stops the catch block from restoring it a second time.
                Directory.SetCurrentDirectory(previousDirectory);
                directoryRestored = true;
                ProbeIo.SaveReport(snapshot.Directory, report);
                // The viewport passes to the session here; from now on only session disposal
                // releases it.
                return new AlbeDorPreviewSession(viewport, report, snapshot,
                    request.PreferredEngine);
            }
            catch (Exception error)
            {
                // Context is attached first so the rethrown error carries the source, hash and
                // stage even if the cleanup steps below fail.
                FailureContext.Attach(error, CaptureFailureContext(snapshot, report,
                    request.PreferredEngine));
                report.Status = "failed";
                report.FailureType = error.GetType().FullName;
                report.FailureMessage = error.Message;
                report.FailureStack = error.ToString();
                if (!directoryRestored)
                    ProbeIo.PreserveSecondary(error, report, "working_directory_restore",
                        () => Directory.SetCurrentDirectory(previousDirectory));
                // Construction failed before ownership transferred to the
                // public session.  Release only the half-created viewport and
                // retain its original failure as the actionable exception.
                ProbeIo.PreserveSecondary(error, report, "cleanup",
                    () => viewport?.Dispose());
                // Report saving is the last cleanup step, so the saved report already includes any
                // secondary failures recorded by the earlier steps.
                ProbeIo.PreserveSecondary(error, report, "diagnostics_write",
                    () => ProbeIo.SaveReport(snapshot.Directory, report));
                throw;
            }
        }

        internal FailureContext DiagnosticContext
        {
            get
            {
                // Reading the context requires the owning thread and a live session.
                CheckOwner();
                return CaptureFailureContext(snapshot, report, requestedEngine);
            }
        }

        private static FailureContext CaptureFailureContext(DrawingSnapshot snapshot,
            ProbeReport report, string requested)
        {
            // The context combines the snapshot's identity with whatever adapter engine, stage,
            // format and GL details the report holds at this moment.
            return new FailureContext(snapshot.SourcePath, snapshot.Sha256,
                snapshot.Directory, report.RuntimeDirectory, requested,
                report.AdapterEngine, report.Stage, report.SourceFormat,
                report.GlVersion, report.GlRenderer);
        }

        private void CheckOwner()
        {
            // The disposed check runs before the thread check.
            PreviewCompatibility.ThrowIfDisposed(disposed, this);
            if (Environment.CurrentManagedThreadId != ownerThread)
                throw new InvalidOperationException("预览必须由创建它的 STA UI 线程调用。");
        }

        /// <summary>Hosted viewport control.</summary>
        public Control Control => viewport;
        /// <summary>
        /// These identity properties skip CheckOwner, so FinishDispose can read SourcePath and
        /// SourceSha256 on a pool thread after disposal.
        /// </summary>
        public string SourcePath => snapshot.SourcePath;
        public string SourceSha256 => snapshot.Sha256;
        public string SnapshotDirectory => snapshot.Directory;

        // Verify the input snapshot.  It never changes the viewport, runtime
        // or open drawing.
        public void VerifySource() { CheckOwner(); snapshot.Verify(); }
        public string SourceFormat => report.SourceFormat;
        public bool SupportsSourceAssociation => report.SupportsSourceAssociation;

        public void FitOverview() { CheckOwner(); viewport.FitOverview(); }
        public void FitInitial() { CheckOwner(); viewport.FitInitial(); }
        /// <summary>
        /// Returns whether focus actually landed inside the viewport after the request, not just
        /// that it was requested.
        /// </summary>
        public bool FocusViewport()
        {
            CheckOwner();
            viewport.SetGlControlFocus();
            return viewport.ContainsFocus;
        }
        public void SetMode(ViewportMode mode)
        {
            CheckOwner();
            // Entity mode needs verified association between parsed objects and DWG source
            // entities; region selection modes do not.
            if (mode == ViewportMode.Entity && !SupportsSourceAssociation)
                throw new InvalidOperationException(
                    "当前解析结果支持范围选择，尚不具备经过验证的 DWG 源实体关联能力。");
            viewport.SetMode(mode);
        }
        public ViewportSelection SetSelection(WorldRectangle? bounds)
        { CheckOwner(); return viewport.SetSelection(bounds); }
        public void CancelSelection() { CheckOwner(); viewport.CancelSelection(); }
        public void ClearHighlights(bool invalidateRows = false)
        { CheckOwner(); viewport.ClearOverlay(invalidateRows); }
        public void BindRows(ViewportRow[] rows, WorldRectangle bounds, string[] members)
        {
            CheckOwner();
            // The source is hashed again before binding, and only then is association support
            // checked.
            VerifySource();
            if (!SupportsSourceAssociation)
                throw new InvalidOperationException(
                    "当前解析结果尚不具备经过验证的 DWG 源实体关联能力，不能绑定识别行。");
            viewport.BindRows(rows, bounds, members);
        }
        /// <summary>
        /// Row focus and row hit tests each verify the source hash on every call before touching
        /// the viewport.
        /// </summary>
        public void FocusRow(string lineId, bool zoom = true)
        { CheckOwner(); VerifySource(); viewport.FocusRow(lineId, zoom); }
        public string[] HitRowsAtPixel(double x, double y)
        { CheckOwner(); VerifySource(); return viewport.HitRows(x, y); }
        public double[] WorldToPixel(double x, double y)
        { CheckOwner(); return viewport.WorldToPixel(x, y); }
        public void CaptureViewportFrame(string path)
        {
            CheckOwner();
            VerifySource();
            viewport.CaptureViewportFrame(Path.GetFullPath(path));
            // The status is raised only from "scene_ready", so an empty, failed or changed status
            // is never hidden by a captured frame.
            if (report.Status == "scene_ready") report.Status = "frame_captured";
            ProbeIo.SaveReport(snapshot.Directory, report);
        }

        public string ExportImage(string directory, WorldRectangle bounds, int width = 2600,
            int padding = 32)
        {
            CheckOwner();
            VerifySource();
            // The transform is built only for its checks on bounds, width and padding, before
            // anything is created on disk.
            _ = new ImageTransform(bounds.ToArray(), width, padding);
            directory = Path.GetFullPath(directory);
            // An existing file or directory at the target path is refused, so the export cannot
            // overwrite or mix with earlier output.
            if (Directory.Exists(directory) || File.Exists(directory))
                throw new IOException("图像导出目录必须是新目录。");
            Directory.CreateDirectory(directory);
            viewport.RenderPng(directory, "Drawing.png", bounds.ToArray(), width,
                padding);
            // Verify the source again once the image has been written.
            snapshot.Verify();
            ProbeIo.SaveReport(snapshot.Directory, report);
            return Path.Combine(directory, "Drawing.png");
        }

        /// <summary>World-space bounds used for the first open and Fit Window.</summary>
        public WorldRectangle InitialBounds => WorldRectangle.FromArray(report.Options.Window);
        /// <summary>Current viewport bounds after pan and zoom.</summary>
        public WorldRectangle CurrentBounds { get { CheckOwner(); return viewport.CurrentBounds; } }
        /// <summary>CAD background color.</summary>
        public Color BackgroundColor
        {
            // Color reads and writes both require the owning thread.
            get { CheckOwner(); return viewport.BackgroundColor; }
            set
            {
                CheckOwner();
                // The new color converts to an RGB value before the viewport changes, so an
                // unusable color leaves the viewport untouched.
                uint background = PreviewColorRules.BackgroundRgb(value);
                Color previous = viewport.BackgroundColor;
                // Only the 24-bit RGB part is compared; for example a previous color with ToArgb
                // 0xFF102030 masks to 0x102030, and a new value that converts to 0x102030 returns
                // with no redraw and no report write.
                if ((int)background == (previous.ToArgb() & 0xFFFFFF)) return;
                viewport.SetBackgroundColor(value);
                // If saving the report fails, the viewport goes back to the previous color and the
                // save error is rethrown, so the view and the saved report do not disagree.
                try { ProbeIo.SaveReport(snapshot.Directory, report); }
                catch (Exception diagnostics)
                {
                    ProbeIo.PreserveSecondary(diagnostics, report,
                        "background_diagnostics_restore",
                        () => viewport.SetBackgroundColor(previous));
                    throw;
                }
            }
        }
        /// <summary>Framebuffer pixel width of the rendered surface.</summary>
        public int WidthPixels => viewport.ViewWidth;
        /// <summary>Framebuffer pixel height of the rendered surface.</summary>
        public int HeightPixels => viewport.ViewHeight;
        /// <summary>Current horizontal DPI for pixel/world measurement conversion.</summary>
        public int Dpi => viewport.Dpi;
        /// <summary>Adapter engine that produced the model.</summary>
        public string AdapterEngine => report.AdapterEngine;
        /// <summary>Catchable unsupported/fallback disclosures from this committed load.</summary>
        public string[] PreviewWarnings => [.. report.PreviewWarnings];
        /// <summary>Read-only import/preview geometry disclosures.</summary>
        public string[] AssociationWarnings => [.. report.GeometryIssues];

        public event Action<ViewportSelection> SelectionChanged;
        public event Action<ViewportClick> Clicked;
        public event Action<string, string> Diagnostic;
        public event Action<PreviewObjectId[]> ObjectSelectionChanged;
        public event Action<PreviewLayerInfo[]> LayersChanged;

        public void Dispose()
        {
            // Returns early on a repeat call, so Dispose can be called more than once.
            if (disposed) return;
            // Both halves run on the calling thread; any error is rethrown synchronously from
            // FinishDispose.
            FinishDispose(ReleaseViewport());
        }

        private Exception ReleaseViewport()
        {
            // CheckOwner runs before the flag is set, so a call from the wrong thread throws and
            // leaves the session live.
            CheckOwner();
            disposed = true;
            viewport.SelectionChanged -= ForwardSelection;
            viewport.Clicked -= ForwardClick;
            viewport.Diagnostic -= ForwardDiagnostic;
            viewport.ObjectSelectionChanged -= ForwardObjectSelection;
            viewport.LayersChanged -= ForwardLayers;
            // Clearing the events drops every host subscriber, so the session holds no host
            // handlers after disposal.
            ObjectSelectionChanged = null;
            LayersChanged = null;
            SelectionChanged = null;
            Clicked = null;
            Diagnostic = null;
            Exception primary = null;
            Stopwatch disposeStage = Stopwatch.StartNew();
            // A viewport dispose error is kept as the primary error, not thrown, so the input
            // audit and report write still run.
            try { viewport.Dispose(); }
            catch (Exception error) { primary = error; }
            report.StageTimingsMs["viewport_dispose"] = disposeStage.Elapsed.TotalMilliseconds;
            // Viewport detachment is only the first half of the public
            // lifecycle; the externally supplied input must still be audited
            // and its secondary diagnostics preserved if that second finish
            // fails after a successful detach.
            report.LifecycleStage = primary is null ? "viewport_unloaded"
                : "viewport_unload_failed";
            return primary;
        }

        private void FinishDispose(Exception primary)
        {
            void AuditInputs()
            {
                Stopwatch stage = Stopwatch.StartNew();
                report.DisposeAuditThreadId = Environment.CurrentManagedThreadId;
                // A missing source or copy is recorded as an empty string instead of a hash;
                // verified needs both hashes to equal the load-time source hash.
                report.SourceAfterSha256 = File.Exists(SourcePath) ? ProbeIo.Hash(SourcePath) : "";
                report.CopyAfterSha256 = File.Exists(snapshot.CopyPath) ? ProbeIo.Hash(snapshot.CopyPath) : "";
                report.StageTimingsMs["dispose_input_audit"] = stage.Elapsed.TotalMilliseconds;
                bool verified = report.SourceAfterSha256 == SourceSha256
                    && report.CopyAfterSha256 == SourceSha256;
                report.InputAuditStatus = verified ? "verified" : "changed";
                // A preserved lifecycle failure remains authoritative; do not
                // overwrite it merely because a later supplementary step ran.
                if (!verified && report.Status != "failed") report.Status = "input_changed";
            }
            // Gives the stage label for the failure context; without a viewport error an audit
            // failure becomes primary with stage "dispose_input_audit".
            string? sourceAuditStage = primary is null ? null : "viewport_unload_failed";
            // With a viewport error already primary, the audit still runs through
            // PreserveSecondary under "input_audit" and the viewport error stays the one reported.
            if (primary is not null)
                ProbeIo.PreserveSecondary(primary, report, "input_audit", AuditInputs);
            else
            {
                try { AuditInputs(); } catch (Exception finish)
                { primary = finish; sourceAuditStage = "dispose_input_audit"; }
            }
            // Clean path: only the report save remains, and a save error is rethrown with stage
            // "dispose_diagnostics".
            if (primary is null)
            {
                try { ProbeIo.SaveReport(snapshot.Directory, report); }
                catch (Exception diagnostics)
                {
                    FailureContext.Attach(diagnostics, CaptureFailureContext(snapshot,
                        report, requestedEngine) with { Stage = "dispose_diagnostics" });
                    throw;
                }
            }
            else
            {
                FailureContext.Attach(primary, CaptureFailureContext(snapshot, report,
                    requestedEngine) with { Stage = sourceAuditStage });
                report.Status = "failed";
                report.FailureType = primary.GetType().FullName;
                report.FailureMessage = primary.Message;
                report.FailureStack = primary.ToString();
                ProbeIo.PreserveSecondary(primary, report, "diagnostics_write",
                    () => ProbeIo.SaveReport(snapshot.Directory, report));
                // ExceptionDispatchInfo rethrows the primary error with its original stack, even
                // though the error was caught earlier and may be rethrown on a different thread.
                ExceptionDispatchInfo.Capture(primary).Throw();
            }
        }

        public Task DisposeAsync()
        {
            // A second call returns the first call's task; after a synchronous Dispose there is no
            // task, so a completed one is returned.
            if (disposed) return disposalTask ?? Task.CompletedTask;
            // Unload the viewport on the owning STA thread; the input audit
            // then runs on the thread pool.
            Exception primary = ReleaseViewport();
            // Audit, report save and any primary error come out through the returned task, not
            // from this call.
            disposalTask = Task.Run(() => FinishDispose(primary));
            return disposalTask;
        }
    }
}
