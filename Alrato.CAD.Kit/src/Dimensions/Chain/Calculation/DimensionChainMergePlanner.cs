/*
 * Checks that a set of linear dimensions forms one unbroken chain along a reference dimension's
 * axis and, if so, builds a merge plan that spans the chain's outer definition points. Build
 * validates the arguments and the reference, then projects each input onto the reference axis to
 * get an interval. It sorts the intervals and requires each to meet the previous one within the
 * linear tolerance. It derives a measurement-per-axis-unit ratio from the reference, checks every
 * input's own measurement against that ratio, and scales the total chain length by it. Every
 * failure throws ArgumentException.
 */
using Alrato.CAD.Kit.Dimensions.Chain.Models;

namespace Alrato.CAD.Kit.Dimensions.Chain.Calculation;

public static class DimensionChainMergePlanner
{
    /// <summary>
    /// Relative margin; it is multiplied by a measurement's magnitude and added to the absolute
    /// tolerance, so larger measurements get proportionally more room for floating-point rounding.
    /// </summary>
    private const double MeasurementPrecisionMargin = 1.4210854715202004E-14d;

    public static DimensionChainMergePlan Build(
        IReadOnlyList<DimensionChainInput> inputs,
        string referenceKey,
        DimensionChainMergeOptions options)
    {
        if (inputs is null) throw new ArgumentNullException(nameof(inputs));
        if (options is null) throw new ArgumentNullException(nameof(options));
        options.Validate();
        if (inputs.Count < 2)
        {
            throw new ArgumentException("至少需要两个不同的标注；单一结果无需再次合并。");
        }

        // Keys must be non-empty and unique under ordinal comparison, because the reference lookup
        // and the final ordering both use the key as identity.
        if (inputs.Any(static item => item is null || string.IsNullOrEmpty(item.Key))
            || inputs.Select(static item => item.Key).Distinct(StringComparer.Ordinal).Count() != inputs.Count)
        {
            throw new ArgumentException("输入包含空对象或重复对象键。");
        }

        var reference = inputs.SingleOrDefault(item => item.Key == referenceKey)
            ?? throw new ArgumentException("基准标注必须来自本次选集。", nameof(referenceKey));
        var referenceNormal = ChainGeometry.Unit(reference.Normal);
        var referenceAxis = ChainGeometry.Unit(reference.Direction);
        var linearTolerance = options.LinearTolerance;
        // For unit vectors the dot product is the cosine of the angle between them, so the axis
        // may deviate from perpendicular to the normal by only about 1e-8 radians.
        if (Math.Abs(ChainGeometry.Dot(referenceNormal, referenceAxis)) > Math.Sin(1.0e-8d))
        {
            throw new ArgumentException("基准标注轴不在其工作平面内。");
        }

        var intervals = new List<Interval>();
        foreach (var input in inputs)
        {
            // Enum.IsDefined on the runtime type rejects kinds cast from undefined integers. A
            // zero measurement is rejected here before it can reach the ratio checks.
            if (!Enum.IsDefined(input.Kind.GetType(), input.Kind) || !ChainGeometry.Finite(input.Measurement) || input.Measurement == 0.0d
                || new[] { input.First, input.Second, input.DimensionLinePoint, input.TextPosition }.Any(static point => !ChainGeometry.Finite(point)))
            {
                throw Rejected(input, "坐标、测量或类型无效");
            }

            if (!ChainGeometry.SameDirection(referenceNormal, ChainGeometry.Unit(input.Normal))
                || !ChainGeometry.SameDirection(referenceAxis, ChainGeometry.Unit(input.Direction)))
            {
                throw Rejected(input, "法向或标注轴不同向，不能把反向标注强行合并");
            }

            foreach (var point in new[] { input.First, input.Second, input.DimensionLinePoint, input.TextPosition })
            {
                // Signed distance along the normal from the reference dimension line point. All
                // four points of every input must lie within tolerance of the reference plane.
                var offset = ChainGeometry.Dot(ChainGeometry.Difference(point, reference.DimensionLinePoint), referenceNormal);
                if (!ChainGeometry.Finite(offset) || Math.Abs(offset) > linearTolerance)
                {
                    throw Rejected(input, "不在基准工作平面内");
                }
            }

            if (input.StyleSignature != reference.StyleSignature || input.AppearanceSignature != reference.AppearanceSignature)
            {
                throw Rejected(input, "有效样式、图层或显示属性不一致");
            }

            // Axis coordinates are measured from the reference dimension line point; First at 10
            // and Second at 25 give a span of 15. Reversed definition points give a negative span
            // and are rejected, not swapped.
            var start = ChainGeometry.Dot(ChainGeometry.Difference(input.First, reference.DimensionLinePoint), referenceAxis);
            var end = ChainGeometry.Dot(ChainGeometry.Difference(input.Second, reference.DimensionLinePoint), referenceAxis);
            var span = end - start;
            if (!ChainGeometry.Finite(start) || !ChainGeometry.Finite(end) || !ChainGeometry.Finite(span) || span <= linearTolerance)
            {
                throw Rejected(input, "尺寸退化、长度溢出或定义点方向反向");
            }

            // An aligned dimension measures the true First-to-Second vector, so that vector must
            // itself point along the axis, not only its projection.
            if (input.Kind == DimensionChainKind.Aligned
                && !ChainGeometry.SameDirection(referenceAxis, ChainGeometry.Unit(ChainGeometry.Difference(input.Second, input.First))))
            {
                throw Rejected(input, "对齐标注的真实定义点与公共测量轴不兼容");
            }

            intervals.Add(new Interval(input, start, end));
        }

        // Sorting by end and then key after start keeps the order deterministic when starts tie.
        var ordered = intervals
            .OrderBy(static item => item.Start)
            .ThenBy(static item => item.End)
            .ThenBy(static item => item.Input.Key, StringComparer.Ordinal)
            .ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            // With tolerance 0.01, intervals [0,10] and [10.005,20] give a gap of 0.005 and pass.
            // A gap below minus the tolerance means overlap.
            var gap = ordered[index].Start - ordered[index - 1].End;
            if (!ChainGeometry.Finite(gap) || gap > linearTolerance)
            {
                throw Rejected(ordered[index].Input, "尺寸链存在超过容差的间隙，或包含多条独立链");
            }

            if (gap < -linearTolerance)
            {
                throw Rejected(ordered[index].Input, "尺寸链重叠、重复或分支，端点关系有歧义");
            }
        }

        // Each gap can pass on its own yet still add up. With tolerance 0.01, three gaps of 0.008
        // differ from the summed spans by 0.024 and fail.
        var chainLength = ordered[^1].End - ordered[0].Start;
        var coveredLength = ordered.Sum(static item => item.End - item.Start);
        if (!ChainGeometry.Finite(chainLength) || !ChainGeometry.Finite(coveredLength)
            || Math.Abs(chainLength - coveredLength) > linearTolerance)
        {
            throw new ArgumentException("累计间隙或重叠超过连接容差；未合并。");
        }

        var chainFirst = ordered[0].Input.First;
        var chainSecond = ordered[^1].Input.Second;
        if (reference.Kind == DimensionChainKind.Aligned
            && !ChainGeometry.SameDirection(referenceAxis, ChainGeometry.Unit(ChainGeometry.Difference(chainSecond, chainFirst))))
        {
            throw new ArgumentException("外侧原定义点不满足基准对齐标注的方向，不能通过移动端点凑成合并。");
        }

        var referenceInterval = intervals.Single(item => item.Input.Key == referenceKey);
        var sourceRatioDenominator = referenceInterval.End - referenceInterval.Start;
        // With reference measurement 30 over a span of 15 the ratio is 2, so a 40-unit chain
        // projects to 80. The span already exceeds the tolerance, so the divisor is positive.
        var projectionRatio = reference.Measurement / sourceRatioDenominator;
        var projectedMeasurement = projectionRatio * chainLength;
        // Scaling by the ratio converts the axis tolerance into measurement units.
        var stableRatioTolerance = linearTolerance * Math.Abs(projectionRatio);
        if (!ChainGeometry.Finite(projectionRatio) || projectionRatio == 0.0d || !ChainGeometry.Finite(projectedMeasurement)
            || !ChainGeometry.Finite(stableRatioTolerance) || stableRatioTolerance <= 0.0d)
        {
            throw new ArgumentException("基准测量比例或结果溢出，无法可靠校验。");
        }

        foreach (var item in intervals)
        {
            // Each measurement must equal its own span times the shared ratio, which also rejects
            // any input whose measurement sign differs from the reference's.
            var differenceRatio = projectionRatio * (item.End - item.Start);
            var observedTolerance = stableRatioTolerance + (Math.Abs(differenceRatio) * MeasurementPrecisionMargin);
            if (!ChainGeometry.Finite(differenceRatio) || Math.Abs(item.Input.Measurement - differenceRatio) > observedTolerance)
            {
                throw Rejected(item.Input, "原生测量信息与统一投影不等价");
            }
        }

        var projectionTolerance = stableRatioTolerance + (Math.Abs(projectedMeasurement) * MeasurementPrecisionMargin);

        return new DimensionChainMergePlan(
            reference,
            ordered.Select(static item => item.Input.Key),
            chainFirst,
            chainSecond,
            projectedMeasurement,
            projectionTolerance);
    }

    private static ArgumentException Rejected(DimensionChainInput input, string reason)
    {
        return new ArgumentException($"对象 {input.Key}：{reason}。");
    }

    /// <summary>
    /// An input paired with its projected start and end on the reference axis.
    /// </summary>
    private sealed record Interval(DimensionChainInput Input, double Start, double End);
}
