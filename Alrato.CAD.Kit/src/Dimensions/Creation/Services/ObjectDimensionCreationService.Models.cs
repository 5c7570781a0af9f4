/*
 * Turns one selected top-level entity in the current space into a snapshot and wraps such
 * snapshots in a preview and a result record. Read checks the id, the exact entity type and that
 * the entity lies in the working plane. It then collects named feature points and radius sources,
 * takes bounds from a clone moved into frame coordinates, and stores the saved state of the entity
 * and the objects it depends on. Matches compares two snapshots field by field. The preview
 * combines snapshots, issues, plan and environment into one Reason and one CanApply decision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Runtime;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

/// <summary>已选来源的稳定快照。</summary>
internal sealed record ObjectCreationSourceState(
    AcDb.ObjectId Id,
    ObjectCreationSource Data,
    IReadOnlyDictionary<AcDb.ObjectId, string> Dependencies)
{
    internal static ObjectCreationSourceState Read(
        AcDb.Database database,
        AcDb.Transaction transaction,
        AcDb.ObjectId id,
        ObjectDimensionCreationOptions options,
        CancellationToken token)
    {
        // Cancellation is checked before anything is opened. Comparing UnmanagedObject pointers
        // refuses ids that belong to a different open database.
        DimensionCreationService.Cancel(token);
        if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject)
            throw new ArgumentException("来源标识无效、已删除或来自其他数据库。");
        AcDb.Entity? entity = transaction.GetObject(id, AcDb.OpenMode.ForRead) as AcDb.Entity;
        // Only entities owned directly by the current space qualify, so entities inside block
        // definitions or in other layouts are refused.
        if (entity is null || entity.OwnerId != database.CurrentSpaceId) throw new NotSupportedException("只读取当前空间顶层来源。");
        Type type = entity.GetType();
        // The handle string is the key on every feature and radius source below, which ties them
        // back to this entity.
        string key = id.Handle.ToString();
        // The check uses exact type equality, not is-checks, so subclasses of these types are
        // refused before the branches run.
        if (type != typeof(AcDb.Line) && type != typeof(AcDb.Arc) && type != typeof(AcDb.Circle) && type != typeof(AcDb.Polyline) && type != typeof(AcDb.BlockReference))
            throw new NotSupportedException("仅支持原生 Line、二维 Polyline、Arc、Circle 和普通块插入点。");
        List<ObjectCreationFeature> features = []; List<ObjectCreationRadialSource> radii = [];
        if (entity is AcDb.Line line)
        {
            // A line no longer than LengthTolerance has no usable direction. With a tolerance of
            // 0.001 and endpoints 0.0005 apart, Read throws.
            if (line.StartPoint.DistanceTo(line.EndPoint) <= options.LengthTolerance) throw new NotSupportedException("来源直线退化。");
            Feature("start", line.StartPoint); Feature("end", line.EndPoint);
        }
        else if (entity is AcDb.Arc arc)
        {
            VerifyNormal(arc.Normal, options); Feature("center", arc.Center);
            if (arc.TotalAngle <= options.AngularTolerance) throw new NotSupportedException("来源圆弧退化。");
            // The chord point is the midpoint of the arc by length, so it lies on the arc and not
            // on its full circle.
            FullRadius("arc", arc.Center, arc.GetPointAtDist(arc.Length / 2.0));
        }
        else if (entity is AcDb.Circle circle)
        {
            VerifyNormal(circle.Normal, options); Feature("center", circle.Center);
            // The circle's chord point is one radius along the negative frame X axis. For center
            // (10,0,0), radius 5 and X axis (1,0,0), it is (5,0,0).
            CreationPoint chord = Plain(circle.Center) + options.Frame.XAxis * -circle.Radius;
            FullRadius("circle", circle.Center, Native(chord));
        }
        else if (entity is AcDb.Polyline polyline)
        {
            VerifyNormal(polyline.Normal, options);
            if (polyline.NumberOfVertices < 2) throw new NotSupportedException("多段线没有可标注边。");
            for (int i = 0; i < polyline.NumberOfVertices; i++)
            {
                DimensionCreationService.Cancel(token);
                // Vertex indexes are formatted with the invariant culture, so feature names do not
                // depend on the locale.
                Feature("vertex:" + i.ToString(CultureInfo.InvariantCulture), polyline.GetPoint3dAt(i));
            }
            // A closed polyline has a closing segment from the last vertex back to the first. Four
            // vertices give four segments when closed and three when open.
            int segments = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
            for (int i = 0; i < segments; i++)
            {
                DimensionCreationService.Cancel(token);
                AcDb.SegmentType segmentType = polyline.GetSegmentType(i);
                string prefix = "segment:" + i.ToString(CultureInfo.InvariantCulture);
                if (segmentType == AcDb.SegmentType.Arc)
                {
                    using AcGe.CircularArc3d segmentArc = polyline.GetArcSegmentAt(i);
                    // Parameter i + 0.5 is the parametric middle of segment i and serves as the
                    // chord point on the arc segment. The using declaration disposes the
                    // CircularArc3d when the block ends.
                    Feature(prefix + ":center", segmentArc.Center); FullRadius(prefix, segmentArc.Center, polyline.GetPointAtParameter(i + 0.5));
                }
                else if (segmentType != AcDb.SegmentType.Line) throw new NotSupportedException("多段线第 " + (i + 1).ToString() + " 段退化或类型未知，不自动清理来源。");
            }
        }
        else
        {
            AcDb.BlockReference reference = (AcDb.BlockReference)entity; VerifyNormal(reference.Normal, options);
            AcDb.BlockTableRecord definition = (AcDb.BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, AcDb.OpenMode.ForRead);
            // Dynamic, annotative, anonymous, layout and external-reference blocks are refused.
            // Only the insertion point of a plain block is recorded.
            if (reference.IsDynamicBlock || reference.Annotative == AcDb.AnnotativeStates.True || definition.Annotative == AcDb.AnnotativeStates.True ||
                definition.IsAnonymous || definition.IsLayout || definition.IsFromExternalReference || definition.IsFromOverlayReference)
                throw new NotSupportedException("本阶段块来源只支持普通非动态、非注释性、非外参块的插入点。");
            Feature("insertion", reference.Position);
        }
        // Each feature must be finite and lie within LengthTolerance of the working plane,
        // measured as the Z of its frame-local coordinates.
        foreach (ObjectCreationFeature feature in features) if (!feature.Position.IsFinite || Math.Abs(options.Frame.ToLocal(feature.Position).Z) > options.LengthTolerance)
            throw new NotSupportedException("来源特征点不在指定工作平面。");
        // A radius source needs a finite center and chord point that are more than LengthTolerance
        // apart.
        foreach (ObjectCreationRadialSource radial in radii) if (!radial.Center.IsFinite || !radial.ChordPoint.IsFinite || radial.Center.DistanceTo(radial.ChordPoint) <= options.LengthTolerance)
            throw new NotSupportedException("来源半径退化或不完整。");
        // The bounds are computed on a clone, so the database entity is not transformed. The
        // finally block disposes the clone on every path.
        AcDb.Entity clone = (AcDb.Entity)entity.Clone();
        try
        {
            // The inverse of ToWorld maps world coordinates into frame-local ones, so the X and Y
            // of the extents are bounds within the working plane.
            clone.TransformBy(ToWorld(options.Frame).Inverse());
            Autodesk.AutoCAD.DatabaseServices.Extents3d extents = clone.GeometricExtents;
            ObjectCreationBounds bounds = new(extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y);
            if (!bounds.IsValid) throw new NotSupportedException("无法可靠读取来源在工作平面的几何范围。");
            IReadOnlyDictionary<AcDb.ObjectId, string> dependencies = CaptureDependencies(transaction, entity, token);
            ObjectCreationSource data = new(key, type.Name, bounds, Array.AsReadOnly(features.ToArray()), Array.AsReadOnly(radii.ToArray()));
            return new ObjectCreationSourceState(id, data, dependencies);
        }
        finally { clone.Dispose(); }
        void Feature(string name, AcGe.Point3d point) => features.Add(new ObjectCreationFeature(key, name, Plain(point)));
        void FullRadius(string name, AcGe.Point3d center, AcGe.Point3d chord) => radii.Add(new ObjectCreationRadialSource(key, name, Plain(center), Plain(chord)));
    }
    /// <summary>
    /// Bounds, features and radii must be equal, with features and radii in the same order. The
    /// dependency maps must hold the same ids with equal stored-state strings, in any order.
    /// </summary>
    internal bool Matches(ObjectCreationSourceState other) => Id == other.Id && Data.Bounds == other.Data.Bounds &&
        Data.Features.SequenceEqual(other.Data.Features) && Data.Radii.SequenceEqual(other.Data.Radii) &&
        Dependencies.Count == other.Dependencies.Count && Dependencies.All(pair => other.Dependencies.TryGetValue(pair.Key, out string? value) && value == pair.Value);
    /// <summary>
    /// Walks the objects depth-first with a stack, starting at the entity. A block reference adds
    /// its definition and attributes, and a definition adds its non-erased children. Each id maps
    /// to the string StoredStateFiler.Read returns for it.
    /// </summary>
    private static IReadOnlyDictionary<AcDb.ObjectId, string> CaptureDependencies(AcDb.Transaction transaction, AcDb.Entity entity, CancellationToken token)
    {
        Dictionary<AcDb.ObjectId, string> values = [];
        Stack<AcDb.ObjectId> pending = [];
        pending.Push(entity.ObjectId);
        while (pending.Count > 0)
        {
            DimensionCreationService.Cancel(token);
            AcDb.ObjectId current = pending.Pop();
            // Ids already recorded are skipped, so a definition shared by several nested inserts
            // is read once and cyclic links end the walk.
            if (values.ContainsKey(current)) continue;
            AcDb.DBObject delegated = transaction.GetObject(current, AcDb.OpenMode.ForRead);
            values.Add(current, StoredStateFiler.Read(delegated));
            if (delegated is AcDb.BlockReference reference)
            {
                pending.Push(reference.BlockTableRecord);
                foreach (AcDb.ObjectId attributeId in reference.AttributeCollection) pending.Push(attributeId);
            }
            else if (delegated is AcDb.BlockTableRecord definition)
                foreach (AcDb.ObjectId child in definition) if (!child.IsErased) pending.Push(child);
        }
        return values;
    }
    /// <summary>
    /// A normal that is parallel or antiparallel to the frame normal passes. Math.Min(angle, PI -
    /// angle) turns a flipped normal, at angle PI, into 0.
    /// </summary>
    private static void VerifyNormal(AcGe.Vector3d normal, ObjectDimensionCreationOptions options)
    {
        double angle = normal.GetAngleTo(new AcGe.Vector3d(options.Frame.Normal.X, options.Frame.Normal.Y, options.Frame.Normal.Z));
        if (Math.Min(angle, Math.PI - angle) > options.AngularTolerance) throw new NotSupportedException("来源法向与工作平面不一致，请对齐 UCS 或提供正确 Frame。");
    }
    /// <summary>
    /// Maps frame-local coordinates to world coordinates by aligning the world axes with the
    /// frame's origin, X axis, Y axis and normal.
    /// </summary>
    internal static AcGe.Matrix3d ToWorld(CreationFrame frame) => AcGe.Matrix3d.AlignCoordinateSystem(
        AcGe.Point3d.Origin, AcGe.Vector3d.XAxis, AcGe.Vector3d.YAxis, AcGe.Vector3d.ZAxis,
        Native(frame.Origin),
        new AcGe.Vector3d(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z),
        new AcGe.Vector3d(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z),
        new AcGe.Vector3d(frame.Normal.X, frame.Normal.Y, frame.Normal.Z));
    private static AcGe.Point3d Native(CreationPoint point) => new(point.X, point.Y, point.Z);
    private static CreationPoint Plain(AcGe.Point3d point) => new(point.X, point.Y, point.Z);
}

/// <summary>
/// Shows what would be created from the captured sources and whether applying it is allowed.
/// </summary>
public sealed class ObjectDimensionCreationPreview
{
    internal ObjectDimensionCreationPreview(AcDb.Database database, AcDb.ObjectId space, ObjectDimensionCreationOptions options, IEnumerable<ObjectCreationSourceState> sources,
        IEnumerable<ObjectDimensionSourceIssue> issues, ObjectDimensionCreationPlan plan, CreationEnvironment? environment, string? reason)
    {
        // The sources are copied into an array once, so States and Sources come from the same
        // single enumeration.
        Database = database; Space = space; Options = options; States = sources.ToArray();
        Sources = Array.AsReadOnly(States.Select(source => source.Data).ToArray());
        Issues = Array.AsReadOnly(issues.ToArray()); Plan = plan; Environment = environment; Refusal = reason;
    }
    internal AcDb.Database Database { get; }
    internal AcDb.ObjectId Space { get; }
    internal ObjectCreationSourceState[] States { get; }
    internal CreationEnvironment? Environment { get; }
    private string? Refusal { get; }
    public ObjectDimensionCreationOptions Options { get; }
    public IReadOnlyList<ObjectCreationSource> Sources { get; }
    public IReadOnlyList<ObjectDimensionSourceIssue> Issues { get; }
    public ObjectDimensionCreationPlan Plan { get; }
    public string? StyleName => Environment?.StyleName;
    public string? LayerName => Environment?.LayerName;
    public bool LayerOff => Environment?.LayerOff ?? false;
    /// <summary>
    /// An explicit refusal comes first. Then any source issue blocks the whole batch, since partial
    /// creation is refused. Otherwise the plan's own reason is used.
    /// </summary>
    public string? Reason => Refusal ?? (Issues.Count > 0 ? "存在不支持或读取失败来源，不能部分创建。" : Plan.Reason);
    /// <summary>
    /// Applying needs no reason, a resolved environment and a plan that itself can apply.
    /// </summary>
    public bool CanApply => Reason is null && Environment is not null && Plan.CanApply;
}

/// <summary>
/// Reports the ids created, the number of linear dimensions, one text position per radius
/// dimension, and whether the work was committed.
/// </summary>
public sealed record ObjectDimensionCreationResult(
    IReadOnlyList<AcDb.ObjectId> CreatedIds,
    int LinearCount,
    IReadOnlyList<CreationPoint> RadiusTextPositions,
    bool Committed)
{
    /// <summary>
    /// Both counts are derived from the lists, so they cannot drift from the list contents.
    /// </summary>
    public int CreatedCount => CreatedIds.Count;
    public int RadiusCount => RadiusTextPositions.Count;
}
