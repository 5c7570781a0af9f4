using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 4x4矩阵（three.js Matrix4 语义，列主序存储）。
    /// </summary>
    public class Matrix4 : IIOArray
    {
        /// <summary>
        /// 16 values, column-major: the translation sits at 12, 13, 14.
        /// </summary>
        public double[] Elements;

        public Matrix4()
        {
            Elements = new double[]
            {
                1, 0, 0, 0,
                0, 1, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1
            };
        }

        /// <summary>
        /// Arguments row by row.
        /// </summary>
        public Matrix4 Set(double n11, double n12, double n13, double n14,
                           double n21, double n22, double n23, double n24,
                           double n31, double n32, double n33, double n34,
                           double n41, double n42, double n43, double n44)
        {
            var te = Elements;
            te[0] = n11; te[4] = n12; te[8] = n13; te[12] = n14;
            te[1] = n21; te[5] = n22; te[9] = n23; te[13] = n24;
            te[2] = n31; te[6] = n32; te[10] = n33; te[14] = n34;
            te[3] = n41; te[7] = n42; te[11] = n43; te[15] = n44;
            return this;
        }

        public Matrix4 Identity()
        {
            return Set(1, 0, 0, 0,
                       0, 1, 0, 0,
                       0, 0, 1, 0,
                       0, 0, 0, 1);
        }

        /// <summary>
        /// Exact comparison with the identity.
        /// </summary>
        public bool IsIdentity()
        {
            var te = Elements;
            for (int i = 0; i < 16; i++)
            {
                if (te[i] != (i % 5 == 0 ? 1.0 : 0.0)) return false;
            }
            return true;
        }

        public Matrix4 Clone()
        {
            return new Matrix4().FromArray(Elements);
        }

        public Matrix4 Copy(Matrix4 m)
        {
            Array.Copy(m.Elements, Elements, 16);
            return this;
        }

        /// <summary>
        /// Writes the translation into target and returns it.
        /// </summary>
        public Vector3 ExtractPosition(Vector3 target)
        {
            return (target ?? new Vector3()).Set(Elements[12], Elements[13], Elements[14]);
        }

        public Matrix4 SetPosition(Vector3 v)
        {
            Elements[12] = v.X;
            Elements[13] = v.Y;
            Elements[14] = v.Z;
            return this;
        }

        public Matrix4 ExtractBasis(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            xAxis.SetFromMatrixColumn(this, 0);
            yAxis.SetFromMatrixColumn(this, 1);
            zAxis.SetFromMatrixColumn(this, 2);
            return this;
        }

        public Matrix4 MakeBasis(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            return Set(xAxis.X, yAxis.X, zAxis.X, 0,
                       xAxis.Y, yAxis.Y, zAxis.Y, 0,
                       xAxis.Z, yAxis.Z, zAxis.Z, 0,
                       0, 0, 0, 1);
        }

        public Matrix4 MakeRotationFromQuaternion(Quaternion q)
        {
            return Compose(new Vector3(0, 0, 0), q, new Vector3(1, 1, 1));
        }

        public Matrix4 Multiply(Matrix4 m)
        {
            return MultiplyMatrices(this, m);
        }

        public Matrix4 Premultiply(Matrix4 m)
        {
            return MultiplyMatrices(m, this);
        }

        /// <summary>
        /// this = a * b.
        /// </summary>
        public Matrix4 MultiplyMatrices(Matrix4 a, Matrix4 b)
        {
            var ae = a.Elements;
            var be = b.Elements;
            var r = new double[16];
            for (int col = 0; col < 4; col++)
            {
                for (int row = 0; row < 4; row++)
                {
                    r[col * 4 + row] = ae[row] * be[col * 4]
                                     + ae[4 + row] * be[col * 4 + 1]
                                     + ae[8 + row] * be[col * 4 + 2]
                                     + ae[12 + row] * be[col * 4 + 3];
                }
            }
            Array.Copy(r, Elements, 16);
            return this;
        }

        public double Determinant()
        {
            var te = Elements;
            double n11 = te[0], n12 = te[4], n13 = te[8], n14 = te[12];
            double n21 = te[1], n22 = te[5], n23 = te[9], n24 = te[13];
            double n31 = te[2], n32 = te[6], n33 = te[10], n34 = te[14];
            double n41 = te[3], n42 = te[7], n43 = te[11], n44 = te[15];

            return n41 * (+n14 * n23 * n32 - n13 * n24 * n32 - n14 * n22 * n33 + n12 * n24 * n33 + n13 * n22 * n34 - n12 * n23 * n34)
                 + n42 * (+n11 * n23 * n34 - n11 * n24 * n33 + n14 * n21 * n33 - n13 * n21 * n34 + n13 * n24 * n31 - n14 * n23 * n31)
                 + n43 * (+n11 * n24 * n32 - n11 * n22 * n34 - n14 * n21 * n32 + n12 * n21 * n34 + n14 * n22 * n31 - n12 * n24 * n31)
                 + n44 * (-n13 * n22 * n31 - n11 * n23 * n32 + n11 * n22 * n33 + n13 * n21 * n32 - n12 * n21 * n33 + n12 * n23 * n31);
        }

        /// <summary>
        /// Inverts in place; a singular matrix becomes all zeros.
        /// </summary>
        public Matrix4 Invert()
        {
            return GetInverse(this);
        }

        /// <summary>
        /// this = m⁻¹. A singular m gives all zeros, or throws when throwOnDegenerate.
        /// </summary>
        public Matrix4 GetInverse(Matrix4 m, bool throwOnDegenerate = false)
        {
            var me = m.Elements;
            double n11 = me[0], n21 = me[1], n31 = me[2], n41 = me[3];
            double n12 = me[4], n22 = me[5], n32 = me[6], n42 = me[7];
            double n13 = me[8], n23 = me[9], n33 = me[10], n43 = me[11];
            double n14 = me[12], n24 = me[13], n34 = me[14], n44 = me[15];

            double t11 = n23 * n34 * n42 - n24 * n33 * n42 + n24 * n32 * n43 - n22 * n34 * n43 - n23 * n32 * n44 + n22 * n33 * n44;
            double t12 = n14 * n33 * n42 - n13 * n34 * n42 - n14 * n32 * n43 + n12 * n34 * n43 + n13 * n32 * n44 - n12 * n33 * n44;
            double t13 = n13 * n24 * n42 - n14 * n23 * n42 + n14 * n22 * n43 - n12 * n24 * n43 - n13 * n22 * n44 + n12 * n23 * n44;
            double t14 = n14 * n23 * n32 - n13 * n24 * n32 - n14 * n22 * n33 + n12 * n24 * n33 + n13 * n22 * n34 - n12 * n23 * n34;

            double det = n11 * t11 + n21 * t12 + n31 * t13 + n41 * t14;
            var te = Elements;
            if (det == 0)
            {
                if (throwOnDegenerate) throw new InvalidOperationException("Matrix4.GetInverse: can't invert matrix, determinant is 0");
                for (int i = 0; i < 16; i++) te[i] = 0;
                return this;
            }

            double detInv = 1 / det;
            var r = new double[16];
            r[0] = t11 * detInv;
            r[1] = (n24 * n33 * n41 - n23 * n34 * n41 - n24 * n31 * n43 + n21 * n34 * n43 + n23 * n31 * n44 - n21 * n33 * n44) * detInv;
            r[2] = (n22 * n34 * n41 - n24 * n32 * n41 + n24 * n31 * n42 - n21 * n34 * n42 - n22 * n31 * n44 + n21 * n32 * n44) * detInv;
            r[3] = (n23 * n32 * n41 - n22 * n33 * n41 - n23 * n31 * n42 + n21 * n33 * n42 + n22 * n31 * n43 - n21 * n32 * n43) * detInv;

            r[4] = t12 * detInv;
            r[5] = (n13 * n34 * n41 - n14 * n33 * n41 + n14 * n31 * n43 - n11 * n34 * n43 - n13 * n31 * n44 + n11 * n33 * n44) * detInv;
            r[6] = (n14 * n32 * n41 - n12 * n34 * n41 - n14 * n31 * n42 + n11 * n34 * n42 + n12 * n31 * n44 - n11 * n32 * n44) * detInv;
            r[7] = (n12 * n33 * n41 - n13 * n32 * n41 + n13 * n31 * n42 - n11 * n33 * n42 - n12 * n31 * n43 + n11 * n32 * n43) * detInv;

            r[8] = t13 * detInv;
            r[9] = (n14 * n23 * n41 - n13 * n24 * n41 - n14 * n21 * n43 + n11 * n24 * n43 + n13 * n21 * n44 - n11 * n23 * n44) * detInv;
            r[10] = (n12 * n24 * n41 - n14 * n22 * n41 + n14 * n21 * n42 - n11 * n24 * n42 - n12 * n21 * n44 + n11 * n22 * n44) * detInv;
            r[11] = (n13 * n22 * n41 - n12 * n23 * n41 - n13 * n21 * n42 + n11 * n23 * n42 + n12 * n21 * n43 - n11 * n22 * n43) * detInv;

            r[12] = t14 * detInv;
            r[13] = (n13 * n24 * n31 - n14 * n23 * n31 + n14 * n21 * n33 - n11 * n24 * n33 - n13 * n21 * n34 + n11 * n23 * n34) * detInv;
            r[14] = (n14 * n22 * n31 - n12 * n24 * n31 - n14 * n21 * n32 + n11 * n24 * n32 + n12 * n21 * n34 - n11 * n22 * n34) * detInv;
            r[15] = (n12 * n23 * n31 - n13 * n22 * n31 + n13 * n21 * n32 - n11 * n23 * n32 - n12 * n21 * n33 + n11 * n22 * n33) * detInv;

            Array.Copy(r, te, 16);
            return this;
        }

        public Matrix4 MakeTranslation(double x, double y, double z)
        {
            return Set(1, 0, 0, x,
                       0, 1, 0, y,
                       0, 0, 1, z,
                       0, 0, 0, 1);
        }

        public Matrix4 MakeRotationX(double theta)
        {
            double c = Math.Cos(theta), s = Math.Sin(theta);
            return Set(1, 0, 0, 0,
                       0, c, -s, 0,
                       0, s, c, 0,
                       0, 0, 0, 1);
        }

        public Matrix4 MakeRotationZ(double theta)
        {
            double c = Math.Cos(theta), s = Math.Sin(theta);
            return Set(c, -s, 0, 0,
                       s, c, 0, 0,
                       0, 0, 1, 0,
                       0, 0, 0, 1);
        }

        /// <summary>
        /// Rotation by angle (radians) about a unit axis through the origin.
        /// </summary>
        public Matrix4 MakeRotationAxis(Vector3 axis, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            double tx = t * x, ty = t * y;
            return Set(tx * x + c, tx * y - s * z, tx * z + s * y, 0,
                       tx * y + s * z, ty * y + c, ty * z - s * x, 0,
                       tx * z - s * y, ty * z + s * x, t * z * z + c, 0,
                       0, 0, 0, 1);
        }

        public Matrix4 MakeScale(double x, double y, double z)
        {
            return Set(x, 0, 0, 0,
                       0, y, 0, 0,
                       0, 0, z, 0,
                       0, 0, 0, 1);
        }

        /// <summary>
        /// Reflection about the plane.
        /// </summary>
        public Matrix4 MakeMirror(Plane plane)
        {
            var n = plane.Normal.Clone().Normalize();
            double a = n.X, b = n.Y, c = n.Z;
            double d = plane.Constant / plane.Normal.Length();
            return Set(1 - 2 * a * a, -2 * a * b, -2 * a * c, -2 * a * d,
                       -2 * a * b, 1 - 2 * b * b, -2 * b * c, -2 * b * d,
                       -2 * a * c, -2 * b * c, 1 - 2 * c * c, -2 * c * d,
                       0, 0, 0, 1);
        }

        public Matrix4 Compose(Vector3 position, Quaternion quaternion, Vector3 scale)
        {
            var te = Elements;
            double x = quaternion.X, y = quaternion.Y, z = quaternion.Z, w = quaternion.W;
            double x2 = x + x, y2 = y + y, z2 = z + z;
            double xx = x * x2, xy = x * y2, xz = x * z2;
            double yy = y * y2, yz = y * z2, zz = z * z2;
            double wx = w * x2, wy = w * y2, wz = w * z2;
            double sx = scale.X, sy = scale.Y, sz = scale.Z;

            te[0] = (1 - (yy + zz)) * sx;
            te[1] = (xy + wz) * sx;
            te[2] = (xz - wy) * sx;
            te[3] = 0;
            te[4] = (xy - wz) * sy;
            te[5] = (1 - (xx + zz)) * sy;
            te[6] = (yz + wx) * sy;
            te[7] = 0;
            te[8] = (xz + wy) * sz;
            te[9] = (yz - wx) * sz;
            te[10] = (1 - (xx + yy)) * sz;
            te[11] = 0;
            te[12] = position.X;
            te[13] = position.Y;
            te[14] = position.Z;
            te[15] = 1;
            return this;
        }

        /// <summary>
        /// Splits this matrix into position, rotation and scale, written into the given targets.
        /// </summary>
        public Matrix4 Decompose(Vector3 position, Quaternion quaternion, Vector3 scale)
        {
            var te = Elements;
            var v = new Vector3();
            double sx = v.Set(te[0], te[1], te[2]).Length();
            double sy = v.Set(te[4], te[5], te[6]).Length();
            double sz = v.Set(te[8], te[9], te[10]).Length();
            if (Determinant() < 0) sx = -sx;

            position.X = te[12];
            position.Y = te[13];
            position.Z = te[14];

            var m1 = new Matrix4().Copy(this);
            var me = m1.Elements;
            double invSX = 1 / sx, invSY = 1 / sy, invSZ = 1 / sz;
            me[0] *= invSX; me[1] *= invSX; me[2] *= invSX;
            me[4] *= invSY; me[5] *= invSY; me[6] *= invSY;
            me[8] *= invSZ; me[9] *= invSZ; me[10] *= invSZ;
            quaternion.SetFromRotationMatrix(m1);

            scale.X = sx;
            scale.Y = sy;
            scale.Z = sz;
            return this;
        }

        public Matrix4 Decompose(Vector3 position, Euler rotation, Vector3 scale)
        {
            var q = new Quaternion();
            Decompose(position, q, scale);
            rotation.SetFromQuaternion(q, rotation.Order);
            return this;
        }

        /// <summary>
        /// The point transformed by this matrix, as a new vector.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 p)
        {
            return p.Clone().ApplyMatrix4(this);
        }

        public bool Equals(Matrix4 m)
        {
            if (m is null) return false;
            for (int i = 0; i < 16; i++)
            {
                if (Elements[i] != m.Elements[i]) return false;
            }
            return true;
        }

        public bool Equals(IIOArray obj)
        {
            return Equals(obj as Matrix4);
        }

        public Matrix4 FromArray(double[] array, int offset = 0)
        {
            for (int i = 0; i < 16; i++) Elements[i] = array[i + offset];
            return this;
        }

        IIOArray IIOArray.FromArray(double[] array, int offset)
        {
            return FromArray(array, offset);
        }

        public double[] ToArray(double[] array = null, int offset = 0)
        {
            if (array == null) array = new double[16];
            Array.Copy(Elements, 0, array, offset, 16);
            return array;
        }
    }

    /// <summary>
    /// Per-thread scratch objects for Matrix4 work; contents are overwritten on each use.
    /// </summary>
    public sealed class Matrix4Context
    {
        public readonly Matrix4 _m1 = new Matrix4();
        public readonly Vector3 _v1 = new Vector3();
    }
}
