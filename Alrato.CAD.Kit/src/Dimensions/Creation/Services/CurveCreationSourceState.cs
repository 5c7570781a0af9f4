/*
 * Captures a snapshot of one curve source so that a later re-read can be compared against it:
 * identity, handle key, optional polyline segment index, a description, the geometry, and the
 * StoredStateFiler text. Read requires a live entity owned directly by the current space and
 * dispatches by exact type through ReadGeometry. Pick first turns a pick point into a polyline
 * segment index and then calls Read. The arc, circle and segment readers all require the curve
 * normal to be parallel or antiparallel to the frame normal.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

/// <summary>保存曲线来源的身份、几何和属性快照，供预览与复读比较。</summary>
internal sealed record CurveCreationSourceState(ObjectId Id, string Key, int? SegmentIndex, string Description, CurveCreationGeometry Geometry, string Stored) {
    internal static CurveCreationSourceState Read(Database database, Transaction transaction, ObjectId id, int? segmentIndex, CurveDimensionCreationOptions options) {
        // The id must be non-null and not erased, and its database must share the unmanaged object
        // pointer with the given database.
        if (id.IsNull || id.IsErased || !ReferenceEquals(id.Database.UnmanagedObject, database.UnmanagedObject) && id.Database.UnmanagedObject != database.UnmanagedObject) throw new ArgumentException("来源标识无效、已删除或不属于本数据库。");
        DBObject existing = transaction.GetObject(id, OpenMode.ForRead, false);
        // Requiring OwnerId to equal CurrentSpaceId rejects entities inside blocks and entities in
        // other layouts.
        if (existing is not Entity entity || entity.OwnerId != database.CurrentSpaceId) throw new NotSupportedException("只读取当前空间顶层来源，不展开块或嵌套子实体。");
        CurveCreationGeometry geometry = ReadGeometry(entity, segmentIndex, options);
        // The description shows a one-based segment number, so segment index 2 is described as
        // segment 3.
        return new(id, id.Handle.ToString(), segmentIndex, entity.GetType().Name + (segmentIndex is null ? "" : " 子段 " + (segmentIndex.Value + 1)), geometry, StoredStateFiler.Read(entity));
    }

    internal static CurveCreationGeometry ReadGeometry(Entity entity, int? segmentIndex, CurveDimensionCreationOptions options) {
        // Comparing exact types rejects subclasses, which the pattern switch below would otherwise
        // accept.
        Type exact = entity.GetType();
        if (exact != typeof(Line) && exact != typeof(Arc) && exact != typeof(Circle) && exact != typeof(Polyline)) throw new NotSupportedException("只支持原生 Line、Arc、Circle 和二维 Polyline 子段。");
        if (entity is not Polyline && segmentIndex is not null) throw new ArgumentException("只有多段线来源才接受子段索引。");
        return entity switch {
            Line line => new(CurveCreationGeometryKind.Line, Plain(line.StartPoint), Plain(line.EndPoint), default, 0, 0),
            Circle circle => ReadCircle(circle, options),
            Arc arc => ReadArc(arc, options),
            Polyline polyline => ReadSegment(polyline, segmentIndex, options),
            _ => throw new NotSupportedException("只支持原生曲线来源。")
        };
    }

    internal static CurveCreationSourceState Pick(Database database, Transaction transaction, ObjectId id, CreationPoint wcsPoint, CurveDimensionCreationOptions options) {
        if (!wcsPoint.IsFinite) throw new ArgumentException("拾取点不是有限坐标。"); if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject) throw new ArgumentException("来源标识无效。");
        DBObject existing = transaction.GetObject(id, OpenMode.ForRead, false); int? index = null;
        // A closed polyline with 4 vertices has 4 segments; an open one has 3. The floor of the
        // closest point's parameter picks the segment, and clamping maps the end parameter 3.0 of
        // an open 4-vertex polyline to index 2.
        if (existing is Polyline polyline) { int segments = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1; if (segments <= 0) throw new NotSupportedException("多段线没有可标注子段。"); Point3d closest = polyline.GetClosestPointTo(new(wcsPoint.X, wcsPoint.Y, wcsPoint.Z), false); double parameter = polyline.GetParameterAtPoint(closest); index = Math.Max(0, Math.Min(segments - 1, (int)Math.Floor(parameter))); }
        return Read(database, transaction, id, index, options);
    }

    private static CurveCreationGeometry ReadCircle(Circle circle, CurveDimensionCreationOptions options) { VerifyPlane(circle.Normal, options); return new(CurveCreationGeometryKind.Circle, default, default, Plain(circle.Center), circle.Radius, 0); }
    /// <summary>
    /// The arc's TotalAngle is negated when its normal points against the frame normal, which gives
    /// a signed sweep in the frame.
    /// </summary>
    private static CurveCreationGeometry ReadArc(Arc arc, CurveDimensionCreationOptions options) { VerifyPlane(arc.Normal, options); return new(CurveCreationGeometryKind.Arc, Plain(arc.StartPoint), Plain(arc.EndPoint), Plain(arc.Center), arc.Radius, arc.TotalAngle * Sign(arc.Normal, options)); }
    private static CurveCreationGeometry ReadSegment(Polyline polyline, int? segmentIndex, CurveDimensionCreationOptions options) {
        int segments = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
        // An index equal to the segment count is rejected, so the last vertex of an open polyline
        // never forms an extra closing segment.
        if (segmentIndex is not { } index || index < 0 || index >= segments) throw new ArgumentException("需要明确选择一段有效多段线子段；开放末点不是额外闭合段。");
        VerifyPlane(polyline.Normal, options);
        switch (polyline.GetSegmentType(index)) {
            case SegmentType.Line: using (LineSegment3d segment = polyline.GetLineSegmentAt(index)) return new(CurveCreationGeometryKind.Line, Plain(segment.StartPoint), Plain(segment.EndPoint), default, 0, 0);
            // The sweep is EndAngle minus StartAngle, signed by the arc normal in the same way as
            // a standalone Arc.
            case SegmentType.Arc: using (CircularArc3d arc = polyline.GetArcSegmentAt(index)) return new(CurveCreationGeometryKind.Arc, Plain(arc.StartPoint), Plain(arc.EndPoint), Plain(arc.Center), arc.Radius, (arc.EndAngle - arc.StartAngle) * Sign(arc.Normal, options));
            // Segment types other than Line and Arc have no measurable geometry here, so no
            // dimension is produced for them.
            default: throw new NotSupportedException("选中子段为退化/重合或未知类型，不创建替代尺寸。" );
        }
    }

    private static void VerifyPlane(Vector3d normal, CurveDimensionCreationOptions options) {
        Vector3d frameNormal = new(options.Frame.Normal.X, options.Frame.Normal.Y, options.Frame.Normal.Z);
        // Taking the smaller of angle and π minus angle accepts antiparallel normals; an angle of
        // 3.14 gives a difference of about 0.0016.
        double angle = normal.GetAngleTo(frameNormal); double difference = Math.Min(angle, Math.PI - angle);
        if (difference > options.AngularTolerance) throw new NotSupportedException("来源曲线不在指定工作平面方向；请对齐 UCS 或在 API 中提供正确 Frame。"); }
    /// <summary>
    /// A dot product of zero or more counts as positive; callers verify the plane first, so
    /// near-perpendicular normals never reach this.
    /// </summary>
    private static double Sign(Vector3d normal, CurveDimensionCreationOptions options) => normal.DotProduct(new Vector3d(options.Frame.Normal.X, options.Frame.Normal.Y, options.Frame.Normal.Z)) >= 0 ? 1 : -1;
    private static CreationPoint Plain(Point3d point) => new(point.X, point.Y, point.Z);
}
