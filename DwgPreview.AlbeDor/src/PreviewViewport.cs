/*
 * Hosts an OpenTK GL control inside a WinForms UserControl and exposes the editor interfaces as a
 * read-only preview: editing entry points throw NotSupportedException or do nothing. Initialize
 * draws every audited element into a SceneContent and records diagnostics. It then binds each
 * primitive to its model owner id and its source entity, and those bindings drive picking,
 * highlighting and object selection. Mouse and key handlers, attached by AttachNavigation, pan,
 * zoom and select according to the current mode. Layer and background changes build a whole
 * candidate scene and swap it in only when it draws without new errors, restoring the previous
 * state otherwise. RenderPng renders chosen objects offscreen into a PNG plus a scope manifest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using AlbeDor.Runtime;
using OpenTK.Graphics.OpenGL4;
using OpenTK.WinForms;
using ThreeJs4Net;
using Color = System.Drawing.Color;
using EventArgs = System.EventArgs;
using Path = System.IO.Path;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;

namespace DwgPreview.AlbeDor;

internal sealed partial class PreviewViewport : UserControl, IDrawingEditControl,
    IDocumentEidtorControl, IViewportControl, IGLControl
{
    /// <summary>
    /// A new identifier is generated for each viewport instance.
    /// </summary>
    public string Guid { get; } = System.Guid.NewGuid().ToString();
    public IContainer ShowContainer { get; } = new Container();
    public long ViewportId => ViewPort.Id;
    public LcViewport ViewPort { get; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HoverEnabled { get; set; }

    /// <summary>
    /// CreateRenderer also uses this check through its GraphicsContext, to tell whether this
    /// control's GL context is current.
    /// </summary>
    public bool IsCurrent => glControl.HasValidContext && glControl.Context.IsCurrent;
    public int ViewWidth => glControl.Width;
    public int ViewHeight => glControl.Height;
    public Bounds EditorBounds => new(0, 0, ViewWidth, ViewHeight);

    public IDocumentEditor Editor => editor;

    public bool IsActive => true;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get => Text; set => Text = value; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IFloatCmdCtrl? FloatCmdCtrl { get; set; }

    public void MakeCurrent() => glControl.MakeCurrent();
    public void ReDraw() => glControl.Invalidate();
    /// <summary>
    /// The preview stays active at all times, so activation requests are ignored.
    /// </summary>
    public void SetActive(bool isActive) { }

    public void Invoke(Action method) => base.Invoke(method);
    public IAsyncResult BeginInvoke(Action method) => base.BeginInvoke(method);

    public void AttachProcessKeyDown(Func<KeyEventRuntime, bool> callback) { }
    public void DetachProcessKeyDown(Func<KeyEventRuntime, bool> callback) { }

    public void AttachEvents(Action? onInit, Action? onDestroy,
        Action<string, MouseEventRuntime>? mouse, Action<KeyEventRuntime>? down,
        Action<KeyEventRuntime>? up, Action<KeyEventRuntime>? press,
        Action<Bounds>? size, Action? render) { }
    public void DetachEvents(Action? onInit, Action? onDestroy,
        Action<string, MouseEventRuntime>? mouse, Action<KeyEventRuntime>? down,
        Action<KeyEventRuntime>? up, Action<KeyEventRuntime>? press,
        Action<Bounds>? size, Action? render) { }

    public void ShowPosition(string point) { }
    public void ShowInfo(string type, object? info) { }
    public void ShowHoverTip(object? content) { }
    /// <summary>
    /// Editing entry points throw instead of returning an empty object, so a caller cannot assume
    /// an edit took place.
    /// </summary>
    public void PopupContextMenu(Action? closed) =>
        throw new NotSupportedException("Editing is disabled in preview.");
    public IPopupObject GetPopupObject(string type) =>
        throw new NotSupportedException("Editing is disabled in preview.");
    public void SetTextEdit(bool edit) =>
        throw new NotSupportedException("Editing is disabled in preview.");
    public void ShowGripMenus(ListEx<string> menus, Vector2 pos, Action<int> click) =>
        throw new NotSupportedException("Editing is disabled in preview.");
    public Vector2 PointToScreen(Vector2 point)
    {
        // Fractional coordinates are truncated before the WinForms conversion, so 10.9 becomes
        // pixel 10.
        var screen = glControl.PointToScreen(new((int)point.X, (int)point.Y));
        return new(screen.X, screen.Y);
    }
    public IInputTextBox[] AddInputControls(int count) =>
        throw new NotSupportedException("Editing is disabled in preview.");
    public void RemoveInputControls(IInputTextBox[] boxes) { }
    public void AddInputTipLabel(string label) { }
    public void RemoveInputTipLabel() { }
    public double GetInputTipLabelWidth() => 0;
    /// <summary>
    /// The same PreviewCommandBar instance is handed to the edit runtime in the constructor.
    /// </summary>
    public ICommandControl GetCommandBar() => commandBar;
    public void SetGlControlFocus() => glControl.Focus();
    public void CloseRelated3dForm(bool close3dWin = false) { }

    private readonly LcDocument document;
    private readonly AuditedDrawing audit;
    private readonly ProbeReport report;
    private readonly DocumentRuntime documentRuntime;
    private readonly DrawingEditRuntime editor;
    private readonly ICommandControl commandBar = new PreviewCommandBar();
    /// <summary>
    /// Assigned by InitializeComponent during construction, hence the null-forgiving initializer.
    /// </summary>
    private PreviewGlControl glControl = null!;
    private ViewportMode mode;
    private ThreeJs4Net.WebGLRenderer? renderer;
    /// <summary>
    /// Rows accepted by BindRows, which validates them and copies their candidate arrays;
    /// ClearOverlay(true) empties it.
    /// </summary>
    private ViewportRow[] boundRows = [];
    /// <summary>
    /// Handles most recently passed to Highlight; FocusRow and SetObjectSelection reset it to
    /// empty.
    /// </summary>
    private string[] pickedHandles = [];
    /// <summary>
    /// Current selection rectangle as [minX, minY, maxX, maxY] in CAD units, or null when nothing
    /// is selected.
    /// </summary>
    private double[]? selection;
    /// <summary>
    /// CAD-space anchor of a left-button rectangle drag. A non-null value means a drag is in
    /// progress.
    /// </summary>
    private Vector2? selectFrom;
    /// <summary>
    /// Pixel position of the last middle-button move; each move pans by the difference from it.
    /// </summary>
    private Point? panFrom;
    private PreviewViewport.SceneContent content = new();
    // The initial pass records complete source-level diagnostics. These entry
    // errors identify citations that a changed-layer pass alone cannot clear.
    private Dictionary<(long Id, BlockLineTypeContext Context), string> initialDrawErrors = [];
    /// <summary>
    /// Incremented each time the highlighted set is changed by Highlight or SetObjectSelection.
    /// </summary>
    private long selectionEpoch;
    private double[]? focusedLineBounds;
    private bool interactive;
    private bool navigationAttached;
    private bool resourcesDisposed;
    /// <summary>
    /// `view` is the visible window as [minX, minY, maxX, maxY]. `overview` holds the drawing
    /// extents used by FitOverview.
    /// </summary>
    private double[] view = [];
    private double[] overview = [];
    /// <summary>
    /// Pixels per CAD unit, fixed once in Initialize and reused by every rebuild so replacement
    /// scenes keep the same line and hatch density.
    /// </summary>
    private double sceneScale;
    /// <summary>
    /// Selection before the current drag began. It is restored when a drag is cancelled or ends as
    /// a zero-area rectangle.
    /// </summary>
    private double[]? selectionBeforeDrag;
    private string outputDirectory = string.Empty;
    private readonly PreviewModelIndex modelIndex;
    private readonly PreviewViewState viewState;
    internal event Action<ViewportSelection?>? SelectionChanged;
    internal event Action<ViewportClick>? Clicked;
    internal event Action<string, string>? Diagnostic;

    public PreviewViewport(LcDocument document, AuditedDrawing audit, ProbeReport report)
    {
        this.document = document;
        this.audit = audit;
        this.report = report;
        InitializeComponent();
        // The document runtime is created before the guarded block, so a failure after this point
        // has to be cleaned up by disposal.
        documentRuntime = DocumentManager.CreateRt(document, false, null);
        try
        {
            ViewPort = document.ActiveViewport;
            editor = new DrawingEditRuntime(documentRuntime, this, commandBar);
            viewState = new PreviewViewState(document);
            modelIndex = new PreviewModelIndex(audit.Elements);
        }
        catch (Exception ex)
        {
            try
            {
                // base.Dispose() dispatches to the Dispose(bool) override below, which also
                // removes the document runtime.
                base.Dispose();
            }
            catch (Exception cleanup)
            {
                // If cleanup fails as well, both failures travel together in one
                // AggregateException. Otherwise the original exception is rethrown with its stack.
                throw new AggregateException("Preview initialization and cleanup failed.", ex, cleanup);
            }
            throw;
        }
    }

    /// <summary>
    /// Requests a 4.1 compatibility-profile context with 8-bit RGBA, 24-bit depth, 8-bit stencil
    /// and 4x multisampling. The control is event-driven, so frames come from Invalidate and the
    /// Paint handler.
    /// </summary>
    private void InitializeComponent()
    {
        glControl = new PreviewGlControl(new GLControlSettings
        {
            APIVersion = new Version(4, 1),
            Profile = OpenTK.Windowing.Common.ContextProfile.Compatability,
            Flags = OpenTK.Windowing.Common.ContextFlags.Default,
            NumberOfSamples = 4,
            RedBits = 8,
            GreenBits = 8,
            BlueBits = 8,
            AlphaBits = 8,
            DepthBits = 24,
            StencilBits = 8,
            IsEventDriven = true
        })
        {
            Dock = DockStyle.Fill
        };
        AutoScaleMode = AutoScaleMode.None;
        Controls.Add(glControl);
    }

    public void Initialize()
    {
        report.Stage = "albedor_gl_context";
        // Reading Handle forces the window handle to exist before the GL context is created on it.
        // Stage is updated before each step so a failure shows how far initialization got.
        _ = Handle;
        glControl.InitializeContext();
        report.GlVersion = GL.GetString(StringName.Version);
        report.GlRenderer = GL.GetString(StringName.Renderer);
        renderer = CreateRenderer(report.Options);
        report.Stage = "albedor_draw_commands";
        // The density is measured for the configured window at a 2600×1900 reference size, the
        // same size BuildScene gives its canvas.
        sceneScale = new ViewportTransform(
            WorldRectangle.FromArray(report.Options.Window), 2600, 1900).Scale;
        content = BuildScene(sceneScale, report.Options, true);
        // The first scene's errors are copied so later layer rebuilds can accept errors that were
        // already present at load.
        initialDrawErrors = new(content.Errors);
        BindPrimitives(content);
        // The overview extents are computed once from the audited drawing.
        overview = DrawingBounds.Of(audit, report);
        // Sources that have a draw id but non-finite converted bounds are listed as "handle:
        // state" strings.
        report.ViewBoundsExclusions = [.. audit.Sources
            .Where(source => source.AlbeDorId.HasValue && source.ConvertedBoundsState != "finite")
            .Select(source => source.Handle + ": " + source.ConvertedBoundsState)];
        report.Stage = "scene_ready";
    }

    protected override void Dispose(bool disposing)
    {
        // The resourcesDisposed flag makes teardown run once. Later calls fall through to the base
        // only.
        if (disposing && !resourcesDisposed)
        {
            resourcesDisposed = true;
            DetachNavigation();
            try
            {
                // GL objects are released only while a valid context exists, and only after it has
                // been made current.
                if (renderer is not null && glControl.HasValidContext)
                {
                    glControl.MakeCurrent();
                    ReleaseHighlightMaterials(content);
                    renderer.dispose();
                }
            }
            finally
            {
                renderer = null;
                // The nested finally blocks make sure the runtime is removed and the base control
                // disposed even if releasing the renderer throws.
                try
                {
                    DocumentManager.RemoveRt(documentRuntime);
                }
                finally
                {
                    ShowContainer.Dispose();
                    base.Dispose(disposing);
                }
            }
            return;
        }
        base.Dispose(disposing);
    }

    private void AttachNavigation()
    {
        // Handlers may be attached only once; a second call throws.
        if (navigationAttached) throw new InvalidOperationException("Interaction already enabled.");
        navigationAttached = true;
        glControl.Paint += OnViewportPaint;
        glControl.Resize += OnViewportResize;
        glControl.MouseWheel += OnViewportWheel;
        glControl.MouseDown += OnViewportDown;
        glControl.MouseMove += OnViewportMove;
        glControl.MouseUp += OnViewportUp;
        glControl.KeyDown += OnViewportKeyDown;
        glControl.GotFocus += OnViewportFocus;
        glControl.LostFocus += OnViewportFocus;
        glControl.MouseCaptureChanged += OnViewportCaptureChanged;
    }

    private void DetachNavigation()
    {
        if (!navigationAttached) return;
        navigationAttached = false;
        glControl.Paint -= OnViewportPaint;
        glControl.Resize -= OnViewportResize;
        glControl.MouseWheel -= OnViewportWheel;
        glControl.MouseDown -= OnViewportDown;
        glControl.MouseMove -= OnViewportMove;
        glControl.MouseUp -= OnViewportUp;
        glControl.KeyDown -= OnViewportKeyDown;
        glControl.GotFocus -= OnViewportFocus;
        glControl.LostFocus -= OnViewportFocus;
        glControl.MouseCaptureChanged -= OnViewportCaptureChanged;
        // Detaching also drops every external subscriber, so no callbacks reach listeners once the
        // viewport is torn down.
        SelectionChanged = null;
        Clicked = null;
        Diagnostic = null;
        ObjectSelectionChanged = null;
        LayersChanged = null;
    }

    private void OnViewportPaint(object? sender, PaintEventArgs e) => DrawView();

    private void OnViewportResize(object? sender, EventArgs e)
    {
        EnsureViewRange();
        glControl.Invalidate();
        Diagnostic?.Invoke("size", $"{ViewWidth}x{ViewHeight}px; dpi={glControl.DeviceDpi}");
    }

    private void OnViewportFocus(object? sender, EventArgs e) =>
        Diagnostic?.Invoke("focus", glControl.Focused.ToString());
    /// <summary>
    /// A positive wheel delta passes 1/1.2 (about 0.833) and any other delta passes 1.2, zooming
    /// around the cursor position.
    /// </summary>
    private void OnViewportWheel(object? sender, MouseEventArgs e) =>
        ZoomAt(e.Location, e.Delta > 0 ? 1 / 1.2 : 1.2);

    internal void ZoomAt(Point location, double factor)
    {
        // If the zoom is rejected, `view` is left unchanged and a view_rejected diagnostic is
        // raised.
        if (!PreviewRange.TryZoom(view, ViewWidth, ViewHeight,
            location.X, location.Y, factor, out var changed))
        {
            Diagnostic?.Invoke("view_rejected", "Zoom would create an unrepresentable range.");
            return;
        }
        view = changed;
        glControl.Invalidate();
    }

    internal void PanBy(int dxPixels, int dyPixels)
    {
        if (!PreviewRange.TryPan(view, ViewWidth, ViewHeight, dxPixels, dyPixels, out var changed))
        {
            Diagnostic?.Invoke("view_rejected", "Pan would create an unrepresentable range.");
            return;
        }
        view = changed;
        glControl.Invalidate();
    }

    /// <summary>
    /// Any mouse press takes keyboard focus, so Escape reaches OnViewportKeyDown.
    /// </summary>
    private void OnViewportDown(object? sender, MouseEventArgs e)
    {
        glControl.Focus();
        // A middle press starts panning in every mode. It captures the mouse so moves outside the
        // control still arrive.
        if (e.Button == MouseButtons.Middle)
        {
            panFrom = e.Location;
            glControl.Capture = true;
        }
        if (e.Button != MouseButtons.Left) return;
        if (mode == ViewportMode.ModelObject)
        {
            SelectObjectAt(e.X, e.Y, (ModifierKeys & Keys.Control) != 0);
        }
        else if (mode is ViewportMode.Entity)
        {
            // Entity mode highlights every picked source and reports each one through EntityInfo,
            // which throws for a source without a native fact.
            var hits = Pick(e.X, e.Y, view, ViewWidth, ViewHeight);
            Highlight([.. hits.Select(hit => hit.Handle)]);
            Clicked?.Invoke(new([], [.. hits.Select(hit => EntityInfo(hit.Handle))]));
        }
        else if (mode == ViewportMode.ReportRow)
        {
            Clicked?.Invoke(new(HitRows(e.X, e.Y), []));
        }
        else
        {
            // In the remaining modes a left press starts a rectangle drag. The current selection
            // is copied first so it can be restored.
            selectionBeforeDrag = selection?.ToArray();
            selectFrom = ScreenToCad(e.Location);
            glControl.Capture = true;
        }
    }

    private void OnViewportMove(object? sender, MouseEventArgs e)
    {
        if (panFrom is { } previous)
        {
            // The pan uses the pixel delta since the last move, and then the anchor moves. A move
            // from (100,50) to (104,47) pans by (4,-3), and nothing accumulates twice.
            PanBy(e.X - previous.X, e.Y - previous.Y);
            panFrom = e.Location;
            glControl.Invalidate();
        }
        if (selectFrom is { } from)
        {
            var to = ScreenToCad(e.Location);
            // The rectangle is normalised whatever the drag direction: anchor (5,8) and cursor
            // (2,10) give [2, 8, 5, 10].
            selection = [Math.Min(from.X, to.X), Math.Min(from.Y, to.Y),
                Math.Max(from.X, to.X), Math.Max(from.Y, to.Y)];
            glControl.Invalidate();
        }
    }

    private void OnViewportUp(object? sender, MouseEventArgs e)
    {
        var completed = selectFrom is not null;
        selectFrom = null;
        panFrom = null;
        glControl.Capture = false;
        if (!completed) return;
        // A click without a drag leaves a zero-width or zero-height box, which is replaced by the
        // selection from before the drag.
        if (selection is { } box && (box[0] >= box[2] || box[1] >= box[3]))
            selection = selectionBeforeDrag;
        PublishSelection();
        Diagnostic?.Invoke("rectangle", "mouse-up");
        glControl.Invalidate();
    }
    private void OnViewportCaptureChanged(object? sender, EventArgs e)
    {
        // Losing capture while a drag is active abandons it and publishes the earlier selection.
        // Any pan ends as well.
        if (!glControl.Capture && selectFrom is not null)
        {
            selection = selectionBeforeDrag;
            selectFrom = null;
            PublishSelection();
            glControl.Invalidate();
        }
        if (!glControl.Capture) panFrom = null;
    }

    private void OnViewportKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape clears the model-object selection only in ModelObject mode, then cancels the
        // rectangle state in every mode. The key is marked handled so it goes no further.
        if (e.KeyCode != Keys.Escape) return;
        if (mode == ViewportMode.ModelObject) SetObjectSelection([]);
        CancelSelection();
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    internal void SetMode(ViewportMode mode)
    {
        // Switching modes abandons an active drag, restoring and publishing the earlier selection,
        // and ends any pan.
        if (selectFrom is not null)
        {
            selection = selectionBeforeDrag;
            selectFrom = null;
            PublishSelection();
        }
        panFrom = null;
        glControl.Capture = false;
        this.mode = mode;
        Diagnostic?.Invoke("mode", mode.ToString());
        glControl.Invalidate();
    }

    internal ViewportSelection? SetSelection(WorldRectangle? rectangle)
    {
        // A given rectangle is stored as a fresh array created through WorldRectangle.FromArray;
        // null clears the selection. Any drag or pan in progress is dropped.
        selection = rectangle is { } box ? WorldRectangle.FromArray(box.ToArray()).ToArray() : null;
        selectFrom = null;
        panFrom = null;
        glControl.Capture = false;
        PublishSelection();
        glControl.Invalidate();
        return DescribeSelection();
    }

    internal void CancelSelection()
    {
        // During a drag, cancelling reverts to the box from before the drag. Otherwise the
        // selection is cleared.
        selection = selectFrom is null ? null : selectionBeforeDrag;
        selectFrom = null;
        panFrom = null;
        glControl.Capture = false;
        PublishSelection();
        glControl.Invalidate();
    }

    private void PublishSelection() => SelectionChanged?.Invoke(DescribeSelection());

    internal ViewportSelection? DescribeSelection()
    {
        if (selection is null) return null;
        // Membership is recomputed from the audit sources on every call: fully contained members,
        // boundary-excluded entries and unlocatable handles.
        var scope = DrawingQualification.Select(audit.Sources, selection);
        return new(WorldRectangle.FromArray(selection),
            [.. scope.Members.Select(s => s.Handle)], scope.BoundaryExcluded,
            [.. scope.Unlocatable.Select(s => s.Handle)])
        { AssociationIssues = scope.AssociationIssues };
    }

    internal ViewportEntity EntityInfo(string handle)
    {
        // The handle is matched ignoring case. Single throws when no source or more than one
        // source matches.
        var source = audit.Sources.Single(s => s.Handle.Equals(
            handle, StringComparison.OrdinalIgnoreCase));
        if (source.Fact is null)
            throw new InvalidDataException("该预览对象没有可定位的原生事实：" + handle);
        return new(source.Handle, source.Type, source.Layer, source.AlbeDorId);
    }

    internal void BindRows(ViewportRow[] rows, WorldRectangle bounds, string[] members)
    {
        // The members passed in must equal, ignoring case, the set of sources fully contained in
        // `bounds` today, or the rows are refused.
        var scope = DrawingQualification.Select(audit.Sources, bounds.ToArray());
        scope.RequireAssociation(members);
        var actual = scope.Members.Select(s => s.Handle)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!actual.SetEquals(members)) throw new InvalidDataException("历史报告成员与当前完整包含对象不同。");
        // Line IDs must be unique and non-blank across the rows.
        if (rows.Select(row => row.LineId).Distinct().Count() != rows.Length ||
            rows.Any(row => string.IsNullOrWhiteSpace(row.LineId)))
            throw new InvalidDataException("Unknown/duplicate line IDs.");
        foreach (var row in rows)
        {
            WorldRectangle.FromArray(row.Bounds.ToArray());
            // A row passes only when its candidate handles are distinct ignoring case and every
            // one is a contained member.
            if (row.CandidateHandles.Distinct(StringComparer.OrdinalIgnoreCase).Count() == row.CandidateHandles.Length &&
                !row.CandidateHandles.Any(handle => !actual.Contains(handle)))
                continue;
            throw new InvalidDataException("Report row candidate is outside bound members.");
        }
        // Rows are stored with copied candidate arrays, so later edits to the caller's arrays do
        // not change the bound rows.
        boundRows = [.. rows.Select(row => row with
        {
            CandidateHandles = row.CandidateHandles.ToArray()
        })];
    }

    internal string[] HitRows(double x, double y)
    {
        var point = Transform().PixelToCad(x, y);
        // The hit tolerance is 3 pixels converted to CAD units. At 10 px per unit, a click up to
        // 0.3 units outside a row's bounds still hits it.
        var tolerance = 3 / DisplayScale();
        return [.. boundRows.Where(row =>
            point[0] >= row.Bounds.MinX - tolerance && point[0] <= row.Bounds.MaxX + tolerance &&
            point[1] >= row.Bounds.MinY - tolerance && point[1] <= row.Bounds.MaxY + tolerance)
            .Select(row => row.LineId)];
    }

    internal void FocusRow(string lineId, bool zoom)
    {
        var row = boundRows.SingleOrDefault(item => item.LineId == lineId)
            ?? throw new InvalidDataException("未知或未绑定文字行。");
        double[]? target = null;
        if (zoom)
        {
            // The zoom margin is 1.5 times the row height, with the height floored at 0.1: a row 2
            // units tall gets 3 units on every side. An unframeable target throws before any state
            // changes.
            var height = Math.Max(row.Bounds.MaxY - row.Bounds.MinY, .1);
            // Keep the short source line visible without simulating repeated
            // zoom steps. PreviewRange still rejects non-representable frames.
            var margin = height * 1.5;
            target = [row.Bounds.MinX - margin, row.Bounds.MinY - margin,
                row.Bounds.MaxX + margin, row.Bounds.MaxY + margin];
            if (!PreviewRange.CanRender(target, ViewWidth, ViewHeight))
                throw new ArgumentException("Focused row cannot be framed by this viewport.");
        }
        var transform = target is null ? Transform()
            : new ViewportTransform(
                WorldRectangle.FromArray(target),
                Math.Max(1, ViewWidth), Math.Max(1, ViewHeight));
        transform.CadToPixel(row.Bounds.MinX, row.Bounds.MinY);
        transform.CadToPixel(row.Bounds.MaxX, row.Bounds.MaxY);
        focusedLineBounds = row.Bounds.ToArray();
        // Highlight records the candidates in pickedHandles and clears the model-object selection.
        // The next line empties pickedHandles again while the highlight flags stay set.
        Highlight(row.CandidateHandles);
        pickedHandles = [];
        if (target is not null) view = target;
        glControl.Invalidate();
    }

    internal void ClearOverlay(bool invalidateRows)
    {
        focusedLineBounds = null;
        Highlight([]);
        if (invalidateRows) boundRows = [];
        glControl.Invalidate();
    }

    internal void FitOverview()
    {
        // Copies are assigned so later edits to `view` cannot alter the overview.
        view = [.. overview];
        glControl.Invalidate();
    }

    internal void FitInitial()
    {
        // A copy again, so that navigation cannot change the configured window.
        view = [.. report.Options.Window];
        glControl.Invalidate();
    }

    internal double[] WorldToPixel(double x, double y) => Transform().CadToPixel(x, y);
    internal int Dpi => glControl.DeviceDpi;

    internal WorldRectangle CurrentBounds
    {
        get
        {
            // Pixel (0,0) is the top-left corner and (width,height) the bottom-right.
            var transform = Transform();
            var min = transform.PixelToCad(0, 0);
            var max = transform.PixelToCad(ViewWidth, ViewHeight);
            // The constructor receives (left, bottom, right, top): bottom comes from the
            // bottom-right corner and top from the top-left corner.
            return new(min[0], max[1], max[0], min[1]);
        }
    }

    internal event Action<PreviewObjectId[]>? ObjectSelectionChanged;
    internal event Action<PreviewLayerInfo[]>? LayersChanged;
    /// <summary>
    /// Stored selection ids are mapped to public object ids through the model index on each read.
    /// </summary>
    internal PreviewObjectId[] SelectedObjects =>
        [.. viewState.SelectedObjects.Select(modelIndex.Id)];

    internal PreviewObjectInfo GetObjectInfo(PreviewObjectId id) =>
        modelIndex.GetInfo(id, VisibleObjectSet);

    internal PreviewLayerInfo[] GetLayers() => viewState.GetLayers();

    internal PreviewSearchHit[] SearchText(string query, bool includeHidden = false,
        string? layer = null)
    {
        // An unknown layer name is refused before the search runs.
        if (layer is not null && !viewState.Layers.ContainsKey(layer))
            throw new ArgumentException("未知图层：" + layer, nameof(layer));
        return modelIndex.Search(query, includeHidden, layer, viewState.Layers,
            VisibleObjectSet);
    }

    /// <summary>
    /// Built anew on each access, so it always reflects whichever scene is current after a
    /// replacement.
    /// </summary>
    private IReadOnlySet<long> VisibleObjectSet => new ReadOnlySetView<long>(content.VisibleObjects);

    internal PreviewObjectId[] HitObjects(double x, double y)
    {
        if (!PreviewCompatibility.IsFinite(x) || !PreviewCompatibility.IsFinite(y))
            throw new ArgumentException("拾取坐标必须有限。");
        // Non-finite coordinates are refused. Picked primitives without a model owner are dropped,
        // and owners are deduplicated in pick order.
        return [.. PickPrimitives(x, y, view, ViewWidth, ViewHeight)
            .Where(content.ModelOwners.ContainsKey)
            .Select(primitive => content.ModelOwners[primitive])
            .Distinct()
            .Select(modelIndex.Id)];
    }

    internal void SetObjectSelection(IEnumerable<PreviewObjectId> ids)
    {
        PreviewCompatibility.ThrowIfNull(ids, nameof(ids));
        // Ids are resolved through the index and deduplicated. If any of them has no visible
        // primitive, the call throws before any state changes.
        var next = ids.Select(modelIndex.Require).Distinct().ToArray();
        if (next.Any(id => !content.VisibleObjects.Contains(id)))
            throw new InvalidOperationException("对象当前没有可见图形，请先显示其图层；仍可通过 GetObjectInfo 查看属性。");
        // The change test depends on order, so the same ids in a different order still raise
        // ObjectSelectionChanged.
        var changed = !viewState.SelectedObjects.SequenceEqual(next);
        viewState.SelectedObjects = next;
        pickedHandles = [];
        focusedLineBounds = null;
        // Every primitive owned by a selected object is highlighted and every other owned
        // primitive is cleared, each recoloured for the current background.
        ++selectionEpoch;
        var selected = next.ToHashSet();
        foreach (var (primitive, owner) in content.ModelOwners)
        {
            primitive.IsHighLight = selected.Contains(owner);
            SetHighlightColor(primitive, report.Options);
        }
        glControl.Invalidate();
        if (changed) ObjectSelectionChanged?.Invoke(SelectedObjects);
    }

    internal void SelectObjectAt(double x, double y, bool toggle)
    {
        // Only the first hit counts. Without toggle, an empty hit clears the selection.
        var hit = HitObjects(x, y).Take(1).ToArray();
        if (!toggle)
        {
            SetObjectSelection(hit);
            return;
        }
        // With toggle, clicking empty space keeps the selection. A hit on a selected object
        // removes it; any other hit is appended.
        if (hit.Length == 0) return;
        var current = SelectedObjects;
        SetObjectSelection(current.Contains(hit[0])
            ? current.Where(id => id != hit[0])
            : current.Append(hit[0]));
    }

    private void ClearModelSelection()
    {
        // Only the stored selection and its listeners are affected here; highlight flags are left
        // for the caller, such as Highlight, to reset.
        if (viewState.SelectedObjects.Length == 0) return;
        viewState.SelectedObjects = [];
        ObjectSelectionChanged?.Invoke([]);
    }

    internal void FocusObjects(IEnumerable<PreviewObjectId> ids)
    {
        PreviewCompatibility.ThrowIfNull(ids, nameof(ids));
        // Every object must be visible and have bounds, or the call throws before the view moves.
        // An empty id list leaves the view unchanged.
        var infos = ids.Distinct().Select(GetObjectInfo).ToArray();
        if (infos.Length == 0) return;
        if (infos.Any(info => !info.IsVisible))
            throw new InvalidOperationException("对象当前隐藏或没有可见图形，请先显示其图层。");
        if (infos.Any(info => info.Bounds is null))
            throw new InvalidOperationException("模型范围不可用，无法定位；仍可查看对象属性。");
        string? issue = null;
        // Any warning from PreviewRange.Fit aborts the focus instead of accepting an adjusted
        // frame.
        var bounds = PreviewRange.Fit([.. infos.Select(info => info.Bounds!.Value.ToArray())],
            warning => issue = warning, Math.Max(1, ViewWidth), Math.Max(1, ViewHeight));
        if (issue is not null) throw new InvalidOperationException(issue);
        // Padding is 10% of the larger side: bounds [0,0,100,40] become [-10,-10,110,50].
        var padding = Math.Max(bounds[2] - bounds[0], bounds[3] - bounds[1]) * .1;
        double[] padded = [bounds[0] - padding, bounds[1] - padding,
            bounds[2] + padding, bounds[3] + padding];
        // If the padded frame cannot be rendered, the unpadded bounds are used.
        view = PreviewRange.CanRender(padded, ViewWidth, ViewHeight) ? padded : bounds;
        glControl.Invalidate();
    }

    internal void SetLayerVisibility(IEnumerable<string> names, bool visible) =>
        UpdateLayers(viewState.Change(names, visible, false));

    internal void IsolateLayers(IEnumerable<string> names) =>
        UpdateLayers(viewState.Change(names, true, true));

    internal void ResetLayerVisibility() => UpdateLayers(viewState.InitialLayers());

    private void UpdateLayers(Dictionary<string, bool> next)
    {
        // When the requested map matches the current state for every layer, nothing is rebuilt and
        // no event fires.
        if (next.All(pair => viewState.Layers[pair.Key] == pair.Value)) return;
        // Build the full candidate before it becomes observable; a draw error
        // leaves the existing scene and caches untouched.
        ReplaceScene(report.Options, next, layersChanged: true);
        // Visible objects may have changed. Keep only selected objects that
        // still have drawable, bound primitives until the user re-selects them.
        var selected = viewState.SelectedObjects
            .Where(content.VisibleObjects.Contains).ToArray();
        var changed = !viewState.SelectedObjects.SequenceEqual(selected);
        viewState.SelectedObjects = selected;
        if (changed) ObjectSelectionChanged?.Invoke(SelectedObjects);
        LayersChanged?.Invoke(GetLayers());
    }

    private Dictionary<Object3D, SourceEntity> primitiveSources => content.Sources;

    /// <summary>
    /// Every primitive in each owner's subtree is mapped to that owner. An owner counts as visible
    /// once any of its geometry primitives has no hidden ancestor. Dictionary.Add throws if one
    /// primitive turns up under two owners.
    /// </summary>
    private void BindPrimitives(PreviewViewport.SceneContent drawing)
    {
        foreach (var pair in drawing.Objects)
            foreach (var root in pair.Value)
                root.traverse(primitive =>
                {
                    drawing.ModelOwners.Add(primitive, pair.Key);
                    if (primitive is IGeometry && PrimitiveVisible(primitive))
                        drawing.VisibleObjects.Add(pair.Key);
                });
        // Only sources with a draw id and a native fact are bound for picking; two sources
        // claiming one primitive is an error.
        foreach (var source in audit.Sources.Where(s => s.AlbeDorId.HasValue && s.Fact is not null))
            foreach (var root in drawing.Objects[source.AlbeDorId!.Value])
                root.traverse(primitive =>
                {
                    if (!drawing.Sources.TryAdd(primitive, source))
                        throw new InvalidDataException(
                            "A draw primitive belongs to multiple source entities.");
                });
    }

    /// <summary>
    /// Same framing as DrawView, plus an explicit world-matrix update, so raycasts use current
    /// camera matrices.
    /// </summary>
    private OrthographicCamera CreateCamera(double[] bounds, int width, int height)
    {
        var transform = new ViewportTransform(
            WorldRectangle.FromArray(bounds), width, height);
        transform.RequireRenderProjection();
        var camera = new OrthographicCamera(
            -transform.HalfWidthWorld, transform.HalfWidthWorld,
            transform.HalfHeightWorld, -transform.HalfHeightWorld, .01, 2000);
        camera.position.Set(transform.CenterX, transform.CenterY, 1000);
        camera.LookAt(new(camera.position.X, camera.position.Y, 0));
        camera.updateProjectionMatrix();
        camera.updateMatrixWorld(true);
        return camera;
    }

    // Deterministic CPU pick on the bound WCS-to-pixel transform used by the
    // current render.
    internal PickHit[] Pick(double x, double y, double[] bounds, int width, int height) =>
        Pick(x, y, bounds, width, height, out _);

    private PickHit[] Pick(double x, double y, double[] bounds, int width,
        int height, out int unboundHits)
    {
        // Each hit primitive walks up its parents to the nearest node bound to a source. Hits with
        // no bound ancestor are only counted.
        unboundHits = 0;
        var hits = new List<PickHit>();
        foreach (var primitive in PickPrimitives(x, y, bounds, width, height))
        {
            Object3D? current = primitive;
            while (current is not null && !primitiveSources.ContainsKey(current))
                current = current.parent;
            if (current is null)
            {
                ++unboundHits;
                continue;
            }
            var source = primitiveSources[current];
            hits.Add(new(source.Handle, source.AlbeDorId!.Value,
                primitive.uuid, primitive.GetType().Name));
        }
        // Hits are reduced to one per handle, keeping the first, and sorted ordinally, so equal
        // inputs give equal output order.
        return [.. hits.DistinctBy(hit => hit.Handle).OrderBy(hit => hit.Handle,
            StringComparer.Ordinal)];
    }

    private Object3D[] PickPrimitives(double x, double y, double[] bounds,
        int width, int height)
    {
        // A viewport without area picks nothing.
        if (width < 1 || height < 1) return [];
        // Pixels per CAD unit use the tighter axis: 800×600 pixels over 100×50 units gives min(8,
        // 12) = 8.
        var scale = Math.Min(width / (bounds[2] - bounds[0]),
            height / (bounds[3] - bounds[1]));
        var camera = CreateCamera(bounds, width, height);
        scene.updateMatrixWorld(true);
        // Wide-line materials receive the pick viewport size before the raycast, so their
        // pixel-based widths match that size.
        foreach (var root in drawObjects.Values.SelectMany(v => v))
            root.traverse(obj =>
            {
                if (obj is LineSegments2 wide)
                    wide.material.resolution.Set(width, height);
            });
        var ray = new Raycaster();
        // Pixels map to normalised device coordinates with y flipped: (400,150) in an 800×600 view
        // gives (0, 0.5).
        ray.setFromCamera(new(2 * x / width - 1, 1 - 2 * y / height), camera);
        // Plain lines get a threshold in CAD units: a 4 px tolerance at 8 px per unit becomes 0.5
        // units.
        ray._params.Line["threshold"] = report.Options.PickTolerancePixels / scale;
        ray._params.Line2 ??= [];
        // Wide lines get a threshold in pixels: twice the pick tolerance minus the stroke width.
        ray._params.Line2["threshold"] = report.Options.PickTolerancePixels * 2
            - PreviewStrokePixels;
        return [.. ray.intersectObjects(drawObjects.Values.SelectMany(v => v), true, null)
            .Select(hit => hit.target)
            .Where(PrimitiveVisible)];
    }

    private static bool PrimitiveVisible(Object3D primitive)
    {
        // A primitive counts as visible only when it and every ancestor are visible.
        for (var current = primitive; current is not null; current = current.parent)
            if (!current.visible) return false;
        return true;
    }

    private void Highlight(string[] handles)
    {
        // The model-object selection is cleared and every owned primitive unhighlighted before the
        // handle-based highlight is applied.
        ClearModelSelection();
        foreach (var primitive in content.ModelOwners.Keys) primitive.IsHighLight = false;
        pickedHandles = handles;
        ++selectionEpoch;
        var picked = handles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (primitive, source) in primitiveSources)
        {
            // Handles are compared ignoring case. Only primitives bound to a source are re-flagged
            // and recoloured.
            primitive.IsHighLight = picked.Contains(source.Handle);
            SetHighlightColor(primitive, report.Options);
        }
        glControl.Invalidate();
    }

    private static void SetHighlightColor(Object3D primitive, PreviewOptions options)
    {
        var background = PreviewOptions.ColorValue(options.Background);
        // The fixed highlight colour is used when it shows against the background. Otherwise black
        // or white is chosen by the background's foreground rule.
        if (PreviewColorRules.OverlayVisible(0x2563EB, background))
            primitive.HighLightColor = 0x2563EB;
        else if (PreviewColorRules.Foreground(background) == 0)
            primitive.HighLightColor = 0;
        else primitive.HighLightColor = 0xFFFFFF;
    }

    /// <summary>
    /// Forces full alpha onto the 24-bit RGB value. The result exceeds int.MaxValue, so the
    /// conversion has to be unchecked.
    /// </summary>
    internal Color BackgroundColor => Color.FromArgb(unchecked((int)(0xFF000000
        | PreviewOptions.ColorValue(report.Options.Background))));

    private ThreeJs4Net.WebGLRenderer CreateRenderer(PreviewOptions options)
    {
        // The renderer starts on a 64×64 canvas; DrawView resizes it to the control before each
        // frame.
        var renderer = new ThreeJs4Net.WebGLRenderer(
            new RenderCanvas(new GraphicsContext(() => IsCurrent)).Set(64, 64));
        try
        {
            renderer.setClearColor(PreviewOptions.ColorValue(options.Background));
            return renderer;
        }
        catch (Exception ex)
        {
            // If configuring fails, the new renderer is disposed, any disposal failure is recorded
            // as secondary, and the original exception is rethrown.
            ProbeIo.PreserveSecondary(ex, report,
                "renderer_initialize_cleanup", renderer.dispose);
            throw;
        }
    }

    internal void SetBackgroundColor(Color color)
    {
        var rgb = PreviewColorRules.BackgroundRgb(color);
        // A background with the same RGB value triggers no rebuild.
        if (rgb == PreviewOptions.ColorValue(report.Options.Background)) return;
        // The rebuild keeps the current layer map and passes layersChanged false, so the stricter
        // primitive-count check applies.
        ReplaceScene(report.Options.WithBackground(rgb), viewState.Layers, false);
    }

    private void ReplaceScene(PreviewOptions options,
        Dictionary<string, bool> layers, bool layersChanged)
    {
        // The candidate scene is built without diagnostics, so the report's per-source records are
        // left unchanged.
        glControl.MakeCurrent();
        var candidate = BuildScene(sceneScale, options, false, layers);
        foreach (var error in candidate.Errors)
        {
            // A candidate error is tolerated only when the current scene already has the same
            // message for that key, or, on a layer change, when the initial load recorded the same
            // message. Any other error throws before anything is replaced.
            if ((!content.Errors.TryGetValue(error.Key, out var previousError)
                || previousError != error.Value) && !(layersChanged
                    && initialDrawErrors.TryGetValue(error.Key, out var knownError)
                    && knownError == error.Value))
                throw new InvalidOperationException(
                    $"视图更新时绘制失败，保留原视图：{error.Value}");
        }
        // A background update can only change appearance. Loss of drawable
        // geometry would relocate a source report rather than merely restyle it.
        foreach (var pair in content.Counts.Where(pair => pair.Value > 0 && !layersChanged))
            if (!candidate.Counts.TryGetValue(pair.Key, out var count) || count == 0)
                throw new InvalidOperationException(
                    $"背景切换后对象没有绘图内容，保留原背景：{pair.Key.Id}");
        // The candidate is bound first, and each owner highlighted in the current scene is
        // highlighted again in the candidate.
        BindPrimitives(candidate);
        var picked = content.ModelOwners.Where(pair => pair.Key.IsHighLight)
            .Select(pair => pair.Value).ToHashSet();
        foreach (var pair in candidate.ModelOwners)
        {
            pair.Key.IsHighLight = picked.Contains(pair.Value);
            SetHighlightColor(pair.Key, options);
        }

        // Serialize complete candidates and restore both them and the renderer
        // if the replacement cannot be rendered atomically.
        var previous = content;
        // The old renderer is disposed and a new one created, so the new clear colour takes
        // effect. Its highlight clones are released first while the context is current.
        var previousOptions = report.Options;
        try
        {
            var previousRenderer = renderer;
            ReleaseHighlightMaterials(previous);
            renderer = null;
            previousRenderer?.dispose();
            renderer = CreateRenderer(options);
            content = candidate;
            report.Options = options;
            DrawView();
        }
        catch (Exception ex)
        {
            // On failure the previous content and options return, the candidate's clones and the
            // failed renderer are released, and a renderer for the old options is rebuilt and
            // drawn. Each cleanup failure is recorded as secondary before the original is
            // rethrown.
            content = previous;
            report.Options = previousOptions;
            ProbeIo.PreserveSecondary(ex, report, "highlight_cleanup",
                () => ReleaseHighlightMaterials(candidate));
            ProbeIo.PreserveSecondary(ex, report,
                "background_renderer_cleanup", () => renderer?.dispose());
            renderer = null;
            ProbeIo.PreserveSecondary(ex, report, "background_restore", () =>
            {
                renderer = CreateRenderer(previousOptions);
                DrawView();
            });
            throw;
        }
        // The layer map is committed only after the new scene has drawn successfully.
        viewState.Layers = layers;
        glControl.Invalidate();
        return;
    }

    private SceneContent BuildScene(double pixelsPerUnit, PreviewOptions options,
        bool recordDiagnostics,
        IReadOnlyDictionary<string, bool>? layers = null)
    {
        // Callers that pass no layer map get the current layer state.
        layers ??= viewState.Layers;
        var drawing = new SceneContent();
        var g = drawing.Scene;
        var drawObjects = drawing.Objects;
        var blockDefinitions = new Dictionary<BlockRenderKey, Object3D[]>();
        var instanceSpaces = new Dictionary<long, ElementSpace>();
        // Walks every element reachable through container references once by reference, looking
        // for dynamic block instances whose container is not an LcBlock.
        var elements = new Stack<LcElement>(audit.Elements);
        var visited = new HashSet<LcElement>(ReferenceEqualityComparer.Instance);
        while (elements.TryPop(out var element))
        {
            if (!visited.Add(element)) continue;
            if (element is not LcContainerRef containerRef) continue;
            try
            {
                if (containerRef.Container is not { } container) continue;
                // Such an instance's container is filed under the instance id, so DrawDefinition
                // draws that body instead of the document block.
                if (containerRef is LcBlockRef { IsDynamicBlock: true }
                    and not ({ Container: LcBlock }))
                    instanceSpaces.Add(containerRef.Id, container);
                foreach (var child in container.Elements) elements.Push(child);
            }
            catch (Exception)
            {
                // Native corruption has already been recorded by fact capture;
                // preserve the selected pages instead of aborting every render.
            }
        }
        var canvas = new AffineBlockCanvas(blockDefinitions)
        {
            TextOptions = options
        };
        // The canvas size matches the 2600×1900 reference used for sceneScale.
        canvas.Resize(2600, 1900);
        // Physical pixels per CAD unit keep repeated blocks smooth even when the
        // report view is zoomed in.
        canvas.ReScale(1 / pixelsPerUnit, pixelsPerUnit);
        HatchToolsApi.set_pixel_density(pixelsPerUnit, pixelsPerUnit);
        canvas.GetTextStyle = documentRuntime.GetTextStyle;
        var drawingBlocks = new HashSet<long>();
        canvas.DrawDefinition = key =>
        {
            var definitionId = key.DefinitionId;
            // Drawing a definition that is already being drawn, or going past 64 nested
            // definitions, throws.
            if (drawingBlocks.Count >= 64 || !drawingBlocks.Add(definitionId))
                throw new InvalidDataException(
                    $"Recursive/excessively deep block definition: {definitionId}");
            try
            {
                var context = key.Context;
                // Each definition is drawn on its own canvas, which shares the block cache and the
                // recursive drawer and copies the outer canvas state.
                var definitionCanvas = new AffineBlockCanvas(blockDefinitions)
                {
                    DrawDefinition = canvas.DrawDefinition,
                    TextOptions = canvas.TextOptions
                };
                definitionCanvas.Copy(canvas);
                var objects = new List<Object3D>();
                var blockSpace = instanceSpaces.TryGetValue(definitionId, out var instanceSpace)
                    ? instanceSpace : document.Blocks[definitionId];
                foreach (var element in blockSpace.Elements)
                {
                    try
                    {
                        // Definition children are checked against the context layer. A hidden
                        // child is skipped, and a failing child records an error under (id,
                        // context) without stopping its siblings.
                        if (!PreviewViewState.IsVisible(element, context.LayerName,
                            true, layers))
                            continue;
                        if (element.RtAction is not ElementAction action)
                            throw new NotSupportedException(
                                $"No AlbeDor draw action for {element.GetType().Name}");
                        action.SetViewport(editor.ActiveViewportRt);
                        definitionCanvas.SetElement(element, context, true);
                        DrawElement(action, definitionCanvas, element, context,
                            true, drawing.Counts, drawing.Errors, layers);
                        var renderObjects = definitionCanvas.GetRenderObjs()
                            .Values.SelectMany(values => values).ToArray();
                        var prepared = renderObjects.ToObject3DArr();
                        PrepareRenderObjects(prepared, element is LcHatch);
                        // Tagging each root with its element id lets WithDiagnosticElement isolate
                        // a child inside a block.
                        foreach (var item in prepared) item.userData["DwgPreviewElementId"] = element.Id;
                        objects.AddRange(prepared);
                        drawing.Counts[(element.Id, context)] = renderObjects.Length;
                    }
                    catch (Exception ex)
                    {
                        drawing.Errors[(element.Id, context)] = $"{ex.GetType().Name}: {ex.Message}";
                    }
                    finally { definitionCanvas.Clear(); }
                }
                return [.. objects];
            }
            finally { drawingBlocks.Remove(definitionId); }
        };
        // Entries can share an object. Draw each native object once; the exact
        // native parent/child chain supplies its block-path and style context.
        var sources = audit.Sources.Where(s => s.AlbeDorId.HasValue)
            .ToDictionary(s => s.AlbeDorId!.Value);
        // Every element gets an entry in drawObjects, an empty array when it is hidden or fails,
        // so later lookups by id find it.
        foreach (var element in audit.Elements)
        {
            var source = sources[element.Id];
            drawObjects[element.Id] = [];
            try
            {
                if (recordDiagnostics)
                {
                    source.Renderable = element.Renderable;
                    source.Visible = element.GetVisible();
                    source.DrawAction = element.RtAction?.GetType().FullName;
                }
                // Top-level visibility is checked against layer "0". Hidden elements are counted
                // and noted only on the diagnostic pass.
                if (!PreviewViewState.IsVisible(element, "0", false, layers))
                {
                    if (recordDiagnostics)
                    {
                        ++report.HiddenElements;
                        source.PreviewIssues.Add(
                            "Object is hidden by its visibility or layer state");
                    }
                    continue;
                }
                var action = element.RtAction as ElementAction
                    ?? throw new NotSupportedException(
                        $"No AlbeDor draw action for {element.GetType().Name}");
                action.SetViewport(editor.ActiveViewportRt);
                canvas.SetElement(element, BlockLineTypeContext.Default, false);
                DrawElement(action, canvas, element, BlockLineTypeContext.Default,
                    false, drawing.Counts, drawing.Errors, layers);
                var renderObjects = canvas.GetRenderObjs().Values.SelectMany(values => values).ToArray();
                // An element that produced no primitives is reported unless it is a zero-area
                // hatch.
                if (recordDiagnostics && renderObjects.Length == 0 && !source.ZeroAreaHatch)
                {
                    report.EmptyDrawElements.Add(element.Id.ToString());
                    source.PreviewIssues.Add("No draw primitives");
                    if (element is LcHatch hatch)
                    {
                        // Preserve the hatch fact for native diagnosis, while
                        // continuing to draw every other visible object.
                        report.HatchDiagnostics.Add(new
                        {
                            ElementId = element.Id,
                            Pattern = hatch.Pattern.Name,
                            Fill = hatch.Pattern.Fill.ToString(),
                            Loops = hatch.BoundaryLoops.numLoops(),
                            Curves = hatch.HatchCurves?.Count,
                            Action = action.GetType().FullName
                        });
                    }
                }
                var prepared = renderObjects.ToObject3DArr();
                PrepareRenderObjects(prepared, element is LcHatch);
                if (recordDiagnostics) source.PrimitiveCount = renderObjects.Length;
                drawing.Counts[(element.Id, BlockLineTypeContext.Default)] = renderObjects.Length;
                drawObjects[element.Id] = prepared;
                g.Add(prepared);
                if (recordDiagnostics)
                    report.DrawObjectCount += renderObjects.Length;
            }
            catch (Exception ex)
            {
                drawing.Errors[(element.Id, BlockLineTypeContext.Default)]
                        = $"{ex.GetType().Name}: {ex.Message}";
                if (recordDiagnostics)
                    source.PreviewIssues.Add($"Drawing failed: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Clearing in finally gives the next element an empty canvas even after a failure.
                // Diagnostics are recorded for each element whatever the outcome.
                canvas.Clear();
                if (recordDiagnostics)
                    RecordDrawDetails(element, source, drawing.Counts, drawing.Errors);
            }
        }
        // The number of cached block render variants is reported as BlockVariants.
        drawing.BlockVariants = blockDefinitions.Count;
        return drawing;
    }

    private void DrawElement(ElementAction action, AffineBlockCanvas canvas,
        LcElement element, BlockLineTypeContext parentContext, bool inside,
        Dictionary<(long Id, BlockLineTypeContext Context), int> counts,
        Dictionary<(long Id, BlockLineTypeContext Context), string> errors,
        IReadOnlyDictionary<string, bool> layers)
    {
        // The core drawing runs inside the colour context's Draw call for this element, using the
        // canvas text options.
        canvas.DrawContext.Colors.Draw(element, inside, () =>
            DrawElementCore(action, canvas, element, parentContext, inside, counts, errors, layers),
            canvas.TextOptions);
    }

    private void DrawElementCore(ElementAction action, AffineBlockCanvas canvas,
        LcElement element, BlockLineTypeContext parentContext, bool inside,
        Dictionary<(long Id, BlockLineTypeContext Context), int> counts,
        Dictionary<(long Id, BlockLineTypeContext Context), string> errors,
        IReadOnlyDictionary<string, bool> layers)
    {
        // Elements are dispatched in this order: MText display lines, block references with
        // attributes, dynamic instances, hatches, then everything else through the element's own
        // action.
        if (element is CadPreviewMText mtext)
        {
            // The generic MText action draws its fallback rectangle. Its lines
            // live in native MTEXT state, so draw them as preview-only children.
            try
            {
                // Each display line takes the MText's style and colour kind, is drawn on a forked
                // canvas, and is tagged with its own id before joining the parent canvas.
                foreach (var line in mtext.DisplayLines)
                {
                    line.CopyStyle(mtext);
                    CadColorHints.Set(line, canvas.DrawContext.Colors.Element.Kind);
                    var lineCanvas = canvas.Fork();
                    try
                    {
                        var lineAction = line.RtAction as ElementAction
                            ?? throw new NotSupportedException(
                                "No SDK text action for MTEXT display line.");
                        lineAction.SetViewport(editor.ActiveViewportRt);
                        lineCanvas.SetElement(line, parentContext, inside);
                        lineCanvas.DrawContext.Colors.Draw(line, inside,
                            () => lineAction.Draw(lineCanvas, line, new Vector2()),
                            lineCanvas.TextOptions);
                        var rendered = lineCanvas.GetRenderObjs().Values
                            .SelectMany(values => values).ToArray();
                        var prepared = rendered.ToObject3DArr();
                        PrepareRenderObjects(prepared, false);
                        foreach (var item in prepared) item.userData["DwgPreviewElementId"] = line.Id;
                        canvas.AddPrepared(prepared);
                    }
                    finally { lineCanvas.Clear(); }
                }
            }
            finally
            {
                // The line child owned the shared draw context while it drew.
                // Restore the MTEXT above before the SDK reads transparency/layer.
                canvas.SetElement(element, parentContext, inside);
            }
            return;
        }

        if (element is LcBlockRef block && block.AttributeCollection.Count > 0)
        {
            // The draw context is taken before the body draws and then serves as the parent
            // context for every attribute.
            var context = canvas.DrawContext;
            var attributes = block.AttributeCollection;
            // Attributes are detached while the body draws and restored in finally, so they are
            // drawn only once, separately below.
            block.AttributeCollection = [];
            try { DrawBlockBody(action, canvas, block); }
            finally { block.AttributeCollection = attributes; }
            foreach (var attribute in attributes)
            {
                var attributeCanvas = canvas.Fork();
                try
                {
                    // The count starts at zero, so an attribute hidden by the visibility check
                    // still reports zero primitives.
                    counts[(attribute.Id, context)] = 0;
                    if (!PreviewViewState.IsVisible(attribute, context.LayerName, true, layers))
                        continue;
                    var attributeAction = attribute.RtAction as ElementAction
                        ?? throw new NotSupportedException("No attribute draw action.");
                    attributeAction.SetViewport(editor.ActiveViewportRt);
                    attributeCanvas.SetElement(attribute, context, true);
                    attributeCanvas.DrawContext.Colors.Draw(attribute, true,
                        () => attributeAction.Draw(attributeCanvas, attribute, new Vector2()),
                        attributeCanvas.TextOptions);
                    var renderObjects = attributeCanvas.GetRenderObjs()
                        .Values.SelectMany(values => values).ToArray();
                    var prepared = renderObjects.ToObject3DArr();
                    PrepareRenderObjects(prepared, false);
                    foreach (var item in prepared) item.userData["DwgPreviewElementId"] = attribute.Id;
                    canvas.AddPrepared(prepared);
                    counts[(attribute.Id, context)] = renderObjects.Length;
                }
                catch (Exception ex)
                {
                    errors[(attribute.Id, context)] = ex.GetType().Name + ": " + ex.Message;
                }
                finally { attributeCanvas.Clear(); }
            }
            return;
        }
        if (element is LcBlockRef { IsDynamicBlock: true } instance
            and not ({ Container: LcBlock }))
        {
            DrawBlockBody(action, canvas, instance);
        }
        else if (element is LcHatch hatch)
        {
            // Hatches are drawn inside HatchPatternDrawing.WithEvaluationPattern.
            HatchPatternDrawing.WithEvaluationPattern(hatch, () =>
                action.Draw(canvas, hatch, new Vector2()));
        }
        else action.Draw(canvas, element, new Vector2());
    }

    // A dynamic block instance's geometry is its temporary body space. Drawing
    // its BlockRef with ActionDraw would feed that BlockRef a second time as a
    // nested BlockRef action, bypassing the entry to body transform.
    private static void DrawBlockBody(ElementAction action, AffineBlockCanvas canvas,
        LcBlockRef block)
    {
        if (block.IsDynamicBlock && block.Container is not LcBlock
            && block.Container is { } body)
        {
            // The dynamic body is drawn as a container reference with the instance id and matrix.
            // Every other block goes through its action.
            canvas.DrawContainerRef(block.Id, block.Matrix);
            return;
        }
        action.Draw(canvas, block, new Vector2());
    }

    private static void RecordDrawDetails(LcElement root, SourceEntity source,
        Dictionary<(long Id, BlockLineTypeContext Context), int> counts,
        Dictionary<(long Id, BlockLineTypeContext Context), string> errors)
    {
        // Rebuilds the per-source draw details as a tree walk. Paths look like "12/34" for child
        // 34 of root 12, and "12/attribute:56" for attributes.
        source.DrawDetails.Clear();
        var path = new HashSet<long>();
        void Visit(LcElement element, string reference,
            Matrix3 parent, BlockLineTypeContext parentContext, bool inside)
        {
            var key = (element.Id, parentContext);
            // The current path guards against recursion and caps depth at 64. Removal in finally
            // lets the same element appear again under a different branch.
            if (path.Count >= 64 || !path.Add(element.Id))
            {
                source.PreviewIssues.Add("Recursive/excessively deep block path: " + reference);
                return;
            }
            var drawAction = default(string);
            var renderable = false;
            var visible = false;
            double[]? matrix = null;
            var detailIndex = source.DrawDetails.Count;
            try
            {
                // Container references multiply their matrix onto the parent's. Attributes are
                // visited with the parent matrix and not the block's.
                var current = element is LcContainerRef transform ? parent * transform.Matrix : parent;
                matrix = current.Elements.ToArray();
                renderable = element.Renderable;
                visible = element.GetVisible();
                drawAction = element.RtAction?.GetType().FullName;
                var context = BlockLineTypeContext.Resolve(element, parentContext,
                    inside, source.PreviewIssues);
                var patternIssue = PolylinePatternHints.DisplayIssue(element,
                    context.ElementType);
                if (patternIssue is not null)
                    source.PreviewIssues.Add($"{reference}: {patternIssue}");
                errors.TryGetValue(key, out var error);
                // Counts and errors are looked up under (element id, parent context), the same
                // keys BuildScene and DrawElementCore wrote.
                source.DrawDetails.Add(new(reference, element.GetType().Name,
                    drawAction, renderable, visible,
                    counts.TryGetValue(key, out var count) ? count : null,
                    matrix, error, element is LcText text ? text.TextString : null));
                if (error is not null)
                    source.PreviewIssues.Add($"{reference}: {error}");
                if (element is LcContainerRef { Container: { } container })
                    foreach (var child in container.Elements)
                        Visit(child, $"{reference}/{child.Id}", current, context, true);
                if (element is LcBlockRef blockRef)
                    foreach (var attribute in blockRef.AttributeCollection)
                        Visit(attribute, $"{reference}/attribute:{attribute.Id}",
                            parent, context, true);
            }
            catch (Exception ex)
            {
                var issue = "Draw diagnostics failed: " + ex.GetType().Name + ": " + ex.Message;
                source.PreviewIssues.Add($"{reference}: {issue}");
                // If the detail for this element was already added, its error is patched in place.
                // Otherwise a new detail carrying the failure is appended.
                if (source.DrawDetails.Count > detailIndex
                    && source.DrawDetails[detailIndex].Path == reference)
                    source.DrawDetails[detailIndex] = source.DrawDetails[detailIndex] with { Error = issue };
                else source.DrawDetails.Add(
                    new(reference, element.GetType().Name, drawAction, renderable,
                        visible, counts.TryGetValue(key, out var count) ? count : null,
                        matrix, issue, null));
            }
            finally { path.Remove(element.Id); }
        }
        Visit(root, root.Id.ToString(), new(), BlockLineTypeContext.Default, false);
    }

    private void RenderHighlightedView(ThreeJs4Net.Camera camera)
    {
        var replacements = new List<(IMaterialObject, ListEx<Material?>)>();
        try
        {
            // Only highlighted primitives that are currently visible and have materials are
            // swapped.
            foreach (Object3D primitive in content.ModelOwners.Keys
                .Where(obj => obj.IsHighLight && PrimitiveVisible(obj)))
            {
                if (primitive is not IMaterialObject material) continue;
                var original = material.getMaterials();
                var highlight = new ListEx<Material?>();
                foreach (var source in original)
                {
                    if (source is null) { highlight.Add(null); continue; }
                    // Clones are cached by original material reference, so later frames reuse
                    // them. A clone keeps the colour it was created with until the cache is
                    // released.
                    if (!content.HighlightMaterials.TryGetValue(source, out var replacement))
                    {
                        replacement = source is LineMaterial
                            ? new LineMaterial().Copy(source) : source.clone();
                        var color = new global::AlbeDor.MathLib.Color(primitive.HighLightColor);
                        replacement.color = color;
                        replacement.vertexColors = false;
                        // Shader materials also get their diffuse uniform set, because the colour
                        // property alone may not reach the shader.
                        if (replacement is ShaderMaterial shader && shader.uniforms.diffuse is not null)
                            shader.uniforms.diffuse.value = color;
                        content.HighlightMaterials.Add(source, replacement);
                    }
                    highlight.Add(replacement);
                }
                replacements.Add((material, original));
                material.setMaterials(highlight);
            }
            renderer!.render(scene, camera, true);
        }
        finally
        {
            // The originals are restored in finally, so a failed render leaves no highlight
            // material attached.
            foreach (var pair in replacements) pair.Item1.setMaterials(pair.Item2);
        }
    }

    private static void ReleaseHighlightMaterials(SceneContent drawing)
    {
        // Called whenever a scene is replaced, rolled back or disposed.
        foreach (var material in drawing.HighlightMaterials.Values) material.dispose();
        drawing.HighlightMaterials.Clear();
    }

    private void PrepareRenderObjects(Object3D[] roots, bool hatchPoints = false)
    {
        foreach (var root in roots)
        {
            try
            {
                // ActionDraw can return a subtree.
                root.traverse(obj =>
                {
                    // Every material object needs at least one slot, and geometry objects must
                    // have geometry.
                    if (obj is IMaterialObject material)
                    {
                        var materials = material.getMaterials();
                        if (materials is null || materials.Count == 0)
                            throw new InvalidDataException($"{obj.type} has no material slots");
                        var geometry = (obj as IGeometry)?.getGeometry();
                        if (obj is IGeometry && geometry is null)
                            throw new InvalidDataException($"{obj.type} has no geometry");
                        // For multi-material or single-group geometry, every group has to index an
                        // existing slot; otherwise the first slot must hold a material.
                        if ((material.isMultiMaterial()
                            || geometry?.groups.Count == 1) && geometry is not null)
                        {
                            foreach (var group in geometry.groups)
                                if (group.MaterialIndex < 0
                                    || group.MaterialIndex >= materials.Count)
                                    throw new InvalidDataException(
                                        $"{obj.type} references missing material slot {group.MaterialIndex}");
                        }
                        else if (materials[0] is null)
                            throw new InvalidDataException($"{obj.type} has no material");
                    }
                    if (obj is Points points && points.material is { } pointMaterial && hatchPoints)
                    {
                        // Cloning before resizing means a point material shared with other objects
                        // keeps its own size.
                        pointMaterial = (PointsMaterial)pointMaterial.clone();
                        points.material = pointMaterial;
                        // Hatch points are at least 1 pixel and do not shrink with distance.
                        pointMaterial.size = Math.Max(1, report.Options.LineWidth);
                        pointMaterial.sizeAttenuation = false;
                    }
                    if (obj is Line line && line.material is LineBasicMaterial basic)
                        basic.linewidth = report.Options.LineWidth;
                    if (obj is LineSegments2 renderLines)
                    {
                        if (renderLines.material is null)
                            throw new InvalidDataException($"{obj.type} has no wide-line material");
                        renderLines.material.linewidth = report.Options.LineWidth;
                    }
                });
            }
            catch (Exception ex)
            {
                // Any preparation failure is rethrown as InvalidDataException, with the original
                // kept as inner exception.
                throw new InvalidDataException(
                    "Render preparation failed: " + ex.GetType().Name + ": " + ex.Message, ex);
            }
        }
    }

    public void SendCommand(string cmdString) { }

    private double PreviewStrokePixels => report.Options.LineWidth;

    private Scene scene => content.Scene;
    private Dictionary<long, Object3D[]> drawObjects => content.Objects;
    internal AuditedDrawing DiagnosticDrawing => audit;
    internal int DiagnosticBlockVariantCount => content.BlockVariants;
    internal int DiagnosticHighlightedPrimitiveCount =>
        primitiveSources.Keys.Count(primitive => primitive.IsHighLight);

    internal void WithDiagnosticSource(string handle, Action capture)
    {
        // The handle is matched exactly here, case-sensitive.
        var id = audit.Sources.Single(item => item.Handle == handle).AlbeDorId
            ?? throw new InvalidDataException("No draw objects for source " + handle);
        if (!drawObjects.ContainsKey(id)) throw new InvalidDataException("No draw objects for source " + handle);
        // Only top-level roots are snapshotted. Roots of the chosen source keep their own
        // visibility, and all other roots are hidden until capture returns.
        var states = drawObjects.SelectMany(pair => pair.Value.Select(obj => (obj, obj.visible, pair.Key == id))).ToArray();
        try
        {
            // Keep hidden owners traversable: ancestor visibility conditions must
            // survive, while unrelated/nested visible siblings are suppressed.
            foreach (var (obj, visible, selected) in states) obj.visible = visible && selected;
            capture();
        }
        finally { foreach (var (obj, visible, _) in states) obj.visible = visible; }
    }

    internal void WithDiagnosticElement(string rootHandle, long elementId, Action capture)
    {
        var id = audit.Sources.Single(s => s.Handle == rootHandle).AlbeDorId
            ?? throw new InvalidDataException("No draw objects for source " + rootHandle);
        if (!drawObjects.TryGetValue(id, out var objects))
            throw new InvalidDataException("No draw objects for source " + rootHandle);
        var contains = new Dictionary<Object3D, bool>();
        // Matches nodes tagged with the element id by BuildScene or DrawElementCore.
        bool Match(Object3D obj) => obj.userData.TryGetValue("DwgPreviewElementId", out var value)
            && Convert.ToInt64(value) == elementId;
        bool Visit(Object3D obj)
        {
            var descendant = false;
            foreach (var child in obj.children) descendant |= Visit(child);
            // Each node records whether it or any descendant matches. If no root contains a match,
            // the call throws.
            return contains[obj] = Match(obj) | descendant;
        }
        foreach (var obj in objects) Visit(obj);
        if (!objects.Any(obj => contains[obj])) throw new InvalidDataException("No draw primitives for block element " + elementId);
        var states = contains.Keys.Select(obj => (obj, obj.visible)).ToArray();
        void HideForeign(Object3D obj, bool selectedParent)
        {
            // Nodes under a matching ancestor keep their visibility. Other nodes stay visible only
            // on a path down to a match.
            var selected = selectedParent || Match(obj);
            obj.visible &= selected || contains[obj];
            foreach (var child in obj.children) HideForeign(child, selected);
        }
        WithDiagnosticSource(rootHandle, () =>
        {
            try
            {
                foreach (var obj in objects) HideForeign(obj, false);
                capture();
            }
            finally { foreach (var (obj, visible) in states) obj.visible = visible; }
        });
    }

    /// <summary>
    /// Holds one generation of the rendered scene, so a rebuild can be prepared in full and swapped
    /// as a whole. Dictionaries keyed by Object3D or Material compare references.
    /// </summary>
    private sealed class SceneContent
    {
        internal Scene Scene { get; } = new();
        internal Dictionary<long, Object3D[]> Objects { get; } = [];
        internal Dictionary<Object3D, SourceEntity> Sources { get; } =
            new(ReferenceEqualityComparer.Instance);
        internal Dictionary<Object3D, long> ModelOwners { get; } =
            new(ReferenceEqualityComparer.Instance);
        internal HashSet<long> VisibleObjects { get; } = [];
        internal Dictionary<Material, Material> HighlightMaterials { get; } =
            new(ReferenceEqualityComparer.Instance);
        internal Dictionary<(long Id, BlockLineTypeContext Context), string> Errors { get; } = [];
        internal Dictionary<(long Id, BlockLineTypeContext Context), int> Counts { get; } = [];
        internal int BlockVariants { get; set; }
    }

    internal void RenderPng(string directory, string name, double[] bounds,
        int width, int padding)
    {
        var sources = audit.Sources.Where(s => s.AlbeDorId.HasValue)
            .ToDictionary(s => s.AlbeDorId!.Value);
        // Bounds are captured for every element and diagnostics saved before the page is chosen.
        foreach (var element in audit.Elements)
            DrawingBounds.Capture(element, sources[element.Id]);
        DrawingLoader.SaveDiagnostics(directory, audit, report);
        // Page scope: prefer finite containment. Fall back to converted fine
        // geometry for objects without finite native bounds.
        var qualified = DrawingQualification.Select(audit.Sources, bounds);
        var selectedIds = qualified.Members.Where(s => s.AlbeDorId.HasValue)
            .Select(s => s.AlbeDorId!.Value).ToHashSet();
        // Sources whose native bounds are not finite but whose converted bounds fit fully inside
        // the page are added to the page explicitly.
        var explicit_ = sources.Values.Where(source =>
            source.BoundsState != "finite" && source.ConvertedBoundsState == "finite" &&
            source.ConvertedBounds is { } box && box[0] >= bounds[0] &&
            box[1] >= bounds[1] && box[2] <= bounds[2] && box[3] <= bounds[3]).ToArray();
        selectedIds.UnionWith(explicit_.Select(source => source.AlbeDorId!.Value));
        // Only objects with visible primitives are rendered.
        selectedIds.IntersectWith(content.VisibleObjects);
        var qualifiedHandles = selectedIds.Select(id => sources[id].Handle).ToArray();
        // Qualified members without a draw id, or left out by the visibility filter, are reported
        // as unqualified.
        var unqualifiedHandles = qualified.Members
            .Where(source => !source.AlbeDorId.HasValue
                || !selectedIds.Contains(source.AlbeDorId.Value))
            .Select(source => source.Handle).ToArray();
        // Highlight flags are turned off while the image renders and switched back on in finally,
        // so the PNG shows ordinary colours.
        var highlighted = content.ModelOwners.Keys.Where(p => p.IsHighLight).ToArray();

        glControl.MakeCurrent();
        var page = new ImageTransform(bounds, width, padding);
        var scale = page.Scale;
        var height = page.Height;
        var imageScene = new ThreeJs4Net.Scene();
        // The image is rendered into an offscreen target sized to the page and read back while
        // that target is bound.
        var target = new ThreeJs4Net.WebGLRenderTarget(width, height);
        var imageCamera = new OrthographicCamera(
            -page.Projection.HalfWidthWorld, page.Projection.HalfWidthWorld,
            page.Projection.HalfHeightWorld, -page.Projection.HalfHeightWorld, .01, 2000);
        imageCamera.position.Set(page.Projection.CenterX, page.Projection.CenterY, 1000);
        imageCamera.LookAt(new(imageCamera.position.X, imageCamera.position.Y, 0));
        imageCamera.updateProjectionMatrix();
        try
        {
            foreach (var primitive in highlighted) primitive.IsHighLight = false;
            foreach (var id in selectedIds) imageScene.Add(drawObjects[id]);
            renderer!.setRenderTarget(target);
            renderer.render(imageScene, imageCamera, true);
            using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                GL.ReadPixels(0, 0, width, height, OpenTK.Graphics.OpenGL4.PixelFormat.Bgra,
                    PixelType.UnsignedByte, data.Scan0);
            }
            finally { bitmap.UnlockBits(data); }
            // The same vertical flip as the viewport capture turns OpenGL's bottom-up rows into
            // top-down order.
            bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            var output = Path.Combine(directory, name);
            bitmap.Save(output, ImageFormat.Png);
            // The PNG hash goes into both the scope manifest and the report image entry, so the
            // two can be matched.
            var sha = ProbeIo.Hash(output);
            var handles = qualified.Members.Select(s => s.Handle).ToArray();
            var scopeManifest = new
            {
                report.CopySha256,
                report.SourceFormat,
                report.SourceReferenceKind,
                containment = "complete_containment_wcs_xy",
                qualified_handles = handles,
                qualified.BoundaryExcluded,
                rendered_handles = qualifiedHandles,
                unqualified_visible_handles = unqualifiedHandles,
                explicitly_qualified_handles = explicit_
                    .Where(source => selectedIds.Contains(source.AlbeDorId!.Value))
                    .Select(source => source.Handle).ToArray(),
                unlocatable_handles = qualified.Unlocatable.Select(s => s.Handle).ToArray(),
                transform = page,
                png_sha256 = sha
            };
            // The manifest is named after the image, so "page1.png" gets "page1Scope.json", and
            // written indented with snake_case property names.
            File.WriteAllText(Path.Combine(directory,
                Path.GetFileNameWithoutExtension(name) + "Scope.json"),
                JsonSerializer.Serialize(scopeManifest, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                }));
            report.Images.Add(new
            {
                Name = name,
                Width = width,
                Height = height,
                Bounds = bounds,
                Scale = scale,
                QualifiedEntities = handles.Length,
                RenderedEntities = selectedIds.Count,
                BoundaryExcluded = qualified.BoundaryExcluded.Length,
                PngSha256 = sha
            });
        }
        finally
        {
            // Image diagnostics may exclude markers, but ordinary viewing must
            // remain interactive and retain entity highlights.
            foreach (var id in selectedIds) scene.Add(drawObjects[id]);
            // Rendering goes back to the default framebuffer before the offscreen target is
            // disposed, and the page objects are added back to the main scene.
            renderer!.setRenderTarget(null);
            target.dispose();
            foreach (var primitive in highlighted) primitive.IsHighLight = true;
        }
    }
}
