// Stand-in for CSMath (shipped with ACadSharp, not served): the point types DwgPreview.AlbeDor uses.
using System;

namespace CSMath
{
    /// <summary>A 2D point or vector.</summary>
    public readonly struct XY
    {
        public XY(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public override string ToString() => $"{X},{Y}";
    }

    /// <summary>A 3D point or vector.</summary>
    public readonly struct XYZ : IEquatable<XYZ>
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ AxisX => new XYZ(1, 0, 0);
        public static XYZ AxisY => new XYZ(0, 1, 0);
        public static XYZ AxisZ => new XYZ(0, 0, 1);

        public bool Equals(XYZ other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is XYZ other && Equals(other);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public static bool operator ==(XYZ a, XYZ b) => a.Equals(b);
        public static bool operator !=(XYZ a, XYZ b) => !a.Equals(b);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    /// <summary>Named by DwgPreview.AlbeDor in a <c>using static</c>; none of its helpers is called.</summary>
    public static class MathHelper
    {
    }
}
