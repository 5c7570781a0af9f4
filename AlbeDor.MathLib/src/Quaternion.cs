using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 四元数（three.js Quaternion 语义）。
    /// </summary>
    public class Quaternion : IIOArray
    {
        public double X;
        public double Y;
        public double Z;
        public double W = 1;

        public Quaternion()
        {
        }

        public Quaternion(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Quaternion Set(double x, double y, double z, double w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
            return this;
        }

        public Quaternion Identity()
        {
            return Set(0, 0, 0, 1);
        }

        public Quaternion Clone()
        {
            return new Quaternion(X, Y, Z, W);
        }

        public Quaternion Copy(Quaternion q)
        {
            return Set(q.X, q.Y, q.Z, q.W);
        }

        public double Dot(Quaternion q)
        {
            return X * q.X + Y * q.Y + Z * q.Z + W * q.W;
        }

        /// <summary>
        /// The conjugate, which is the inverse of a unit quaternion.
        /// </summary>
        public Quaternion Invert()
        {
            return Set(-X, -Y, -Z, W);
        }

        public Quaternion Normalize()
        {
            var l = Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            if (l == 0) return Set(0, 0, 0, 1);
            l = 1 / l;
            return Set(X * l, Y * l, Z * l, W * l);
        }

        /// <summary>
        /// Axis must be a unit vector; angle in radians.
        /// </summary>
        public Quaternion SetFromAxisAngle(Vector3 axis, double angle)
        {
            var halfAngle = angle / 2;
            var s = Math.Sin(halfAngle);
            return Set(axis.X * s, axis.Y * s, axis.Z * s, Math.Cos(halfAngle));
        }

        /// <summary>
        /// The rotation turning unit vector from into unit vector to.
        /// </summary>
        public Quaternion SetFromUnitVectors(Vector3 from, Vector3 to)
        {
            var r = from.Dot(to) + 1;
            if (r < 1e-15)
            {
                // Opposite vectors: turn half way about any axis perpendicular to from.
                r = 0;
                if (Math.Abs(from.X) > Math.Abs(from.Z))
                    Set(-from.Y, from.X, 0, r);
                else
                    Set(0, -from.Z, from.Y, r);
            }
            else
            {
                Set(from.Y * to.Z - from.Z * to.Y,
                    from.Z * to.X - from.X * to.Z,
                    from.X * to.Y - from.Y * to.X,
                    r);
            }
            return Normalize();
        }

        public Quaternion SetFromEuler(Euler euler, bool update = true)
        {
            double x = euler.X, y = euler.Y, z = euler.Z;
            double c1 = Math.Cos(x / 2), c2 = Math.Cos(y / 2), c3 = Math.Cos(z / 2);
            double s1 = Math.Sin(x / 2), s2 = Math.Sin(y / 2), s3 = Math.Sin(z / 2);

            switch (euler.Order)
            {
                case Euler.RotationOrders.XYZ:
                    return Set(s1 * c2 * c3 + c1 * s2 * s3, c1 * s2 * c3 - s1 * c2 * s3, c1 * c2 * s3 + s1 * s2 * c3, c1 * c2 * c3 - s1 * s2 * s3);
                case Euler.RotationOrders.YXZ:
                    return Set(s1 * c2 * c3 + c1 * s2 * s3, c1 * s2 * c3 - s1 * c2 * s3, c1 * c2 * s3 - s1 * s2 * c3, c1 * c2 * c3 + s1 * s2 * s3);
                case Euler.RotationOrders.ZXY:
                    return Set(s1 * c2 * c3 - c1 * s2 * s3, c1 * s2 * c3 + s1 * c2 * s3, c1 * c2 * s3 + s1 * s2 * c3, c1 * c2 * c3 - s1 * s2 * s3);
                case Euler.RotationOrders.ZYX:
                    return Set(s1 * c2 * c3 - c1 * s2 * s3, c1 * s2 * c3 + s1 * c2 * s3, c1 * c2 * s3 - s1 * s2 * c3, c1 * c2 * c3 + s1 * s2 * s3);
                case Euler.RotationOrders.YZX:
                    return Set(s1 * c2 * c3 + c1 * s2 * s3, c1 * s2 * c3 + s1 * c2 * s3, c1 * c2 * s3 - s1 * s2 * c3, c1 * c2 * c3 - s1 * s2 * s3);
                default: // XZY
                    return Set(s1 * c2 * c3 - c1 * s2 * s3, c1 * s2 * c3 - s1 * c2 * s3, c1 * c2 * s3 + s1 * s2 * c3, c1 * c2 * c3 + s1 * s2 * s3);
            }
        }

        /// <summary>
        /// The upper 3x3 of m must be a pure (unscaled) rotation.
        /// </summary>
        public Quaternion SetFromRotationMatrix(Matrix4 m)
        {
            var te = m.Elements;
            double m11 = te[0], m12 = te[4], m13 = te[8];
            double m21 = te[1], m22 = te[5], m23 = te[9];
            double m31 = te[2], m32 = te[6], m33 = te[10];
            double trace = m11 + m22 + m33;

            if (trace > 0)
            {
                var s = 0.5 / Math.Sqrt(trace + 1.0);
                return Set((m32 - m23) * s, (m13 - m31) * s, (m21 - m12) * s, 0.25 / s);
            }
            if (m11 > m22 && m11 > m33)
            {
                var s = 2.0 * Math.Sqrt(1.0 + m11 - m22 - m33);
                return Set(0.25 * s, (m12 + m21) / s, (m13 + m31) / s, (m32 - m23) / s);
            }
            if (m22 > m33)
            {
                var s = 2.0 * Math.Sqrt(1.0 + m22 - m11 - m33);
                return Set((m12 + m21) / s, 0.25 * s, (m23 + m32) / s, (m13 - m31) / s);
            }
            {
                var s = 2.0 * Math.Sqrt(1.0 + m33 - m11 - m22);
                return Set((m13 + m31) / s, (m23 + m32) / s, 0.25 * s, (m21 - m12) / s);
            }
        }

        public bool Equals(Quaternion q)
        {
            return q is not null && X == q.X && Y == q.Y && Z == q.Z && W == q.W;
        }

        public bool Equals(IIOArray obj)
        {
            return Equals(obj as Quaternion);
        }

        public Quaternion FromArray(double[] array, int offset = 0)
        {
            return Set(array[offset], array[offset + 1], array[offset + 2], array[offset + 3]);
        }

        IIOArray IIOArray.FromArray(double[] array, int offset)
        {
            return FromArray(array, offset);
        }

        public double[] ToArray(double[] array = null, int offset = 0)
        {
            if (array == null) array = new double[4];
            array[offset] = X;
            array[offset + 1] = Y;
            array[offset + 2] = Z;
            array[offset + 3] = W;
            return array;
        }
    }

    /// <summary>
    /// 欧拉角（弧度，three.js Euler 语义）。改动 X/Y/Z 会通知 OnChange 注册的回调。
    /// </summary>
    public class Euler
    {
        public enum RotationOrders
        {
            XYZ,
            YZX,
            ZXY,
            XZY,
            YXZ,
            ZYX
        }

        private double _x;
        private double _y;
        private double _z;
        private RotationOrders _order;
        private Action _onChange;

        public Euler()
        {
        }

        public Euler(double x, double y, double z, RotationOrders order = RotationOrders.XYZ)
        {
            _x = x;
            _y = y;
            _z = z;
            _order = order;
        }

        public double X { get => _x; set { _x = value; _onChange?.Invoke(); } }
        public double Y { get => _y; set { _y = value; _onChange?.Invoke(); } }
        public double Z { get => _z; set { _z = value; _onChange?.Invoke(); } }
        public RotationOrders Order { get => _order; set { _order = value; _onChange?.Invoke(); } }

        public Euler Set(double x, double y, double z, RotationOrders order = RotationOrders.XYZ)
        {
            _x = x;
            _y = y;
            _z = z;
            _order = order;
            _onChange?.Invoke();
            return this;
        }

        public Euler Copy(Euler euler)
        {
            return Set(euler._x, euler._y, euler._z, euler._order);
        }

        public Euler SetFromRotationMatrix(Matrix4 m, RotationOrders order, bool update = true)
        {
            var te = m.Elements;
            double m11 = te[0], m12 = te[4], m13 = te[8];
            double m21 = te[1], m22 = te[5], m23 = te[9];
            double m31 = te[2], m32 = te[6], m33 = te[10];
            double x, y, z;

            switch (order)
            {
                case RotationOrders.XYZ:
                    y = Math.Asin(MathEx.Clamp(m13, -1, 1));
                    if (Math.Abs(m13) < 0.9999999) { x = Math.Atan2(-m23, m33); z = Math.Atan2(-m12, m11); }
                    else { x = Math.Atan2(m32, m22); z = 0; }
                    break;
                case RotationOrders.YXZ:
                    x = Math.Asin(-MathEx.Clamp(m23, -1, 1));
                    if (Math.Abs(m23) < 0.9999999) { y = Math.Atan2(m13, m33); z = Math.Atan2(m21, m22); }
                    else { y = Math.Atan2(-m31, m11); z = 0; }
                    break;
                case RotationOrders.ZXY:
                    x = Math.Asin(MathEx.Clamp(m32, -1, 1));
                    if (Math.Abs(m32) < 0.9999999) { y = Math.Atan2(-m31, m33); z = Math.Atan2(-m12, m22); }
                    else { y = 0; z = Math.Atan2(m21, m11); }
                    break;
                case RotationOrders.ZYX:
                    y = Math.Asin(-MathEx.Clamp(m31, -1, 1));
                    if (Math.Abs(m31) < 0.9999999) { x = Math.Atan2(m32, m33); z = Math.Atan2(m21, m11); }
                    else { x = 0; z = Math.Atan2(-m12, m22); }
                    break;
                case RotationOrders.YZX:
                    z = Math.Asin(MathEx.Clamp(m21, -1, 1));
                    if (Math.Abs(m21) < 0.9999999) { x = Math.Atan2(-m23, m22); y = Math.Atan2(-m31, m11); }
                    else { x = 0; y = Math.Atan2(m13, m33); }
                    break;
                default: // XZY
                    z = Math.Asin(-MathEx.Clamp(m12, -1, 1));
                    if (Math.Abs(m12) < 0.9999999) { x = Math.Atan2(m32, m22); y = Math.Atan2(m13, m11); }
                    else { x = Math.Atan2(-m23, m33); y = 0; }
                    break;
            }

            _x = x;
            _y = y;
            _z = z;
            _order = order;
            if (update) _onChange?.Invoke();
            return this;
        }

        public Euler SetFromQuaternion(Quaternion q, RotationOrders order = RotationOrders.XYZ, bool update = true)
        {
            var m = new Matrix4().MakeRotationFromQuaternion(q);
            return SetFromRotationMatrix(m, order, update);
        }

        public bool Equals(Euler euler)
        {
            return euler is not null && euler._x == _x && euler._y == _y && euler._z == _z && euler._order == _order;
        }

        /// <summary>
        /// x, y, z and, when present, the order as its number.
        /// </summary>
        public Euler FromArray(double[] array)
        {
            _x = array[0];
            _y = array[1];
            _z = array[2];
            if (array.Length > 3) _order = (RotationOrders)(int)array[3];
            _onChange?.Invoke();
            return this;
        }

        public double[] ToArray(double[] array = null, int offset = 0)
        {
            if (array == null) array = new double[4];
            array[offset] = _x;
            array[offset + 1] = _y;
            array[offset + 2] = _z;
            array[offset + 3] = (int)_order;
            return array;
        }

        public Vector3 ToVector3(Vector3 target = null)
        {
            return (target ?? new Vector3()).Set(_x, _y, _z);
        }

        public Euler OnChange(Action callback)
        {
            _onChange += callback;
            return this;
        }

        public Euler OffChange(Action callback)
        {
            _onChange -= callback;
            return this;
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Euler work.
    /// </summary>
    public sealed class EulerContext
    {
        public readonly Quaternion _quaternion = new Quaternion();
    }
}
