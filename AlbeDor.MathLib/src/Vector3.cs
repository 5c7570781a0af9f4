using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 三维向量/点（three.js Vector3 语义：变更方法修改自身并返回 this）。
    /// </summary>
    public class Vector3 : IIOArray
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3()
        {
        }

        public Vector3(double x, double y, double z = 0)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3(Vector2 v, double z)
        {
            X = v.X;
            Y = v.Y;
            Z = z;
        }

        /// <summary>
        /// Each get returns a new vector, so callers may change it.
        /// </summary>
        public static Vector3 Origin => new Vector3(0, 0, 0);
        public static Vector3 XAxis => new Vector3(1, 0, 0);
        public static Vector3 YAxis => new Vector3(0, 1, 0);
        public static Vector3 ZAxis => new Vector3(0, 0, 1);

        public Vector3 Set(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }

        public Vector3 Set(Vector2 v, double z)
        {
            return Set(v.X, v.Y, z);
        }

        public Vector3 SetScalar(double s)
        {
            return Set(s, s, s);
        }

        public Vector3 SetZ(double z)
        {
            Z = z;
            return this;
        }

        public Vector3 SetLength(double length)
        {
            return Normalize().MulScalar(length);
        }

        public virtual Vector3 Clone()
        {
            return new Vector3(X, Y, Z);
        }

        public Vector3 Copy(Vector3 v)
        {
            X = v.X;
            Y = v.Y;
            Z = v.Z;
            return this;
        }

        /// <summary>
        /// Copies X and Y only; Z is kept.
        /// </summary>
        public Vector3 Copy(Vector2 v)
        {
            X = v.X;
            Y = v.Y;
            return this;
        }

        public Vector3 Add(Vector3 v)
        {
            X += v.X;
            Y += v.Y;
            Z += v.Z;
            return this;
        }

        public Vector3 Add(double x, double y, double z)
        {
            X += x;
            Y += y;
            Z += z;
            return this;
        }

        public Vector3 AddScalar(double s)
        {
            return Add(s, s, s);
        }

        public Vector3 AddScaledVector(Vector3 v, double s)
        {
            return Add(v.X * s, v.Y * s, v.Z * s);
        }

        public Vector3 AddVectors(Vector3 a, Vector3 b)
        {
            return Set(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public Vector3 Sub(Vector3 v)
        {
            return Add(-v.X, -v.Y, -v.Z);
        }

        public Vector3 Sub(double x, double y, double z)
        {
            return Add(-x, -y, -z);
        }

        public Vector3 SubVectors(Vector3 a, Vector3 b)
        {
            return Set(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public Vector3 Mul(Vector3 v)
        {
            return Set(X * v.X, Y * v.Y, Z * v.Z);
        }

        public Vector3 MulScalar(double s)
        {
            return Set(X * s, Y * s, Z * s);
        }

        public Vector3 DivScalar(double s)
        {
            return MulScalar(1 / s);
        }

        public Vector3 Min(Vector3 v)
        {
            return Set(Math.Min(X, v.X), Math.Min(Y, v.Y), Math.Min(Z, v.Z));
        }

        public Vector3 Max(Vector3 v)
        {
            return Set(Math.Max(X, v.X), Math.Max(Y, v.Y), Math.Max(Z, v.Z));
        }

        public Vector3 Negate()
        {
            return Set(-X, -Y, -Z);
        }

        public double Dot(Vector3 v)
        {
            return X * v.X + Y * v.Y + Z * v.Z;
        }

        /// <summary>
        /// this = this × v.
        /// </summary>
        public Vector3 Cross(Vector3 v)
        {
            return CrossVectors(Clone(), v);
        }

        public Vector3 CrossVectors(Vector3 a, Vector3 b)
        {
            double ax = a.X, ay = a.Y, az = a.Z;
            double bx = b.X, by = b.Y, bz = b.Z;
            return Set(ay * bz - az * by, az * bx - ax * bz, ax * by - ay * bx);
        }

        public double LengthSq()
        {
            return X * X + Y * Y + Z * Z;
        }

        public double Length()
        {
            return Math.Sqrt(LengthSq());
        }

        /// <summary>
        /// A zero vector stays zero.
        /// </summary>
        public Vector3 Normalize()
        {
            var len = Length();
            return DivScalar(len == 0 ? 1 : len);
        }

        public double DistanceTo(Vector3 v)
        {
            return Math.Sqrt(DistanceToSquared(v));
        }

        public double DistanceToSquared(Vector3 v)
        {
            double dx = X - v.X, dy = Y - v.Y, dz = Z - v.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Unsigned angle in radians, [0, π].
        /// </summary>
        public double AngleTo(Vector3 v)
        {
            var denominator = Math.Sqrt(LengthSq() * v.LengthSq());
            if (denominator == 0) return Math.PI / 2;
            return Math.Acos(MathEx.Clamp(Dot(v) / denominator, -1, 1));
        }

        public Vector3 Lerp(Vector3 v, double alpha)
        {
            return Set(X + (v.X - X) * alpha, Y + (v.Y - Y) * alpha, Z + (v.Z - Z) * alpha);
        }

        public Vector3 LerpVectors(Vector3 v1, Vector3 v2, double alpha)
        {
            return Copy(v1).Lerp(v2, alpha);
        }

        public Vector3 ApplyMatrix3(Matrix3 m)
        {
            double x = X, y = Y, z = Z;
            var e = m.Elements;
            return Set(e[0] * x + e[3] * y + e[6] * z,
                       e[1] * x + e[4] * y + e[7] * z,
                       e[2] * x + e[5] * y + e[8] * z);
        }

        public Vector3 ApplyNormalMatrix(Matrix3 m)
        {
            return ApplyMatrix3(m).Normalize();
        }

        /// <summary>
        /// Treats this as a point (w = 1), with the perspective divide.
        /// </summary>
        public Vector3 ApplyMatrix4(Matrix4 m)
        {
            double x = X, y = Y, z = Z;
            var e = m.Elements;
            var w = 1 / (e[3] * x + e[7] * y + e[11] * z + e[15]);
            return Set((e[0] * x + e[4] * y + e[8] * z + e[12]) * w,
                       (e[1] * x + e[5] * y + e[9] * z + e[13]) * w,
                       (e[2] * x + e[6] * y + e[10] * z + e[14]) * w);
        }

        /// <summary>
        /// Treats this as a direction: the upper 3x3 applies, then the result is normalized.
        /// </summary>
        public Vector3 TransformDirection(Matrix4 m)
        {
            double x = X, y = Y, z = Z;
            var e = m.Elements;
            return Set(e[0] * x + e[4] * y + e[8] * z,
                       e[1] * x + e[5] * y + e[9] * z,
                       e[2] * x + e[6] * y + e[10] * z).Normalize();
        }

        public Vector3 ApplyQuaternion(Quaternion q)
        {
            double x = X, y = Y, z = Z;
            double qx = q.X, qy = q.Y, qz = q.Z, qw = q.W;
            double ix = qw * x + qy * z - qz * y;
            double iy = qw * y + qz * x - qx * z;
            double iz = qw * z + qx * y - qy * x;
            double iw = -qx * x - qy * y - qz * z;
            return Set(ix * qw + iw * -qx + iy * -qz - iz * -qy,
                       iy * qw + iw * -qy + iz * -qx - ix * -qz,
                       iz * qw + iw * -qz + ix * -qy - iy * -qx);
        }

        public Vector3 ApplyEuler(Euler euler)
        {
            return ApplyQuaternion(new Quaternion().SetFromEuler(euler));
        }

        /// <summary>
        /// Removes the component along planeNormal.
        /// </summary>
        public Vector3 ProjectOnPlane(Vector3 planeNormal)
        {
            var n = planeNormal.Clone();
            var denominator = n.LengthSq();
            if (denominator == 0) return this;
            return Sub(n.MulScalar(Dot(n) / denominator));
        }

        /// <summary>
        /// Rotates this point about the axis through center by angle (radians, right-handed).
        /// </summary>
        public Vector3 RotateRoundAxis(Vector3 center, Vector3 axis, double angle)
        {
            var q = new Quaternion().SetFromAxisAngle(axis.Clone().Normalize(), angle);
            return Sub(center).ApplyQuaternion(q).Add(center);
        }

        public Vector3 SetFromMatrixColumn(Matrix4 m, int index)
        {
            var e = m.Elements;
            return Set(e[index * 4], e[index * 4 + 1], e[index * 4 + 2]);
        }

        public Vector3 SetFromMatrix3Column(Matrix3 m, int index)
        {
            var e = m.Elements;
            return Set(e[index * 3], e[index * 3 + 1], e[index * 3 + 2]);
        }

        public Vector3 SetFromMatrixScale(Matrix4 m)
        {
            var sx = SetFromMatrixColumn(m, 0).Length();
            var sy = SetFromMatrixColumn(m, 1).Length();
            var sz = SetFromMatrixColumn(m, 2).Length();
            return Set(sx, sy, sz);
        }

        public Vector3 SetFromSpherical(Spherical s)
        {
            var sinPhiRadius = Math.Sin(s.Phi) * s.Radius;
            return Set(sinPhiRadius * Math.Sin(s.Theta), Math.Cos(s.Phi) * s.Radius, sinPhiRadius * Math.Cos(s.Theta));
        }

        public Vector2 ToVector2()
        {
            return new Vector2(X, Y);
        }

        public void Deconstruct(out double x, out double y, out double z)
        {
            x = X;
            y = Y;
            z = Z;
        }

        /// <summary>
        /// Exact comparison.
        /// </summary>
        public bool Equals(Vector3 v)
        {
            return v is not null && X == v.X && Y == v.Y && Z == v.Z;
        }

        public bool Equals(IIOArray obj)
        {
            return Equals(obj as Vector3);
        }

        public Vector3 FromArray(double[] array, int offset = 0)
        {
            return Set(array[offset], array[offset + 1], array[offset + 2]);
        }

        IIOArray IIOArray.FromArray(double[] array, int offset)
        {
            return FromArray(array, offset);
        }

        public double[] ToArray(double[] array = null, int offset = 0)
        {
            if (array == null) array = new double[3];
            array[offset] = X;
            array[offset + 1] = Y;
            array[offset + 2] = Z;
            return array;
        }

        public override string ToString()
        {
            return $"({X}, {Y}, {Z})";
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, double s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(double s, Vector3 a) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, double s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
    }

    /// <summary>
    /// 四维向量（视口/裁剪矩形：X、Y 为原点，Z、W 为宽高）。
    /// </summary>
    public class Vector4
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Vector4()
        {
        }

        public Vector4(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public double Width { get => Z; set => Z = value; }
        public double Height { get => W; set => W = value; }
    }

    /// <summary>
    /// Values that read and write themselves as a flat array.
    /// </summary>
    public interface IIOArray
    {
        IIOArray FromArray(double[] array, int offset);
        double[] ToArray(double[] array = null, int offset = 0);
        bool Equals(IIOArray obj);
    }

    public static class IIOArrayExt
    {
        /// <summary>
        /// Writes the values into a float array (as GL uniform buffers take them).
        /// </summary>
        public static float[] ToArray(this IIOArray value, float[] array, int offset = 0)
        {
            var values = value.ToArray(null, 0);
            for (int i = 0; i < values.Length; i++) array[offset + i] = (float)values[i];
            return array;
        }
    }
}
