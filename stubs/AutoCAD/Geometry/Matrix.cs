// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Geometry (not the real library):
// 3D and 2D transformation matrices, coordinate systems and planes.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>A 4x4 affine matrix, row-major, acting on column vectors.</summary>
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        readonly double[] _m; // null means identity (the default value)

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("A Matrix3d takes 16 values.", nameof(data));
            _m = (double[])data.Clone();
        }

        double[] M => _m ?? IdentityArray();

        static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public double this[int row, int column] => M[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(IdentityArray());

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double factor, Point3d center)
        {
            var c = center;
            return new Matrix3d(new double[]
            {
                factor, 0, 0, c.X * (1 - factor), 0, factor, 0, c.Y * (1 - factor), 0, 0, factor, c.Z * (1 - factor), 0, 0, 0, 1
            });
        }

        /// <summary>Counterclockwise rotation by <paramref name="angle"/> about an axis through <paramref name="center"/>.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1
            };
            var rot = new Matrix3d(r);
            return Displacement(center.GetAsVector()) * rot * Displacement(-center.GetAsVector());
        }

        /// <summary>Maps coordinates given in system 1 onto system 2.</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            var from = FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis);
            var to = FromAxes(toOrigin, toXAxis, toYAxis, toZAxis);
            return to * from.Inverse();
        }

        static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new Matrix3d(new double[]
        {
            x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1
        });

        /// <summary>From the object coordinate system of <paramref name="normal"/> (arbitrary-axis rule) to world.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var x = z.GetPerpendicularVector();
            var y = z.CrossProduct(x).GetNormal();
            return FromAxes(Point3d.Origin, x, y, z);
        }

        public static Matrix3d PlaneToWorld(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            return FromAxes(cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis);
        }

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();

        public static Matrix3d Projection(Plane plane, Vector3d direction)
        {
            var n = plane.Normal.GetNormal();
            var d = direction;
            var dn = d.DotProduct(n);
            var p = plane.PointOnPlane.GetAsVector();
            var pn = p.DotProduct(n);
            // x' = x - d * ((x - p)·n / d·n)
            var r = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    r[i * 4 + j] = (i == j ? 1 : 0) - d[i] * n[j] / dn;
                r[i * 4 + 3] = d[i] * pn / dn;
            }
            r[15] = 1;
            return new Matrix3d(r);
        }

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(
            new Point3d(M[3], M[7], M[11]),
            new Vector3d(M[0], M[4], M[8]),
            new Vector3d(M[1], M[5], M[9]));

        public Vector3d Translation => new Vector3d(M[3], M[7], M[11]);

        public double[] ToArray() => (double[])M.Clone();

        public double GetDeterminant()
        {
            var m = M;
            return m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
        }

        public double GetScale() => Math.Pow(Math.Abs(GetDeterminant()), 1.0 / 3);

        public bool IsEqualTo(Matrix3d other) => IsEqualTo(other, Tolerance.Global);

        public bool IsEqualTo(Matrix3d other, Tolerance tol)
        {
            var a = M; var b = other.M;
            for (int i = 0; i < 16; i++) if (Math.Abs(a[i] - b[i]) > tol.EqualVector) return false;
            return true;
        }

        public Matrix3d Inverse()
        {
            var a = M;
            var inv = new double[16];
            // General 4x4 inverse (cofactor expansion).
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            var det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            if (det == 0) throw new InvalidOperationException("The matrix is singular.");
            for (int i = 0; i < 16; i++) inv[i] /= det;
            return new Matrix3d(inv);
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            double x = m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3];
            double y = m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7];
            double z = m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11];
            double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
            return w == 1 || w == 0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
        }

        internal Vector3d Apply(Vector3d v)
        {
            var m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M; var y = b.M; var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);

        public bool Equals(Matrix3d other)
        {
            var a = M; var b = other.M;
            for (int i = 0; i < 16; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix3d m && Equals(m);

        public override int GetHashCode()
        {
            int h = 17;
            foreach (var v in M) h = h * 31 + v.GetHashCode();
            return h;
        }

        public override string ToString() => "(" + string.Join(",", M) + ")";
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
            Zaxis = xAxis.CrossProduct(yAxis).GetNormal();
        }

        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    /// <summary>An unbounded plane through a point with a normal.</summary>
    public class Plane : Entity3d
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
        }

        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis) : this(origin, uAxis.CrossProduct(vAxis)) { }

        public Point3d PointOnPlane { get; private set; }
        public Vector3d Normal { get; private set; }

        internal Vector3d XAxisOfPlane => Normal.GetPerpendicularVector();
        internal Vector3d YAxisOfPlane => Normal.CrossProduct(XAxisOfPlane).GetNormal();

        public CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(PointOnPlane, XAxisOfPlane, YAxisOfPlane);

        public void Set(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }

        /// <summary>Plane coefficients a,b,c,d of ax+by+cz+d=0.</summary>
        public double DistanceTo(Point3d point) => Math.Abs((point - PointOnPlane).DotProduct(Normal));

        public Point3d[] IntersectWith(LinearEntity3d line) => IntersectWith(line, Tolerance.Global);

        public Point3d[] IntersectWith(LinearEntity3d line, Tolerance tol)
        {
            var d = line.Direction.DotProduct(Normal);
            if (Math.Abs(d) <= tol.EqualVector) return Array.Empty<Point3d>();
            var t = (PointOnPlane - line.PointOnLine).DotProduct(Normal) / d;
            return new[] { line.PointOnLine + line.Direction * t };
        }

        public override Entity3d TransformBy(Matrix3d m)
        {
            PointOnPlane = PointOnPlane.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            return this;
        }
    }
}
