using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 二维向量/点（three.js Vector2 语义：变更方法修改自身并返回 this）。
    /// </summary>
    public class Vector2 : IIOArray
    {
        public double X;
        public double Y;

        public Vector2()
        {
        }

        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Each get returns a new vector, so callers may change it.
        /// </summary>
        public static Vector2 Zero => new Vector2(0, 0);
        public static Vector2 One => new Vector2(1, 1);
        public static Vector2 UnitX => new Vector2(1, 0);
        public static Vector2 UnitY => new Vector2(0, 1);

        /// <summary>
        /// X read as a width when the vector holds a size.
        /// </summary>
        public double Width { get => X; set => X = value; }
        public double Height { get => Y; set => Y = value; }
        public double x { get => X; set => X = value; }
        public double y { get => Y; set => Y = value; }

        public Vector2 Set(double x, double y)
        {
            X = x;
            Y = y;
            return this;
        }

        public Vector2 SetX(double x)
        {
            X = x;
            return this;
        }

        public Vector2 SetY(double y)
        {
            Y = y;
            return this;
        }

        /// <summary>
        /// Unit vector (cos, sin) of the angle in radians.
        /// </summary>
        public Vector2 SetFromAngle(double angle)
        {
            X = Math.Cos(angle);
            Y = Math.Sin(angle);
            return this;
        }

        public Vector2 SetLength(double length)
        {
            return Normalize().MultiplyScalar(length);
        }

        public virtual Vector2 Clone()
        {
            return new Vector2(X, Y);
        }

        public virtual Vector2 Copy(Vector2 v)
        {
            X = v.X;
            Y = v.Y;
            return this;
        }

        public Vector2 Add(Vector2 v)
        {
            X += v.X;
            Y += v.Y;
            return this;
        }

        public Vector2 Add(double x, double y)
        {
            X += x;
            Y += y;
            return this;
        }

        public Vector2 AddScaledVector(Vector2 v, double s)
        {
            X += v.X * s;
            Y += v.Y * s;
            return this;
        }

        public Vector2 AddVectors(Vector2 a, Vector2 b)
        {
            X = a.X + b.X;
            Y = a.Y + b.Y;
            return this;
        }

        public Vector2 Sub(Vector2 v)
        {
            X -= v.X;
            Y -= v.Y;
            return this;
        }

        public Vector2 Sub(double x, double y)
        {
            X -= x;
            Y -= y;
            return this;
        }

        public Vector2 SubVectors(Vector2 a, Vector2 b)
        {
            X = a.X - b.X;
            Y = a.Y - b.Y;
            return this;
        }

        public Vector2 MultiplyScalar(double s)
        {
            X *= s;
            Y *= s;
            return this;
        }

        public Vector2 DivideScalar(double s)
        {
            return MultiplyScalar(1 / s);
        }

        public Vector2 Negate()
        {
            X = -X;
            Y = -Y;
            return this;
        }

        public double Dot(Vector2 v)
        {
            return X * v.X + Y * v.Y;
        }

        /// <summary>
        /// z of the 3D cross product: x1*y2 - y1*x2.
        /// </summary>
        public double Cross(Vector2 v)
        {
            return X * v.Y - Y * v.X;
        }

        public double LengthSq()
        {
            return X * X + Y * Y;
        }

        public double Length()
        {
            return Math.Sqrt(X * X + Y * Y);
        }

        /// <summary>
        /// A zero vector stays zero.
        /// </summary>
        public Vector2 Normalize()
        {
            var len = Length();
            return DivideScalar(len == 0 ? 1 : len);
        }

        public Vector2 GetNormalized()
        {
            return Clone().Normalize();
        }

        /// <summary>
        /// Angle to the +X axis in radians, in [0, 2π).
        /// </summary>
        public double Angle()
        {
            var angle = Math.Atan2(-Y, -X) + Math.PI;
            return angle >= 2 * Math.PI ? angle - 2 * Math.PI : angle;
        }

        /// <summary>
        /// Unsigned angle between the two directions in radians, in [0, π].
        /// </summary>
        public double AngleTo(Vector2 v)
        {
            var denominator = Math.Sqrt(LengthSq() * v.LengthSq());
            if (denominator == 0) return Math.PI / 2;
            var theta = Dot(v) / denominator;
            return Math.Acos(MathEx.Clamp(theta, -1, 1));
        }

        public double DistanceTo(Vector2 v)
        {
            return Math.Sqrt(DistanceToSquared(v));
        }

        public double DistanceToSquared(Vector2 v)
        {
            var dx = X - v.X;
            var dy = Y - v.Y;
            return dx * dx + dy * dy;
        }

        public Vector2 Lerp(Vector2 v, double alpha)
        {
            X += (v.X - X) * alpha;
            Y += (v.Y - Y) * alpha;
            return this;
        }

        public Vector2 LerpVectors(Vector2 v1, Vector2 v2, double alpha)
        {
            X = v1.X + (v2.X - v1.X) * alpha;
            Y = v1.Y + (v2.Y - v1.Y) * alpha;
            return this;
        }

        /// <summary>
        /// Treats this as a point: the translation of the matrix applies.
        /// </summary>
        public Vector2 ApplyMatrix3(Matrix3 m)
        {
            double x = X, y = Y;
            var e = m.Elements;
            X = e[0] * x + e[3] * y + e[6];
            Y = e[1] * x + e[4] * y + e[7];
            return this;
        }

        public Vector2 RotateAround(Vector2 center, double angle)
        {
            return RotateAround(center.X, center.Y, angle);
        }

        /// <summary>
        /// Rotates counter-clockwise by angle (radians) about (cx, cy).
        /// </summary>
        public Vector2 RotateAround(double cx, double cy, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double x = X - cx;
            double y = Y - cy;
            X = x * c - y * s + cx;
            Y = x * s + y * c + cy;
            return this;
        }

        /// <summary>
        /// Reflects this point about the line through axisStart along axisDir.
        /// </summary>
        public Vector2 Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            var dir = axisDir.Clone().Normalize();
            double dx = X - axisStart.X, dy = Y - axisStart.Y;
            var t = dx * dir.X + dy * dir.Y;
            double fx = axisStart.X + dir.X * t, fy = axisStart.Y + dir.Y * t;
            X = 2 * fx - X;
            Y = 2 * fy - Y;
            return this;
        }

        public Vector3 ToVector3(double z = 0)
        {
            return new Vector3(X, Y, z);
        }

        /// <summary>
        /// Exact comparison.
        /// </summary>
        public bool Equals(Vector2 v)
        {
            return v is not null && X == v.X && Y == v.Y;
        }

        public bool Equals(Vector2 v, double eps)
        {
            return v is not null && Math.Abs(X - v.X) < eps && Math.Abs(Y - v.Y) < eps;
        }

        public bool Equals(IIOArray obj)
        {
            return Equals(obj as Vector2);
        }

        /// <summary>
        /// Each component within eps.
        /// </summary>
        public bool Similarity(Vector2 v, double eps = GeoUtil.EPSILON)
        {
            return GeoUtil.Vec2EQ(this, v, eps);
        }

        public bool Vec2EQ(Vector2 v, double eps = GeoUtil.EPSILON)
        {
            return GeoUtil.Vec2EQ(this, v, eps);
        }

        /// <summary>
        /// The two points at ±width along the normal: (outer, inner).
        /// </summary>
        public (Vector2, Vector2) WideningByNormal(Vector2 normal, double width)
        {
            var n = normal.Clone().Normalize();
            return (Clone().AddScaledVector(n, width), Clone().AddScaledVector(n, -width));
        }

        /// <summary>
        /// The two points at ±width across the tangent: (outer, inner), outer on the right.
        /// </summary>
        public (Vector2, Vector2) WideningByTangent(Vector2 tangent, double width)
        {
            return WideningByNormal(new Vector2(tangent.Y, -tangent.X), width);
        }

        public void Deconstruct(out double x, out double y)
        {
            x = X;
            y = Y;
        }

        public Vector2 FromArray(double[] array, int offset = 0)
        {
            X = array[offset];
            Y = array[offset + 1];
            return this;
        }

        IIOArray IIOArray.FromArray(double[] array, int offset)
        {
            return FromArray(array, offset);
        }

        public double[] ToArray(double[] array = null, int offset = 0)
        {
            if (array == null) array = new double[2];
            array[offset] = X;
            array[offset + 1] = Y;
            return array;
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }

        public static double Distance(Vector2 a, Vector2 b)
        {
            return a.DistanceTo(b);
        }

        public static double Dot(Vector2 a, Vector2 b)
        {
            return a.Dot(b);
        }

        public static double Cross(Vector2 a, Vector2 b)
        {
            return a.Cross(b);
        }

        /// <summary>
        /// Angle of b less angle of a, in radians.
        /// </summary>
        public static double GetAngle(Vector2 a, Vector2 b)
        {
            return b.Angle() - a.Angle();
        }

        /// <summary>
        /// Signed angle from a to b in radians, in (-π, π]; counter-clockwise is positive.
        /// </summary>
        public static double SignedAngleInRadian(Vector2 from, Vector2 to)
        {
            return Math.Atan2(from.Cross(to), from.Dot(to));
        }

        /// <summary>
        /// Signed angle from a to b in degrees.
        /// </summary>
        public static double SignedAngle(Vector2 from, Vector2 to)
        {
            return SignedAngleInRadian(from, to) * 180 / Math.PI;
        }

        /// <summary>
        /// True when a, b, c turn clockwise.
        /// </summary>
        public static bool Clockwise(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b - a).Cross(c - b) < 0;
        }

        /// <summary>
        /// The point at dist from origin in the direction of angle (radians).
        /// </summary>
        public static Vector2 Polar(Vector2 origin, double dist, double angle)
        {
            return new Vector2(origin.X + dist * Math.Cos(angle), origin.Y + dist * Math.Sin(angle));
        }

        public static Vector2 RotateInRadian(Vector2 v, double angle)
        {
            return v.Clone().RotateAround(0, 0, angle);
        }

        public static Vector2 RotateInRadian(Vector2 v, Vector2 center, double angle)
        {
            return v.Clone().RotateAround(center, angle);
        }

        public static Vector2 RotateInDegree(Vector2 v, double angle)
        {
            return RotateInRadian(v, angle * Math.PI / 180);
        }

        public static Vector2 RotateInDegree(Vector2 v, Vector2 center, double angle)
        {
            return RotateInRadian(v, center, angle * Math.PI / 180);
        }

        /// <summary>
        /// Points compare by value: the callers test "same point" with == and !=, key point
        /// graphs by Vector2 and close a polyline when its last end equals its first start.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator *(Vector2 a, double s) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator *(double s, Vector2 a) => new Vector2(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, double s) => new Vector2(a.X / s, a.Y / s);
    }
}
