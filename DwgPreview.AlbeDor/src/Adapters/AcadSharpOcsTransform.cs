/*
 * Builds the object coordinate system for a plane normal with the DXF arbitrary axis algorithm,
 * then maps plane-local points and angles into world coordinates. For produces unit X, Y and
 * normal axes. The point and angle methods combine those axes, with shortcuts when the normal is
 * +Z or -Z. Arc endpoints go through the same mapping but stay in counter-clockwise order.
 */
using System;

namespace DwgPreview.AlbeDor.Adapters
{
    internal sealed class AcadSharpOcsTransform
    {
        /// <summary>
        /// Cutoff from the arbitrary axis algorithm: a normal whose X and Y parts are both below
        /// 1/64 counts as near world Z, so its X axis comes from world Y instead of world Z.
        /// </summary>
        private const double AxisThreshold = 1d / 64d;

        private AcadSharpOcsTransform(CSMath.XYZ axisX, CSMath.XYZ axisY, CSMath.XYZ normal, bool isWorldPlane, bool isNegativeWorldPlane)
        {
            AxisX = axisX;
            AxisY = axisY;
            Normal = normal;
            IsWorldPlane = isWorldPlane;
            IsNegativeWorldPlane = isNegativeWorldPlane;
        }

        public CSMath.XYZ AxisX { get; }
        public CSMath.XYZ AxisY { get; }
        public CSMath.XYZ Normal { get; }
        public bool IsWorldPlane { get; }
        public bool IsNegativeWorldPlane { get; }

        public static AcadSharpOcsTransform For(CSMath.XYZ normal)
        {
            double length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            // A zero, tiny, NaN or infinite normal falls back to the identity world plane instead
            // of dividing by a near-zero length.
            if (!PreviewCompatibility.IsFinite(length) || length < 1e-12)
                return new AcadSharpOcsTransform(CSMath.XYZ.AxisX, CSMath.XYZ.AxisY, CSMath.XYZ.AxisZ, true, false);

            CSMath.XYZ z = new CSMath.XYZ(normal.X / length, normal.Y / length, normal.Z / length);
            // Both flags are tested with a 1e-9 tolerance after normalizing, so (0,0,5) counts as
            // the world plane and (0,0,-5) as the negative one.
            bool world = Math.Abs(z.X) < 1e-9 && Math.Abs(z.Y) < 1e-9 && Math.Abs(z.Z - 1d) < 1e-9;
            bool negativeWorld = Math.Abs(z.X) < 1e-9 && Math.Abs(z.Y) < 1e-9 && Math.Abs(z.Z + 1d) < 1e-9;
            // Near-vertical normals take X = worldY × N = (Nz, 0, -Nx), others X = worldZ × N =
            // (-Ny, Nx, 0); for N = (0,0,-1) this gives X = (-1,0,0) and Y = N × X = (0,1,0).
            CSMath.XYZ x = Math.Abs(z.X) < AxisThreshold && Math.Abs(z.Y) < AxisThreshold
                ? Normalize(new CSMath.XYZ(z.Z, 0d, -z.X))
                : Normalize(new CSMath.XYZ(-z.Y, z.X, 0d));
            CSMath.XYZ y = Cross(z, x);
            return new AcadSharpOcsTransform(x, y, z, world, negativeWorld);
        }

        /// <summary>
        /// Only the world XY projection is returned, with the normal's X and Y parts carrying the
        /// elevation; on the world plane the elevation is ignored.
        /// </summary>
        public (double X, double Y) ToWorld2D(double x, double y, double elevation = 0d)
        {
            if (IsWorldPlane) return (x, y);
            double wx = x * AxisX.X + y * AxisY.X + elevation * Normal.X;
            double wy = x * AxisX.Y + y * AxisY.Y + elevation * Normal.Y;
            return (wx, wy);
        }

        /// <summary>Transforms a full vector, preserving its local Z as a signed normal offset.</summary>
        public CSMath.XYZ ToWorld(double x, double y, double elevation = 0d)
        {
            if (IsWorldPlane) return new CSMath.XYZ(x, y, elevation);
            return new CSMath.XYZ(
                x * AxisX.X + y * AxisY.X + elevation * Normal.X,
                x * AxisX.Y + y * AxisY.Y + elevation * Normal.Y,
                x * AxisX.Z + y * AxisY.Z + elevation * Normal.Z);
        }

        public double TransformAngle(double angle)
        {
            if (IsWorldPlane) return NormalizeAngle(angle);
            // With the -Z normal, X maps to -X and Y is unchanged, so a direction a becomes π - a;
            // for example 0 becomes π.
            if (IsNegativeWorldPlane) return NormalizeAngle(Math.PI - angle);

            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            // Rotates the unit direction (cos, sin) through the plane axes and takes the angle of
            // its world XY projection.
            double wx = cos * AxisX.X + sin * AxisY.X;
            double wy = cos * AxisX.Y + sin * AxisY.Y;
            return NormalizeAngle(Math.Atan2(wy, wx));
        }

        /// <summary>An arc remains counter-clockwise; mirrored planes therefore swap and reflect endpoints.</summary>
        public void TransformArcAngles(double startAngle, double endAngle, out double wcsStartAngle, out double wcsEndAngle)
        {
            if (IsWorldPlane)
            {
                wcsStartAngle = NormalizeAngle(startAngle);
                wcsEndAngle = NormalizeAngle(endAngle);
                return;
            }
            if (IsNegativeWorldPlane)
            {
                // Example: an arc from 0 to π/2 becomes π/2 to π; reflecting both ends reverses
                // the sweep, so the reflected end becomes the start.
                wcsStartAngle = NormalizeAngle(Math.PI - endAngle);
                wcsEndAngle = NormalizeAngle(Math.PI - startAngle);
                return;
            }
            // For general planes each endpoint is rotated on its own; a plane facing downward
            // projects mirrored, so start and end swap to keep the arc counter-clockwise.
            wcsStartAngle = TransformAngle(startAngle);
            wcsEndAngle = TransformAngle(endAngle);
            if (Normal.Z < 0d)
            {
                double swap = wcsStartAngle;
                wcsStartAngle = wcsEndAngle;
                wcsEndAngle = swap;
            }
        }

        /// <summary>
        /// Takes the remainder of a full turn and lifts negative results by one turn, so -π/2
        /// becomes 3π/2 and 5π/2 becomes π/2.
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            const double tau = Math.PI * 2d;
            angle %= tau;
            if (angle < 0d) angle += tau;
            return angle;
        }

        private static CSMath.XYZ Cross(CSMath.XYZ a, CSMath.XYZ b)
        {
            return new CSMath.XYZ(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        private static CSMath.XYZ Normalize(CSMath.XYZ v)
        {
            double length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            return length < 1e-12 ? CSMath.XYZ.Zero : new CSMath.XYZ(v.X / length, v.Y / length, v.Z / length);
        }
    }
}
