/*
 * Supplies the vector math the chain merge relies on: finiteness checks, differences, dot and
 * cross products, lengths, normalization and a tolerant same-direction test.
 */
using Alrato.CAD.Kit.Dimensions.Chain.Models;

namespace Alrato.CAD.Kit.Dimensions.Chain.Calculation;

/// <summary>此功能专用的不可变向量运算。</summary>
internal static class ChainGeometry
{
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    internal static bool Finite(ChainPoint point) => Finite(point.X) && Finite(point.Y) && Finite(point.Z);
    internal static ChainPoint Difference(ChainPoint first, ChainPoint second) => new(first.X - second.X, first.Y - second.Y, first.Z - second.Z);
    internal static double Dot(ChainPoint first, ChainPoint second) => first.X * second.X + first.Y * second.Y + first.Z * second.Z;

    internal static ChainPoint Cross(ChainPoint first, ChainPoint second) => new(
        first.Y * second.Z - first.Z * second.Y,
        first.Z * second.X - first.X * second.Z,
        first.X * second.Y - first.Y * second.X);

    internal static double Length(ChainPoint point) => Math.Sqrt(Dot(point, point));

    internal static ChainPoint Unit(ChainPoint point)
    {
        // Dividing by the largest absolute component before squaring keeps Length from overflowing
        // or underflowing; for example (3e200, 4e200, 0) scales to (0.75, 1, 0), length 1.25,
        // giving (0.6, 0.8, 0).
        double magnitude = Math.Max(Math.Abs(point.X), Math.Max(Math.Abs(point.Y), Math.Abs(point.Z)));
        // NaN or infinite components and the zero vector all throw.
        if (!Finite(point) || !Finite(magnitude) || magnitude == 0.0) throw new ArgumentException("标注轴或法向不是有效的非零方向。");
        ChainPoint scaled = new(point.X / magnitude, point.Y / magnitude, point.Z / magnitude);
        double length = Length(scaled);
        return new ChainPoint(scaled.X / length, scaled.Y / length, scaled.Z / length);
    }

    /// <summary>
    /// A positive dot product rules out opposite directions. The cross-product length equals the
    /// sine of the angle only for unit vectors, such as those from Unit.
    /// </summary>
    internal static bool SameDirection(ChainPoint first, ChainPoint second)
        => Dot(first, second) > 0.0 && Length(Cross(first, second)) <= Math.Sin(DimensionChainMergeOptions.AngularToleranceRadians);
}
