/*
 * Maps points between a block's local space and the world space of its references, where each
 * reference frame is an origin plus three axis vectors whose lengths carry the scale. The same
 * mapping builds a plan for a new base point. CreatePlan validates the options and every reference
 * transform. For each reference it records where the local base point lands in world space, and
 * whether every resulting move is within tolerance. The inverse mapping solves against normalized
 * axes, so skewed or mirrored frames work as long as they are not close to flat. NaN or infinite
 * coordinates make the public methods throw.
 */
using Alrato.CAD.Kit.Blocks.BasePoint.Models;

namespace Alrato.CAD.Kit.Blocks.BasePoint.Calculation;

public static class BlockBasePointCalculator
{
    public static void ValidateOptions(BlockBasePointOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // Both tolerances are checked here, so every method that calls this works only with
        // finite, positive values.
        if (!Finite(options.DistanceTolerance) || options.DistanceTolerance <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "位置容差必须是有限正数。");
        // The upper bound matters because ValidateTransform compares this tolerance with the
        // triple product of unit axes, whose magnitude never exceeds 1. A tolerance of 1 or more
        // would reject every transform.
        if (!Finite(options.TransformTolerance) || options.TransformTolerance <= 0 || options.TransformTolerance >= 1)
            throw new ArgumentOutOfRangeException(nameof(options), "变换容差必须位于 0 与 1 之间。");
    }

    public static void ValidateTransform(BasePointTransform transform, BlockBasePointOptions options)
    {
        ValidateOptions(options);
        if (transform is null) throw new ArgumentNullException(nameof(transform));
        RequireFinite(transform.Origin);
        var x = Unit(transform.XAxis);
        var y = Unit(transform.YAxis);
        var z = Unit(transform.ZAxis);
        // The triple product of the normalized axes is 1 for orthonormal axes, -1 for a mirrored
        // set, and 0 when an axis lies in the plane of the other two. The absolute value accepts
        // mirroring but rejects near-flat frames, and normalizing first keeps the test independent
        // of scale.
        if (Math.Abs(Dot(x, Cross(y, z))) <= options.TransformTolerance)
            throw new ArgumentException("引用变换退化，无法安全补偿。", nameof(transform));
    }

    public static BasePointVector TransformPoint(BasePointTransform transform, BasePointVector point)
    {
        if (transform is null) throw new ArgumentNullException(nameof(transform));
        // Example: origin (10, 0, 0) with axes (2, 0, 0), (0, 2, 0), (0, 0, 2) maps point (1, 2,
        // 0) to (12, 4, 0).
        var result = Add(transform.Origin, TransformVector(transform, point));
        RequireFinite(result);
        return result;
    }

    public static BasePointVector TransformVector(BasePointTransform transform, BasePointVector vector)
    {
        if (transform is null) throw new ArgumentNullException(nameof(transform));
        RequireFinite(vector);
        // Axes are used unnormalized, so their lengths act as per-axis scale. The origin is not
        // added, which makes this the displacement mapping CreatePlan uses for its no-op test.
        var result = Add(Add(Scale(transform.XAxis, vector.X), Scale(transform.YAxis, vector.Y)),
            Scale(transform.ZAxis, vector.Z));
        RequireFinite(result);
        return result;
    }

    public static BasePointVector InverseTransformPoint(
        BasePointTransform transform, BasePointVector point, BlockBasePointOptions options)
    {
        ValidateTransform(transform, options);
        RequireFinite(point);
        var delta = Subtract(point, transform.Origin);
        var x = Unit(transform.XAxis);
        var y = Unit(transform.YAxis);
        var z = Unit(transform.ZAxis);
        // Solves delta = a·x + b·y + c·z by Cramer's rule on the unit axes, which also works for
        // non-orthogonal axes. Dividing each coefficient by the axis length turns it back into a
        // local coordinate, e.g. XAxis (2, 0, 0) and delta (4, 0, 0) give 4 / 1 / 2 = 2. The
        // earlier ValidateTransform keeps the determinant away from zero.
        var determinant = Dot(x, Cross(y, z));
        var result = new BasePointVector(
            Dot(delta, Cross(y, z)) / determinant / Length(transform.XAxis),
            Dot(delta, Cross(z, x)) / determinant / Length(transform.YAxis),
            Dot(delta, Cross(x, y)) / determinant / Length(transform.ZAxis));
        RequireFinite(result);
        return result;
    }

    public static BlockBasePointPlan CreatePlan(
        BasePointVector localBasePoint,
        IReadOnlyList<BlockBasePointReferenceSnapshot> references,
        BlockBasePointOptions options)
    {
        ValidateOptions(options);
        RequireFinite(localBasePoint);
        if (references is null) throw new ArgumentNullException(nameof(references));
        var changes = new List<BlockBasePointReferenceChange>();
        var keys = new HashSet<int>();
        // The plan is a no-op only if the local offset and every reference's world displacement
        // fall within the distance tolerance. With no references, only the local offset decides.
        bool noOp = Length(localBasePoint) <= options.DistanceTolerance;
        foreach (var reference in references)
        {
            // A repeated key throws before any plan is returned.
            if (!keys.Add(reference.Key)) throw new ArgumentException("引用 Key 不可重复。", nameof(references));
            ValidateTransform(reference.Transform, options);
            noOp &= Length(TransformVector(reference.Transform, localBasePoint)) <= options.DistanceTolerance;
            // Each change stores the world position the new base point takes under that reference,
            // in the same order as the input list.
            changes.Add(new BlockBasePointReferenceChange(
                reference.Key,
                TransformPoint(reference.Transform, localBasePoint)));
        }
        return new BlockBasePointPlan(localBasePoint, noOp, changes.AsReadOnly());
    }

    internal static BasePointVector Add(BasePointVector a, BasePointVector b)
        => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    internal static BasePointVector Subtract(BasePointVector a, BasePointVector b)
        => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static BasePointVector Scale(BasePointVector a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    private static double Dot(BasePointVector a, BasePointVector b)
        => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static BasePointVector Cross(BasePointVector a, BasePointVector b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    private static BasePointVector Unit(BasePointVector vector)
    {
        var magnitude = Length(vector);
        // Only an exact zero length is rejected; a very short vector is still scaled up to unit
        // length.
        if (magnitude == 0) throw new ArgumentException("引用缩放不能为零。");
        return new(vector.X / magnitude, vector.Y / magnitude, vector.Z / magnitude);
    }
    private static double Length(BasePointVector vector)
    {
        RequireFinite(vector);
        // Dividing by the largest absolute component before squaring keeps each square at most 1.
        // For example, (1e200, 1e200, 0) yields about 1.414e200 instead of overflowing to
        // infinity. The final product can still overflow, and that case throws.
        var scale = Math.Max(Math.Abs(vector.X), Math.Max(Math.Abs(vector.Y), Math.Abs(vector.Z)));
        if (scale == 0) return 0;
        var x = vector.X / scale;
        var y = vector.Y / scale;
        var z = vector.Z / scale;
        var magnitude = scale * Math.Sqrt((x * x) + (y * y) + (z * z));
        if (!Finite(magnitude)) throw new ArgumentException("向量超出可计算范围。");
        return magnitude;
    }
    private static void RequireFinite(BasePointVector vector)
    {
        if (!Finite(vector.X) || !Finite(vector.Y) || !Finite(vector.Z))
            throw new ArgumentException("坐标必须是有限数值。");
    }
    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
