/*
 * Defines the inputs, previews, results and plans passed between viewport service steps, plus
 * ViewportNavigationReader, which works out which model area a floating viewport shows. Previews
 * and plans record the database's native pointer so a later step can refuse one made against
 * another database. Analyze opens its own read transaction, takes the viewport's nonrectangular
 * clip polyline or else its paper rectangle, maps each point into model display coordinates and
 * returns the center and size of their bounding box. Verify runs Analyze again and rejects the
 * plan if the layout, projection, clip or boundary changed since.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Layouts.Viewports.Calculation;
using Alrato.CAD.Kit.Layouts.Viewports.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Layouts.Viewports.Services;

/// <summary>
/// FromBoundary leaves Range null, and FromRange leaves BoundaryId as ObjectId.Null and refuses a
/// null range.
/// </summary>
public sealed class ViewportCreationInput
{
    public ObjectId BoundaryId { get; }
    public ViewportRange Range { get; }
    private ViewportCreationInput(ObjectId id, ViewportRange range) { BoundaryId = id; Range = range; }
    /// <summary>
    /// Range is left null here despite its non-nullable type, so readers must check BoundaryId
    /// before using Range.
    /// </summary>
    public static ViewportCreationInput FromBoundary(ObjectId id) => new(id, null!);
    public static ViewportCreationInput FromRange(ViewportRange range) => new(ObjectId.Null, range ?? throw new ArgumentNullException(nameof(range)));
}

public sealed class ViewportCreationPreview
{
    public string LayoutName { get; }
    public bool NewLayout { get; }
    public IReadOnlyList<ViewportPlacement> Placements { get; }
    public ViewportWriteOptions WriteOptions { get; }
    public ViewportCreateOptions Options { get; }
    /// <summary>
    /// Native pointer of the database the preview was built from, used to tell databases apart.
    /// </summary>
    internal IntPtr DatabaseIdentity { get; }
    internal ObjectId LayoutId { get; }
    internal ObjectId LayerId { get; }
    internal ViewportWitness Witness { get; }
    internal IReadOnlyList<ObjectId> ExistingMembers { get; }
    internal ViewportCreationPreview(Database db, string name, bool newLayout, ObjectId layoutId, ObjectId layerId, IReadOnlyList<ViewportPlacement> placements, ViewportCreateOptions options, ViewportWriteOptions write, ViewportWitness witness, IReadOnlyList<ObjectId> existing)
    { DatabaseIdentity = db.UnmanagedObject; LayoutName = name; NewLayout = newLayout; LayoutId = layoutId; LayerId = layerId; Placements = placements; Options = options; WriteOptions = write; Witness = witness; ExistingMembers = existing; }
}

public sealed class ViewportCreationResult
{
    public ObjectId LayoutId { get; }
    public IReadOnlyList<ObjectId> Viewports { get; }
    public IReadOnlyList<ObjectId> ClipEntities { get; }
    /// <summary>
    /// The sequences are copied into arrays, so later changes to the caller's collections do not
    /// show in the result.
    /// </summary>
    internal ViewportCreationResult(ObjectId layout, IEnumerable<ObjectId> viewports, IEnumerable<ObjectId> clips)
    { LayoutId = layout; Viewports = Array.AsReadOnly(viewports.ToArray()); ClipEntities = Array.AsReadOnly(clips.ToArray()); }
}

public sealed class ViewportEditPreview
{
    public ObjectId ViewportId { get; }
    public ViewportProjection Original { get; }
    public ViewportProjection Proposed { get; }
    internal IntPtr DatabaseIdentity { get; }
    internal ViewportWitness Witness { get; }
    internal ViewportWitness Preserved { get; }
    internal string ExpectedState { get; }
    internal double PaperTolerance { get; }
    internal string AnnotationState { get; }
    internal ViewportEditPreview(Database db, ObjectId id, ViewportProjection original, ViewportProjection proposed, ViewportWitness witness, ViewportWitness preserved, string expected, double tolerance, string annotation)
    { DatabaseIdentity = db.UnmanagedObject; ViewportId = id; Original = original; Proposed = proposed; Witness = witness; Preserved = preserved; ExpectedState = expected; PaperTolerance = tolerance; AnnotationState = annotation; }
}

public sealed class ViewportNavigationPlan
{
    public ObjectId ViewportId { get; }
    public ObjectId LayoutId { get; }
    public ViewportProjection Projection { get; }
    public ViewportPoint DisplayCenter { get; }
    public double ModelWidth { get; }
    public double ModelHeight { get; }
    internal IntPtr DatabaseIdentity { get; }
    internal ObjectId ClipId { get; }
    internal IReadOnlyList<ViewportPoint> Boundary { get; }
    /// <summary>
    /// Boundary is copied into a read-only array, so Verify compares against the points as they
    /// were at analysis time.
    /// </summary>
    internal ViewportNavigationPlan(Database db, ObjectId viewport, ObjectId layout, ViewportProjection projection, ObjectId clip, IEnumerable<ViewportPoint> boundary, ViewportPoint center, double width, double height)
    { DatabaseIdentity = db.UnmanagedObject; ViewportId = viewport; LayoutId = layout; Projection = projection; ClipId = clip; Boundary = Array.AsReadOnly(boundary.ToArray()); DisplayCenter = center; ModelWidth = width; ModelHeight = height; }
}

public sealed class ViewportNavigationReader
{
    public ViewportNavigationPlan Analyze(Database database, ObjectId viewportId)
    {
        // Called without write, so undo recording is not required, but an open outer transaction
        // is still refused; the transaction is disposed without a commit.
        ViewportCad.RequireDatabase(database);
        using var tr = database.TransactionManager.StartTransaction();
        var viewport = ViewportCad.RequireViewport(database, tr, viewportId);
        var projection = ViewportCad.Read(viewport);
        var owner = (BlockTableRecord)tr.GetObject(viewport.OwnerId, OpenMode.ForRead);
        // The clip entity counts only while nonrectangular clipping is on; otherwise the paper
        // rectangle is used.
        var clipId = viewport.NonRectClipOn ? viewport.NonRectClipEntityId : ObjectId.Null;
        IReadOnlyList<ViewportPoint> boundary;
        // requireModel is false because a clip polyline lives in the layout, and the owner check
        // then requires the same layout block as the viewport.
        if (!clipId.IsNull) { var source = ViewportCad.Boundary(database, tr, clipId, "视口裁剪", .001, false); if (((Entity)tr.GetObject(clipId, OpenMode.ForRead)).OwnerId != viewport.OwnerId) throw new InvalidOperationException("裁剪边界不属于目标布局。"); boundary = source.Points; }
        else boundary = new[]{ new ViewportPoint(projection.PaperCenter.X - projection.PaperWidth/2, projection.PaperCenter.Y - projection.PaperHeight/2, 0), new ViewportPoint(projection.PaperCenter.X + projection.PaperWidth/2, projection.PaperCenter.Y - projection.PaperHeight/2, 0), new ViewportPoint(projection.PaperCenter.X + projection.PaperWidth/2, projection.PaperCenter.Y + projection.PaperHeight/2, 0), new ViewportPoint(projection.PaperCenter.X - projection.PaperWidth/2, projection.PaperCenter.Y + projection.PaperHeight/2, 0) };
        // Each paper point goes paper to model, then model to display coordinates, so the box is
        // aligned with the displayed view.
        var model = boundary.Select(p => projection.WorldToDisplay(projection.PaperToModel(p))).ToArray();
        var minX = model.Min(x => x.X); var maxX = model.Max(x => x.X); var minY = model.Min(x => x.Y); var maxY = model.Max(x => x.Y);
        // A box with zero or negative width or height is rejected.
        if (maxX <= minX || maxY <= minY) throw new InvalidOperationException("视口可见范围退化。");
        // The center is the box midpoint: display X from 10 to 50 gives center 30 and width 40.
        return new ViewportNavigationPlan(database, viewportId, owner.LayoutId, projection, clipId, boundary, new ViewportPoint((minX + maxX) / 2, (minY + maxY) / 2, 0), maxX - minX, maxY - minY);
    }
    public void Verify(Database database, ViewportNavigationPlan plan)
    {
        // Checks ownership before re-reading the viewport.
        if (plan is null || database.UnmanagedObject != plan.DatabaseIdentity) throw new ArgumentException("定位计划不属于当前数据库。");
        var current = Analyze(database, plan.ViewportId);
        // Boundaries must match point for point and in order.
        if (current.LayoutId != plan.LayoutId || current.Projection != plan.Projection || current.ClipId != plan.ClipId || !current.Boundary.SequenceEqual(plan.Boundary)) throw new InvalidOperationException("来源视口或裁剪在定位后已改变，旧定位/返回票据失效；不会覆盖现有设置。");
    }
}
