/*
 * Builds a plan of aligned dimensions for the straight edges of a set of contours. When any input
 * fails validation, the plan carries a reason instead. Build checks the options, the measurement
 * factor, the contour set and each contour's geometry in that order. It then projects each
 * straight edge into the frame's plane and moves its midpoint along the unit left normal by the
 * offset. The offset's sign comes from the contour's signed area and the requested side. Items are
 * numbered consecutively across contours, and arc edges are only recorded by index. Every failure
 * returns through Unavailable together with the contour plans gathered so far.
 */
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation;

/// <summary>
/// 范围型尺寸创建的纯计划构造入口。
/// </summary>
public static class RangeDimensionCreationPlanner
{

    /// <summary>构建尺寸计划；非法或无安全可创建项时返回理由。</summary>
    /// <param name="measurementFactor">当前 AutoCAD 尺寸测量因子。</param>
    public static RangeDimensionCreationPlan Build(
        IReadOnlyList<RangeDimensionContour> contours,
        RangeDimensionCreationOptions options,
        double measurementFactor = 1)
    {
        if (contours is null) throw new ArgumentNullException(nameof(contours));
        if (options is null) throw new ArgumentNullException(nameof(options));
        List<RangeDimensionContourPlan> result = [];
        // The shared option checks come first; any message they return ends planning.
        string? common = DimensionCreationPlanner.ValidateOptions(options.Common);

        if (common is not null)
        {
            return Unavailable(common, result);
        }

        // Rejects values cast into the enum that are not declared.
        if (!Enum.IsDefined(options.Side.GetType(), options.Side))
        {
            return Unavailable("未知的范围偏置侧。", result);
        }

        if (!CreationPoint.Finite(measurementFactor) || measurementFactor <= 0)
        {
            return Unavailable("测量因子必须为有限正数。", result);
        }

        // The null test must come before the key projection, or Key would throw on a null entry.
        // Exactly one contour may be something other than Void.
        if (contours.Count == 0 ||
            contours.Any(static contour => contour is null) ||
            contours.Select(static contour => contour.Key)
                .Distinct(StringComparer.Ordinal).Count() != contours.Count ||
            contours.Count(static contour => contour.Role != RangeContourRole.Void) != 1)
        {
            return Unavailable("需要一个明确外环，轮廓键不能重复。", result);
        }

        // Only a single non-void contour may use a side other than Region.
        if (options.Side != RangeDimensionSide.Region &&
            (contours.Count != 1 || contours[0].Role == RangeContourRole.Void))
        {
            return Unavailable("多个识别环必须采用区域侧，不能混作单边界内/外侧。", result);
        }

        List<double> signedAreas = [];
        foreach (RangeDimensionContour contour in contours)
        {
            string? invalid = RangeContourGeometry.Validate(
                contour,
                options,
                out double signedArea);

            if (invalid is not null)
            {
                return Unavailable($"{contour.Key}：{invalid}", result);
            }

            signedAreas.Add(signedArea);

            // This is a preliminary plan with no items, so a failed offset check still reports the
            // signed areas and arc indices.
            result.Add(new RangeDimensionContourPlan(
                contour,
                signedArea,
                [],
                Enumerable.Range(0, contour.Segments.Count)
                    .Where(index => contour.Segments[index].Kind
                        == CurveCreationGeometryKind.Arc)));
        }

        if (!CreationPoint.Finite(options.Offset) || options.Offset <= 0)
        {
            return Unavailable(
                "请明确提供图纸单位的有限正数偏移。",
                result);
        }

        int itemNumber = 0;
        // The preliminary plans are discarded, and item numbers start at 1 and continue across
        // contours.
        result.Clear();

        for (int contourIndex = 0; contourIndex < contours.Count; contourIndex++)
        {
            RangeDimensionContour contour = contours[contourIndex];
            double signedArea = signedAreas[contourIndex];

            // A zero area gives sign 0, which puts the location on the edge; the position check
            // below then rejects it.
            int outsideSign = Math.Sign(signedArea);
            if (options.Side == RangeDimensionSide.Outside ||
                (options.Side == RangeDimensionSide.Region &&
                 contour.Role == RangeContourRole.Void))
            {
                outsideSign = -outsideSign;
            }

            List<RangeDimensionEdgeItem> items = [];
            List<int> contourArcSegmentIndices = [];

            for (int index = 0; index < contour.Segments.Count; index++)
            {
                CurveCreationGeometry segment = contour.Segments[index];
                if (segment.Kind == CurveCreationGeometryKind.Arc)
                {
                    contourArcSegmentIndices.Add(index);
                    continue;
                }

                CreationPoint first = options.Frame.ToLocal(segment.First);
                CreationPoint second = options.Frame.ToLocal(segment.Second);
                // Local Z is dropped, so lengths are measured in the frame's plane. For example,
                // an edge from (0,0) to (4,0) gives length 4, normal (0,1) and angle 0; with sign
                // 1 and offset 2, the location is local (2,2).
                CreationVector displacement = new(
                    second.X - first.X,
                    second.Y - first.Y,
                    0);

                double length = Math.Sqrt(displacement.LengthSquared);
                if (!CreationPoint.Finite(length) ||
                    length <= options.LengthTolerance)
                {
                    return Unavailable(
                        "原始直边在工作平面退化，不能创建。",
                        result);
                }

                var normal = new CreationVector(
                    -displacement.Y / length,
                    displacement.X / length,
                    0);

                // Halving before adding keeps very large coordinates from overflowing in the sum.
                var middle = new CreationPoint(
                    (first.X / 2) + (second.X / 2),
                    (first.Y / 2) + (second.Y / 2),
                    0);

                CreationPoint dimensionLocation = options.Frame.ToWorld(
                    middle + (normal * (outsideSign * options.Offset)));

                // For example, length 4 with factor 2 gives a measured value of 8.
                double accurateLength = length * measurementFactor;
                // Converting the location back must leave it strictly on the chosen side of the
                // edge; this catches overflow and offsets lost to floating-point precision at
                // large coordinates.
                if (!(dimensionLocation.IsFinite &&
                      CreationPoint.Finite(accurateLength)) ||
                    (options.Frame.ToLocal(dimensionLocation) - middle)
                        .Dot(normal) * outsideSign <= 0)
                {
                    return Unavailable(
                        "偏移或测量溢出，或小于当前坐标可表达精度。",
                        result);
                }

                items.Add(new RangeDimensionEdgeItem(
                    contour.Key,
                    index,
                    new DimensionCreationItem(
                        ++itemNumber,
                        segment.First,
                        segment.Second,
                        dimensionLocation,
                        Math.Atan2(displacement.Y, displacement.X),
                        length,
                        accurateLength)));
            }

            result.Add(new RangeDimensionContourPlan(
                contour,
                signedArea,
                items,
                contourArcSegmentIndices));
        }

        if (result.Sum(static contour => contour.Items.Count) == 0)
        {
            return Unavailable(
                "所有边均为圆弧，没有可创建的直边尺寸；弧长保留后续阶段。",
                result);
        }

        // Plans that include arcs are still returned with the reason, so a caller can see which
        // edges were left out.
        if (result.Any(static contour => contour.ArcSegmentIndices.Count > 0) &&
            !options.AllowStraightEdgesOnly)
        {
            return Unavailable(
                "包含明确未标注的弧边；须授权仅创建直边，不能以弦长替代弧长。",
                result);
        }

        return new RangeDimensionCreationPlan(result, null);
    }

    private static RangeDimensionCreationPlan Unavailable(
        string reason,
        List<RangeDimensionContourPlan> accumulated)
    {
        // A null reason marks success; any non-null reason marks the plan as unavailable.
        return new RangeDimensionCreationPlan(accumulated, reason);
    }
}
