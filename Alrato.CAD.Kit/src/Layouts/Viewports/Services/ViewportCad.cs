/*
 * Collects the AutoCAD-facing helpers the viewport services share: guards on the database and on
 * cancellation, conversion between Point3d and ViewportPoint, reading a floating viewport into a
 * ViewportProjection and writing a view back, and checking closed polylines as boundaries. Read
 * rejects any viewport that is not a top-down orthographic floating one, and both RequireViewport
 * and VerifyProjection go through it. After a write, VerifyProjection reads the viewport back and
 * compares it with the plan through NearlyEqual. ExpectedState and ActualState canonicalize
 * clones, so a proposed view can be compared with the stored one without changing the original.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Layouts.Viewports.Calculation;
using Alrato.CAD.Kit.Layouts.Viewports.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Layouts.Viewports.Services;

internal static class ViewportCad
{
    /// <summary>
    /// Largest X or Y component a unit view direction or plane normal may have and still count as
    /// pointing along +Z; VerifyProjection also uses it as the twist tolerance.
    /// </summary>
    internal const double DirectionTolerance = 1e-10;
    /// <summary>
    /// Relative round-off allowance that NearlyEqual adds to its absolute tolerance, scaled by the larger
    /// magnitude but never below 1.
    /// </summary>
    private const double RoundoffBudget = 1.4210854715202004e-14;
    /// <summary>
    /// Shared empty id map handed to StoredStateFiler.Canonical; nothing here writes to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<ObjectId, string> EmptyIds = new Dictionary<ObjectId, string>();

    /// <summary>
    /// The ownership test compares native database pointers, not managed wrappers, and the null,
    /// valid and erased checks run first.
    /// </summary>
    internal static bool Live(Database db, ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased && id.Database.UnmanagedObject == db.UnmanagedObject;

    internal static void RequireDatabase(Database db, bool write = false)
    {
        if (db is null || db.IsDisposed) throw new ArgumentException("数据库无效。");
        // Any open top transaction is refused, so each service call runs in its own transaction
        // and commits or aborts as one unit.
        if (db.TransactionManager.TopTransaction is not null)
            throw new InvalidOperationException("视口服务需要独立事务，调用方不得持有外层事务。");
        // Write calls need undo recording already on; the check only refuses and never turns
        // recording on.
        if (write && !db.UndoRecording)
            throw new InvalidOperationException("数据库未启用撤销记录，不能保证一次撤销；工具不更改撤销设置。");
    }

    internal static void CheckCancellation(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Besides the token, polls the host's user-break flag, so either source ends the work with
        // OperationCanceledException.
        if (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserBreak())
            throw new OperationCanceledException("用户取消视口操作。", token);
    }

    internal static ViewportPoint Point(Point3d point) => new(point.X, point.Y, point.Z);
    internal static Point3d Point(ViewportPoint point) => new(point.X, point.Y, point.Z);

    internal static ViewportProjection Read(Viewport viewport)
    {
        // The direction is normalized first so the tolerance applies to a unit vector: (0,0,5)
        // passes, while (1e-9,0,1) fails on X.
        var direction = viewport.ViewDirection.GetNormal();
        if (viewport.Number == 1 || viewport.PerspectiveOn ||
            Math.Abs(direction.X) > DirectionTolerance || Math.Abs(direction.Y) > DirectionTolerance || direction.Z <= 0)
            throw new ArgumentException("只支持朝正 Z 的二维正交浮动视口；系统纸空间、倾斜、反向及透视视口不支持。");
        if (viewport.FrontClipOn || viewport.BackClipOn)
            throw new ArgumentException("首期不支持启用前后深度裁剪的视口。");
        // ViewCenter is two-dimensional, so its Z is fixed at 0; target and paper center keep
        // their stored Z.
        var projection = new ViewportProjection(Point(viewport.ViewTarget),
            new ViewportPoint(viewport.ViewCenter.X, viewport.ViewCenter.Y, 0), Point(viewport.CenterPoint),
            viewport.Width, viewport.Height, viewport.CustomScale, viewport.TwistAngle);
        ViewportGeometry.ValidateProjection(projection);
        return projection;
    }

    /// <summary>
    /// Writes only scale, twist and view center; target, paper center, width and height stay as
    /// stored.
    /// </summary>
    internal static void AssignView(Viewport viewport, ViewportProjection value)
    {
        viewport.CustomScale = value.CustomScale;
        viewport.TwistAngle = value.Twist;
        viewport.ViewCenter = new Point2d(value.ViewCenter.X, value.ViewCenter.Y);
    }

    internal static string ExpectedState(Viewport viewport, ViewportProjection proposed)
    {
        // The clone takes the proposed view, so the stored viewport is never changed; using
        // disposes the clone after canonicalization.
        using var clone = (Viewport)viewport.Clone();
        AssignView(clone, proposed);
        return StoredStateFiler.Canonical(clone, EmptyIds, true);
    }
    internal static string ActualState(Viewport viewport)
    {
        // Also canonicalized from a clone with the same arguments, so its string can be compared
        // directly with ExpectedState.
        using var clone = (Viewport)viewport.Clone();
        return StoredStateFiler.Canonical(clone, EmptyIds, true);
    }
    internal static string AnnotationState(Viewport viewport)
    {
        using var scale = viewport.AnnotationScale;
        // A null scale yields an empty string; otherwise the name and the round-trip scale are
        // joined by a NUL, with invariant culture so the text does not vary by locale.
        return scale is null ? string.Empty : scale.Name + "\0" + scale.Scale.ToString("R", CultureInfo.InvariantCulture);
    }

    internal static ViewportRange Boundary(Database db, Transaction tr, ObjectId id, string name, double tolerance, bool requireModel)
    {
        // A non-live id short-circuits before GetObject; open polylines and other entity types
        // fail the same check.
        if (!Live(db, id) || tr.GetObject(id, OpenMode.ForRead) is not Polyline pl || !pl.Closed)
            throw new ArgumentException("请选择同一数据库中的闭合普通多段线。");
        if (requireModel)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Only entities owned directly by the model space record pass, so boundaries in other
            // blocks or layouts are rejected.
            if (pl.OwnerId != bt[BlockTableRecord.ModelSpace]) throw new ArgumentException("来源边界必须位于模型空间顶层。");
        }
        var normal = pl.Normal.GetNormal();
        if (Math.Abs(normal.X) > DirectionTolerance || Math.Abs(normal.Y) > DirectionTolerance || normal.Z <= 0)
            throw new ArgumentException("边界须位于朝正 Z 的二维平面。");
        if (pl.NumberOfVertices > 1024) throw new ArgumentException("边界顶点过多。");
        var points = new List<ViewportPoint>();
        for (var i = 0; i < pl.NumberOfVertices; i++)
        {
            // A single nonzero bulge rejects the whole boundary instead of approximating the arc.
            if (pl.GetBulgeAt(i) != 0) throw new ArgumentException("首期裁剪不支持圆弧边，不会退化为包围盒。");
            points.Add(Point(pl.GetPoint3dAt(i)));
        }
        ViewportGeometry.ValidateBoundary(points, tolerance);
        // Points keep the polyline's vertex order.
        return new ViewportRange(name, points, true);
    }

    internal static ObjectId FindLayout(Database db, Transaction tr, string name)
    {
        var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry item in dict)
        {
            var layout = (Layout)tr.GetObject(item.Value, OpenMode.ForRead);
            // Names match case-insensitively; the first match in dictionary order wins, and
            // ObjectId.Null means none matched.
            if (string.Equals(layout.LayoutName, name, StringComparison.OrdinalIgnoreCase)) return layout.ObjectId;
        }
        return ObjectId.Null;
    }
    internal static void RequireLayer(LayerTableRecord layer)
    {
        if (layer.IsLocked || layer.IsOff || layer.IsFrozen || layer.IsDependent)
            throw new InvalidOperationException("视口输出/目标图层须为可写的本地图层，且未关闭或冻结：" + layer.Name);
    }
    internal static Viewport RequireViewport(Database db, Transaction tr, ObjectId id)
    {
        if (!Live(db, id) || tr.GetObject(id, OpenMode.ForRead) is not Viewport viewport)
            throw new ArgumentException("目标视口无效或不属于指定数据库。");
        var owner = (BlockTableRecord)tr.GetObject(viewport.OwnerId, OpenMode.ForRead);
        // The owner must be a layout block whose layout is not the model layout.
        if (!owner.IsLayout || ((Layout)tr.GetObject(owner.LayoutId, OpenMode.ForRead)).ModelType)
            throw new ArgumentException("目标必须为布局中的顶层浮动视口。");
        // Called only for its checks; the projection it returns is discarded.
        Read(viewport);
        return viewport;
    }
    internal static void VerifyProjection(Viewport viewport, ViewportProjection expected, double tolerance)
    {
        var actual = Read(viewport);
        // Scale and target X/Y get an absolute tolerance of 0, leaving only the round-off budget;
        // view height and target Z are measured in model units, so the paper tolerance is divided
        // by scale: 0.001 at scale 0.01 allows 0.1.
        if (!NearlyEqual(actual.PaperWidth, expected.PaperWidth, tolerance) || !NearlyEqual(actual.PaperHeight, expected.PaperHeight, tolerance) || !NearlyEqual(actual.CustomScale, expected.CustomScale, 0) ||
            !NearlyEqual(viewport.ViewHeight, expected.PaperHeight / expected.CustomScale, tolerance / expected.CustomScale) || !NearlyEqual(actual.Twist, expected.Twist, DirectionTolerance) ||
            !NearlyEqual(actual.PaperCenter.X, expected.PaperCenter.X, tolerance) || !NearlyEqual(actual.PaperCenter.Y, expected.PaperCenter.Y, tolerance) ||
            !NearlyEqual(actual.Target.X, expected.Target.X, 0) || !NearlyEqual(actual.Target.Y, expected.Target.Y, 0) || !NearlyEqual(actual.Target.Z, expected.Target.Z, tolerance / expected.CustomScale))
            throw new InvalidOperationException("原生视口读回与计划不一致，整批回滚。");
        // Checks the paper center and two opposite corners: each point goes to model through the
        // expected projection and back through the actual one, and must land within the paper
        // tolerance.
        foreach (var paper in new[] { expected.PaperCenter, new(expected.PaperCenter.X - expected.PaperWidth / 2, expected.PaperCenter.Y - expected.PaperHeight / 2, 0), new(expected.PaperCenter.X + expected.PaperWidth / 2, expected.PaperCenter.Y + expected.PaperHeight / 2, 0) })
        {
            var roundTrip = actual.ModelToPaper(expected.PaperToModel(paper));
            if (!NearlyEqual(roundTrip.X, paper.X, tolerance) || !NearlyEqual(roundTrip.Y, paper.Y, tolerance)) throw new InvalidOperationException("原生视口映射误差超出明确纸面预算，整批回滚。");
        }
    }
    /// <summary>
    /// The round-off term scales with the larger magnitude, floored at 1: for a=1000, absolute 0,
    /// about 1.4e-11 is allowed, so a difference of 1e-7 fails.
    /// </summary>
    internal static bool NearlyEqual(double a, double b, double absolute) => Math.Abs(a - b) <= absolute + RoundoffBudget * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
}
