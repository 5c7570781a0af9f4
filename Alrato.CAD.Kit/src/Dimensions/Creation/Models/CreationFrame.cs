/*
 * Immutable 3D point, vector and plane-frame types. Subtracting two points gives a vector, a
 * scaled vector can be added back onto a point, and a frame made of an origin and two axes
 * converts points between world and local coordinates, using the cross product of its axes as
 * local Z.
 */
namespace Alrato.CAD.Kit.Dimensions.Creation.Models;

public readonly record struct CreationPoint(double X, double Y, double Z = 0d)
{
    public static CreationPoint Origin => new(0d, 0d, 0d);

    public bool IsFinite => Finite(X) && Finite(Y) && Finite(Z);
    public double DistanceTo(CreationPoint other) => Math.Sqrt((this - other).LengthSquared);
    public static CreationVector operator -(CreationPoint a, CreationPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static CreationPoint operator +(CreationPoint point, CreationVector vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
    /// <summary>
    /// False for NaN and for both infinities, so IsFinite rejects any coordinate that is not an
    /// ordinary number.
    /// </summary>
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

public readonly record struct CreationVector(double X, double Y, double Z)
{
    public double LengthSquared => (X * X) + (Y * Y) + (Z * Z);
    public bool IsFinite => CreationPoint.Finite(X) && CreationPoint.Finite(Y) && CreationPoint.Finite(Z);
    public double Dot(CreationVector other) => (X * other.X) + (Y * other.Y) + (Z * other.Z);
    public CreationVector Cross(CreationVector other) => new((Y * other.Z) - (Z * other.Y), (Z * other.X) - (X * other.Z), (X * other.Y) - (Y * other.X));
    public static CreationVector operator *(CreationVector value, double factor) => new(value.X * factor, value.Y * factor, value.Z * factor);
}

public sealed record CreationFrame(CreationPoint Origin, CreationVector XAxis, CreationVector YAxis)
{
    public static CreationFrame World => new(CreationPoint.Origin, new(1, 0, 0), new(0, 1, 0));
    /// <summary>
    /// The cross product XAxis × YAxis gives the local Z direction. For World it is (0,0,1).
    /// </summary>
    public CreationVector Normal => XAxis.Cross(YAxis);
    /// <summary>
    /// Projects the offset from Origin onto each axis with dot products. This undoes ToWorld only
    /// when the axes are perpendicular unit vectors. For example, with origin (1,1,0) and World
    /// axes, (3,4,0) maps to (2,3,0).
    /// </summary>
    public CreationPoint ToLocal(CreationPoint point)
    {
        var delta = point - Origin;
        return new(delta.Dot(XAxis), delta.Dot(YAxis), delta.Dot(Normal));
    }
    public CreationPoint ToWorld(CreationPoint point) => Origin + (XAxis * point.X) + (YAxis * point.Y) + (Normal * point.Z);
}
