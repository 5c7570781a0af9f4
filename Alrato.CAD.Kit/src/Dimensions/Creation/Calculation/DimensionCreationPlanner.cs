/*
 * Turns an ordered list of plane points and the creation options into a list of dimension items:
 * one per consecutive pair, or per pair of adjacent stations along the dimension axis in
 * Projection mode. Input that fails a check is returned as a plan with no items and a reason, not
 * as an exception; only null arguments throw. `ValidateOptions` is shared with
 * `DimensionCreationDraft`, which also runs trial builds through `Build`. Geometry is worked out
 * in the frame's local coordinates, and each reference point is converted back to world space.
 */
using System.Linq;

namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation;

/// <summary>
/// 纯几何创建计划器。所有方法都只读取参数并返回结果。
/// </summary>
public static class DimensionCreationPlanner
{
    /// <summary>以所提供的有限正测量因子（默认1.0）计算尺寸结果。</summary>
    public static Models.DimensionCreationPlan Build(
        System.Collections.Generic.IReadOnlyList<Models.CreationPoint> points,
        Models.DimensionCreationOptions options,
        double measurementFactor = 1.0)
    {
        // 所有公开校验都先于方向退化检查，避免无效配置被报告为方向错误。
        if (points == null) throw new System.ArgumentNullException(nameof(points));
        if (options == null) throw new System.ArgumentNullException(nameof(options));
        var optionError = ValidateOptions(options); if (optionError != null) return Reject(optionError);
        if (!Models.CreationPoint.Finite(measurementFactor) || measurementFactor <= 0.0) return Reject("测量因子必须是有限正数。");
        if (System.Linq.Enumerable.Any(points, point => !point.IsFinite)) return Reject("测量点必须是有限坐标。");
        if (System.Linq.Enumerable.Any(points, point => System.Math.Abs(options.Frame.ToLocal(point).Z) > options.LengthTolerance))
            return Reject("测量点不在同一工作平面内。");
        if (points.Count < 2) return Reject("至少需要两个不同的测量点。");

        var local = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(points, options.Frame.ToLocal));
        var order = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, points.Count));
        double dimensionAngle = Direction(local, options);
        if (!Models.CreationPoint.Finite(dimensionAngle)) return Reject("前两个点不能确定有效方向。");
        var axis = new Models.CreationVector(System.Math.Cos(dimensionAngle), System.Math.Sin(dimensionAngle), 0.0);
        if (options.Mode == Models.DimensionCreationMode.Projection)
        {
            // Sorts by distance along the axis from the first point, with ties broken by input
            // index. For example, with a horizontal axis and local points (0,0), (10,5), (4,2),
            // the projections are 0, 10 and 4, so the order is 0, 2, 1.
            order = System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(order, index => (local[index] - local[0]).Dot(axis)),
                index => index).ToList();
            // After sorting, this compares only neighbours, which is enough to find any two
            // stations within tolerance of each other along the axis.
            for (int i = 1; i < order.Count; i++) if (System.Math.Abs((local[order[i]] - local[order[i - 1]]).Dot(axis)) <= options.LengthTolerance)
                return Reject("投影站位重合；请撤回重复点，不会任意替换尺寸界线基点。");
        }
        else if (System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(1, points.Count - 1), index => points[index].DistanceTo(points[index - 1]) <= options.LengthTolerance))
            return Reject("相邻测量点重复或距离过小。");
        if (options.Placement is not { } raw)
            return Reject("尚未指定尺寸线放置位置。");
        if (!raw.IsFinite || System.Math.Abs(options.Frame.ToLocal(raw).Z) > options.LengthTolerance)
            return Reject("放置点不在工作平面内或不是有限坐标。");

        var placement = options.Frame.ToLocal(raw);
        var basis = local[1] - local[0];
        double basisLength = System.Math.Sqrt(basis.X * basis.X + basis.Y * basis.Y);
        // Unit left-hand normal of the first segment. `offset` is the placement's signed distance
        // from the line through the first two points. `Direction` has already rejected a first
        // segment shorter than the tolerance.
        var offsetNormal = new Models.CreationVector(-basis.Y / basisLength, basis.X / basisLength, 0.0);
        double offset = (placement - local[0]).Dot(offsetNormal);
        var items = new System.Collections.Generic.List<Models.DimensionCreationItem>();
        for (int sequence = 1; sequence < order.Count; sequence++)
        {
            int first = order[sequence - 1], second = order[sequence];
            double rotation; double measured;
            var midpointWork = new Models.CreationPoint((local[first].X + local[second].X) / 2.0, (local[first].Y + local[second].Y) / 2.0, 0.0);
            Models.CreationPoint refer;
            if (options.Mode == Models.DimensionCreationMode.Projection)
            {
                var normal = new Models.CreationVector(-axis.Y, axis.X, 0.0);
                // Keeps the midpoint's position along the axis and takes the placement's distance
                // along the normal. All projection dimension lines therefore lie on one line
                // through the placement; for the points above with placement (3,8), the first
                // item's reference is (2,8).
                refer = midpointWork + normal * (placement - midpointWork).Dot(normal);
                measured = System.Math.Abs((local[first] - local[second]).Dot(axis)); rotation = dimensionAngle;
            }
            else
            {
                var delta = local[second] - local[first];
                measured = System.Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y); rotation = System.Math.Atan2(delta.Y, delta.X);
                var normal = new Models.CreationVector(-delta.Y / measured, delta.X / measured, 0.0);
                // Every segment is offset by the same signed amount along its own left normal. For
                // example, segment (0,0)→(3,4) with offset 6 gives normal (-0.8,0.6) and reference
                // (1.5,2)+(-4.8,3.6)=(-3.3,5.6).
                refer = midpointWork + normal * offset;
            }
            double final = measured * measurementFactor;
            // The first failing segment rejects the whole plan, so a partial item list is never
            // returned.
            if (!Models.CreationPoint.Finite(measured) || measured <= options.LengthTolerance || !Models.CreationPoint.Finite(final) || !refer.IsFinite)
                    return Reject("尺寸退化或计算结果不是有限数。");
            // Sequence numbers start at 1. The item stores the caller's world points, not their
            // local copies, and the reference point in world coordinates.
            items.Add(new Models.DimensionCreationItem(
                sequence, points[first], points[second], options.Frame.ToWorld(refer), rotation,
                measured, final));
        }
        return new Models.DimensionCreationPlan(items, null);
    }

    /// <summary>
    /// Returns null when the options are usable, or the first problem as a message. The checks run
    /// in a fixed order: enums, then tolerances, then frame, then angle.
    /// </summary>
    internal static string? ValidateOptions(Models.DimensionCreationOptions options)
    {
        if (!System.Enum.IsDefined(typeof(Models.DimensionCreationMode), options.Mode)
            || !System.Enum.IsDefined(typeof(Models.CreationDirection), options.Direction))
            return "未知的创建模式或方向。";
        if (!Models.CreationPoint.Finite(options.LengthTolerance) || options.LengthTolerance <= 0.0
            || !Models.CreationPoint.Finite(options.AngularTolerance) || options.AngularTolerance <= 0.0)
            return "容差必须是有限正数。";
        var frame = options.Frame;
        // The axes are checked through squared length and dot product against `AngularTolerance`,
        // so an axis of squared length 1.0005 passes a tolerance of 0.001.
        if (frame == null || !frame.Origin.IsFinite || !frame.XAxis.IsFinite || !frame.YAxis.IsFinite
            || System.Math.Abs(frame.XAxis.LengthSquared - 1.0) > options.AngularTolerance
            || System.Math.Abs(frame.YAxis.LengthSquared - 1.0) > options.AngularTolerance
            || System.Math.Abs(frame.XAxis.Dot(frame.YAxis)) > options.AngularTolerance)
            return "工作平面必须是有限的正交单位坐标系。";
        return Models.CreationPoint.Finite(options.AngleRadians) ? null : "方向角必须是有限数。";
    }

    private static double Direction(Models.CreationPoint[] points, Models.DimensionCreationOptions options)
    {
        var delta = points[1] - points[0];
        if (delta.LengthSquared <= options.LengthTolerance * options.LengthTolerance) return double.NaN;
        // Aligned mode and Auto direction follow the first segment, which is (3,4) → atan2(4,3).
        // Otherwise the direction is fixed at 0, π/2, or `AngleRadians` for any other direction
        // value.
        if (options.Mode == Models.DimensionCreationMode.Aligned || options.Direction == Models.CreationDirection.Auto) return System.Math.Atan2(delta.Y, delta.X);
        return options.Direction switch { Models.CreationDirection.Horizontal => 0.0, Models.CreationDirection.Vertical => System.Math.PI / 2.0, _ => options.AngleRadians };
    }

    /// <summary>
    /// Every rejection carries an empty item list together with the reason text.
    /// </summary>
    private static Models.DimensionCreationPlan Reject(string reason) => new(System.Array.Empty<Models.DimensionCreationItem>(), reason);
}
