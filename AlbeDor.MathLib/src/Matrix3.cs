/*
 * Represents a 2D affine transform as a 3x3 matrix held in a nine-element double array stored by
 * column. Set maps row/column arguments into that layout, and every other member reads or writes
 * the same indices: 6 and 7 hold the X/Y translation. Instance methods mutate the matrix in place
 * and return this so calls can be chained. The static factories and operators build fresh matrices
 * instead. Scale, Rotate and Translate borrow a per-thread scratch matrix from Matrix3Context and
 * premultiply by it. The decomposition methods (GetScale, GetAngle, GetScaleAndAngle) recover
 * scale and Z rotation for ToMatrix4.
 */
using System;
using System.Runtime.CompilerServices;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 3x3矩阵工具。
    /// <summary>
    public sealed class Matrix3 : IIOArray
    {
        /// <summary>
        /// 存储9个double值的一维数组。
        /// <summary>
        public double[] Elements;

        // 取线程单例的Matrix3Context
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Matrix3Context GetContext()
        {
            // Returns the scratch holder of the calling thread's context, so Scale, Rotate and
            // Translate can build an operand matrix without allocating one per call.
            return ThreadContext.GetCurrThreadContext().Matrix3Ctx;
        }

        /// <summary>
        /// Matrix3 构造函数
        /// <summary>
        /// m11 (0, 0)
        /// m12 (0, 3)
        /// m13 (0, 6) X的平移
        /// m21 (1, 1)
        /// m22 (1, 4)
        /// m23 (1, 7) Y的平移
        /// m31 (2, 2)
        /// m32 (2, 5)
        /// m33 (2, 8)
        public Matrix3()
        {
            // A new instance always owns its own array and starts as identity, so the other
            // constructors and the static factories only overwrite it.
            Elements = new double[]
             {
                 1, 0, 0,
                 0, 1, 0,
                 0, 0, 1
             };
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="n11">m11 (0, 0)</param>
        /// <param name="n12">m12 (0, 3)</param>
        /// <param name="n13">m13 (0, 6) X的平移</param>
        /// <param name="n21">m21 (1, 1)</param>
        /// <param name="n22">m22 (1, 4)</param>
        /// <param name="n23">m23 (1, 7) Y的平移</param>
        /// <param name="n31">m31 (2, 2)</param>
        /// <param name="n32">m32 (2, 5)</param>
        /// <param name="n33">m33 (2, 8)</param>
        public Matrix3(double n11, double n12, double n13,
                       double n21, double n22, double n23,
                       double n31, double n32, double n33) : this()
        {
            // this() allocates the array first; Set then overwrites all nine slots, so the
            // identity values never survive.
            Set(n11, n12, n13, n21, n22, n23, n31, n32, n33);
        }

        /// <summary>
        /// 设置矩阵为指定值。
        /// </summary>
        /// <param name="n11">m11 (0, 0)</param>
        /// <param name="n12">m12 (0, 3)</param>
        /// <param name="n13">m13 (0, 6) X的平移</param>
        /// <param name="n21">m21 (1, 1)</param>
        /// <param name="n22">m22 (1, 4)</param>
        /// <param name="n23">m23 (1, 7) Y的平移</param>
        /// <param name="n31">m31 (2, 2)</param>
        /// <param name="n32">m32 (2, 5)</param>
        /// <param name="n33">m33 (2, 8)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Set(double n11, double n12, double n13,
                           double n21, double n22, double n23,
                           double n31, double n32, double n33)
        {
            // Arguments arrive row by row but are stored by column (index = column * 3 + row). For
            // example, Set(1,2,3,4,5,6,7,8,9) leaves Elements = {1,4,7,2,5,8,3,6,9}, and n13/n23
            // land in indices 6 and 7.
            double[] te = Elements;
            te[0] = n11; te[1] = n21; te[2] = n31;
            te[3] = n12; te[4] = n22; te[5] = n32;
            te[6] = n13; te[7] = n23; te[8] = n33;
            return this;
        }

        /// <summary>
        /// 判断当前矩阵是否是单位矩阵
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsIdentity()
        {
            double[] me = Elements;
            // Uses exact floating-point comparison, unlike Equals, which allows a 1e-08 tolerance.
            // A matrix built by rotating 2π can therefore fail this test yet still compare equal
            // to Identity.
            return me[0] == 1.0
                 && me[1] == 0.0
                 && me[2] == 0.0
                 && me[3] == 0.0
                 && me[4] == 1.0
                 && me[5] == 0.0
                 && me[6] == 0.0
                 && me[7] == 0.0
                 && me[8] == 1.0;
        }

        /// <summary>
        /// 设置为单位矩阵
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 SetIdentity()
        {
            // Routes through Set so the identity is written in the same column layout as every
            // other value.
            Set(
                1, 0, 0,
                0, 1, 0,
                0, 0, 1
            );
            return this;
        }

        /// <summary>
        /// 复制另一矩阵。
        /// </summary>
        /// <param name="m">要复制的矩阵。</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Copy(Matrix3 m)
        {
            double[] te = Elements;
            double[] me = m.Elements;
            // Copies values rather than the array reference, so later changes to m do not affect
            // this matrix; passing this itself is harmless.
            te[0] = me[0];
            te[1] = me[1];
            te[2] = me[2];
            te[3] = me[3];
            te[4] = me[4];
            te[5] = me[5];
            te[6] = me[6];
            te[7] = me[7];
            te[8] = me[8];
            return this;
        }

        /// <summary>
        /// Extracts the base of the matrix (the 3 basis vectors describing it's rotation).
        /// </summary>
        /// <param name="xAxis">Vector3 that will receive the X base vector.</param>
        /// <param name="yAxis">Vector3 that will receive the Y base vector.</param>
        /// <param name="zAxis">Vector3 that will receive the Z base vector.</param>
        /// <returns>The modified current instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 ExtractBasis(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            // Fills the three vectors from columns 0, 1 and 2 via Vector3.SetFromMatrix3Column;
            // the matrix itself is not changed.
            xAxis.SetFromMatrix3Column(this, 0);
            yAxis.SetFromMatrix3Column(this, 1);
            zAxis.SetFromMatrix3Column(this, 2);
            return this;
        }

        /// <summary>
        /// Sets this matrix to the upper 3x3 part of the given Matrix4.
        /// </summary>
        /// <param name="m">The Matrix4 instance to take the values from.</param>
        /// <returns>The modified current instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 SetFromMatrix4(Matrix4 m)
        {
            // Indices 0,4,8 / 1,5,9 / 2,6,10 take the first three values of each of the first
            // three four-element groups of the Matrix4 array, which is its upper-left 3x3 block
            // when that array is also stored by column.
            double[] e = m.Elements;
            Set(
                e[0], e[4], e[8],
                e[1], e[5], e[9],
                e[2], e[6], e[10]);
            return this;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix4 ToMatrix4()
        {
            // Decomposes the 2D transform into scale, Z angle and translation, then rebuilds it as
            // a 3D transform. The result is only as faithful as GetScaleAndAngle, so skew or
            // non-uniform scale combined with rotation is not carried over exactly.
            GetScaleAndAngle(out Vector2 scale, out double angle);
            Vector2 position = GetTranslateVector();
            // Starts from the identity quaternion (w = 1), then sets it to a rotation about the Z
            // axis by the extracted angle.
            Quaternion quaternion = new Quaternion(0, 0, 0, 1);
            quaternion.SetFromAxisAngle(Vector3.ZAxis, angle);
            // Translation gets z = 0 and scale gets z = 1, so the Matrix4 leaves the Z axis
            // unchanged.
            return new Matrix4().Compose(position.ToVector3(0), quaternion, scale.ToVector3(1));
        }

        /// <summary>
        /// Multiplies the current matrix by `matrix m`.
        /// </summary>
        /// <param name="m">The matrix to multiply by.</param>
        /// <returns>The modified current instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Multiply(Matrix3 m)
        {
            // Result is this * m. MultiplyMatrices tolerates this being one of its own operands.
            return MultiplyMatrices(this, m);
        }

        /// <summary>
        /// Premultiplies the current matrix by `matrix m`.
        /// </summary>
        /// <param name="m">The matrix to premultiply by.</param>
        /// <returns>The modified current instance.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Premultiply(Matrix3 m)
        {
            // Result is m * this, so m's transform is applied after the existing one when the
            // matrix is used on points.
            return MultiplyMatrices(m, this);
        }

        /// <summary>
        /// Sets each value of the matrix to be the result of the multiplication of the `a and b` matrices.
        /// </summary>
        /// <param name="a">The first Matrix3 instance.</param>
        /// <param name="b">The second Matrix3 instance.</param>
        /// <returns>The modified current instance.</returns>
        public Matrix3 MultiplyMatrices(Matrix3 a, Matrix3 b)
        {
            double[] ae = a.Elements;
            double[] be = b.Elements;
            double[] te = Elements;

            // All eighteen inputs are copied into locals before any element of te is written. This
            // is what lets te be the same array as ae or be (as in Multiply, Premultiply and the
            // chained GetScale overload); writing directly would read half-updated values.
            double a11 = ae[0], a12 = ae[3], a13 = ae[6];
            double a21 = ae[1], a22 = ae[4], a23 = ae[7];
            double a31 = ae[2], a32 = ae[5], a33 = ae[8];

            double b11 = be[0], b12 = be[3], b13 = be[6];
            double b21 = be[1], b22 = be[4], b23 = be[7];
            double b31 = be[2], b32 = be[5], b33 = be[8];

            // Each entry is row i of a dotted with column j of b, written back at index column * 3
            // + row.
            te[0] = a11 * b11 + a12 * b21 + a13 * b31;
            te[3] = a11 * b12 + a12 * b22 + a13 * b32;
            te[6] = a11 * b13 + a12 * b23 + a13 * b33;

            te[1] = a21 * b11 + a22 * b21 + a23 * b31;
            te[4] = a21 * b12 + a22 * b22 + a23 * b32;
            te[7] = a21 * b13 + a22 * b23 + a23 * b33;

            te[2] = a31 * b11 + a32 * b21 + a33 * b31;
            te[5] = a31 * b12 + a32 * b22 + a33 * b32;
            te[8] = a31 * b13 + a32 * b23 + a33 * b33;

            return this;
        }

        /// <summary>
        /// Multiplies every component of the matrix by the scalar value s.
        /// </summary>
        /// <param name="s">The scalar value.</param>
        /// <returns>The modified current instance.</returns>
        public Matrix3 MultiplyScalar(double s)
        {
            double[] te = Elements;

            // Scales all nine entries, including the translation slots and the bottom row, so for
            // s = 2 the bottom-right entry of an affine matrix becomes 2.
            te[0] *= s; te[3] *= s; te[6] *= s;
            te[1] *= s; te[4] *= s; te[7] *= s;
            te[2] *= s; te[5] *= s; te[8] *= s;

            return this;
        }

        /// <summary>
        /// Computes and returns the determinant of this matrix.
        /// </summary>
        /// <returns>The matrix's determinant.</returns>
        public double Determinant()
        {
            double[] e = Elements;
            // Letters map to storage indices 0..8, so a, b, c form the first column and d, f, g
            // the second (e is skipped as a name).
            double a = e[0], b = e[1], c = e[2],
                d = e[3], f = e[4], g = e[5],
                h = e[6], i = e[7], j = e[8];
            // Cofactor expansion of the stored matrix; transposing does not change a determinant,
            // so the column layout gives the same value. For diag(2,4,1) the result is 8.
            return a * f * j - a * g * i - b * d * j + b * g * h + c * d * i - c * f * h;
        }

        /// <summary>
        /// Inverts the current matrix.
        /// </summary>
        /// <returns>The modified current instance.</returns>
        public Matrix3 Invert()
        {
            double[] te = Elements;

            // The t values are the cofactors of the first storage column; det is their weighted
            // sum, reusing them for both the singularity test and the first output column.
            double n11 = te[0],
                n12 = te[1],
                n13 = te[2],
                n21 = te[3],
                n22 = te[4],
                n23 = te[5],
                n31 = te[6],
                n32 = te[7],
                n33 = te[8],

                t11 = n33 * n22 - n23 * n32,
                t12 = n23 * n31 - n33 * n21,
                t13 = n32 * n21 - n22 * n31,

                det = n11 * t11 + n12 * t12 + n13 * t13;

            // no inverse
            if (det == 0.0)
            {
                // A singular matrix (determinant exactly 0.0) becomes all zeros instead of
                // producing infinities. Near-singular inputs still go through the division.
                return Set(0, 0, 0, 0, 0, 0, 0, 0, 0);
            }

            // One reciprocal, then multiplications, for the nine adjugate entries below.
            double detInv = 1.0 / det;

            // Worked example with diag(2,4,1): t11 = 1*4 = 4 and det = 8, so te[0] = 0.5. te[4] =
            // (1*2)/8 = 0.25 and te[8] = (4*2)/8 = 1, giving diag(0.5, 0.25, 1).
            te[0] = t11 * detInv;
            te[1] = (n13 * n32 - n33 * n12) * detInv;
            te[2] = (n23 * n12 - n13 * n22) * detInv;

            te[3] = t12 * detInv;
            te[4] = (n33 * n11 - n13 * n31) * detInv;
            te[5] = (n13 * n21 - n23 * n11) * detInv;

            te[6] = t13 * detInv;
            te[7] = (n12 * n31 - n32 * n11) * detInv;
            te[8] = (n22 * n11 - n12 * n21) * detInv;

            return this;
        }

        /// <summary>
        /// Transposes this matrix.
        /// </summary>
        /// <returns>The modified current instance.</returns>
        public Matrix3 Transpose()
        {
            double tmp;
            double[] m = Elements;
            // Swapping the three off-diagonal pairs (1↔3, 2↔6, 5↔7) in place transposes the
            // matrix; the diagonal indices 0, 4 and 8 stay put.
            tmp = m[1]; m[1] = m[3]; m[3] = tmp;
            tmp = m[2]; m[2] = m[6]; m[6] = tmp;
            tmp = m[5]; m[5] = m[7]; m[7] = tmp;
            return this;
        }

        /// <summary>
        /// Computes the normal matrix.
        /// The normal matrix is the inverse transpose of the matrix (this), useful for accurate lighting calculations.
        /// </summary>
        /// <param name="matrix4">Matrix4 instance.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 GetNormalMatrix(Matrix4 matrix4)
        {
            // Order matters: the upper 3x3 is taken first, then inverted, then transposed. A
            // singular input yields the zero matrix, which stays zero after the transpose.
            return SetFromMatrix4(matrix4).Invert().Transpose();
        }

        /// <summary>
        /// Transposes this matrix into the supplied array, and returns itself.
        /// </summary>
        /// <param name="r">The array where to transpose the matrix.</param>
        /// <returns>The modified current instance.</returns>
        public Matrix3 TransposeIntoArray(double[] r)
        {
            double[] m = Elements;
            // r receives the transposed values, and this matrix is left untouched; r must have at
            // least nine slots.
            r[0] = m[0];
            r[1] = m[3];
            r[2] = m[6];
            r[3] = m[1];
            r[4] = m[4];
            r[5] = m[7];
            r[6] = m[2];
            r[7] = m[5];
            r[8] = m[8];
            return this;
        }

        /// <summary>
        /// 根据变换参数设置UV变换矩阵
        /// </summary>
        /// <param name="tx">X轴方向平移量</param>
        /// <param name="ty">Y轴方向平移量</param>
        /// <param name="sx">X轴方向缩放比例</param>
        /// <param name="sy">Y轴方向缩放比例</param>
        /// <param name="rotation">旋转角度（弧度制）</param>
        /// <param name="cx">旋转中心点X坐标</param>
        /// <param name="cy">旋转中心点Y坐标</param>
        /// <returns>设置完成的矩阵</returns>
        public Matrix3 SetUvTransform(double tx, double ty, double sx, double sy, double rotation, double cx, double cy)
        {
            // Sine and cosine are computed once and shared by all four linear terms and both
            // translation terms.
            double c = Math.Cos(rotation);
            double s = Math.Sin(rotation);
            // Builds scale, rotation and translation about the pivot (cx, cy) in one step. With
            // rotation 0 and sx = sy = 1 the X translation reduces to -cx + cx + tx = tx, so the
            // pivot only matters once there is scale or rotation.
            Set(
               sx * c, sx * s, -sx * (c * cx + s * cy) + cx + tx,
               -sy * s, sy * c, -sy * (-s * cx + c * cy) + cy + ty,
               0, 0, 1
               );
            return this;
        }

        /// <summary>
        /// 缩放当前矩阵
        /// </summary>
        /// <param name="sx">X轴方向的缩放比例</param>
        /// <param name="sy">Y轴方向的缩放比例</param>
        /// <returns>执行缩放后的矩阵</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Scale(double sx, double sy)
        {
            // Premultiplies, so the scale applies after the transform already held; the shared
            // scratch matrix is overwritten on every call.
            var _m3 = GetContext()._m3;
            Premultiply(_m3.MakeScale(sx, sy));
            return this;
        }

        /// <summary>
        /// 对矩阵应用旋转变换。
        /// </summary>
        /// <param name="theta">旋转角度（弧度制）。</param>
        /// <returns>返回旋转后的矩阵。</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Rotate(double theta)
        {
            var _m3 = GetContext()._m3;
            // Like Scale, the rotation applies after the current transform, about the origin
            // rather than any pivot.
            Premultiply(_m3.MakeRotation(theta));
            return this;
        }

        /// <summary>
        /// 对矩阵应用平移变换。
        /// </summary>
        /// <param name="tx">X轴方向平移量。</param>
        /// <param name="ty">Y轴方向平移量。</param>
        /// <returns>返回平移后的矩阵。</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Translate(double tx, double ty)
        {
            var _m3 = GetContext()._m3;
            // Premultiplying a translation adds (tx, ty) to the existing translation after the
            // current linear part is applied.
            Premultiply(_m3.MakeTranslation(tx, ty));
            return this;
        }

        /// <summary>
        /// 生成平移矩阵
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 MakeTranslation(double x, double y)
        {
            // Only indices 6 and 7 differ from identity once Set stores the values by column.
            Set(1, 0, x, 0, 1, y, 0, 0, 1);
            return this;
        }

        /// <summary>
        /// 生成旋转矩阵
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 MakeRotation(double theta)
        {
            var c = Math.Cos(theta);
            var s = Math.Sin(theta);

            // Counter-clockwise rotation for positive theta. With theta = π/2, MultiplyPoint(1, 0)
            // gives (0, 1).
            Set(
                c, -s, 0,
                s, c, 0,
                0, 0, 1
            );

            return this;
        }

        /// <summary>
        /// 生成以指定点为中心进行旋转的矩阵。
        /// </summary>
        /// <param name="point">中心点坐标。</param>
        /// <param name="theta">旋转角度（弧度制）。</param>
        /// <returns>生成的变换矩阵。</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 MakeRotationAround(Vector2 point, double theta)
        {
            // A null centre yields identity. In both branches a new matrix is returned and this
            // instance is not changed.
            if (point == null)
            {
                return new Matrix3();
            }

            // Composes T(p) * R * T(-p): move the centre to the origin, rotate, then move back.
            // Each step premultiplies, so the later calls apply last.
            var m = new Matrix3().Translate(-point.X, -point.Y);

            m.Rotate(theta);
            m.Translate(point.X, point.Y);
            return m;
        }

        /// <summary>
        /// 生成缩放矩阵
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 MakeScale(double x, double y)
        {
            // Scales X and Y only; the homogeneous entry stays 1, so translation of points is not
            // affected.
            Set(
                x, 0, 0,
                0, y, 0,
                0, 0, 1);
            return this;
        }

        /// <summary>
        /// 判断两个矩阵是否相同
        /// </summary>
        /// <param name="matrix">比较的对象</param>
        /// <returns>相同为True，不相同为False</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Matrix3 matrix)
        {
            if (matrix is null) return false;

            double[] te = this.Elements;
            double[] me = matrix.Elements;

            // Compares all nine entries pairwise with tolerance 1e-08 via MathEx.IsEqual; the
            // first mismatch returns false.
            for (int i = 0; i < 9; i++)
            {
                if (!MathEx.IsEqual(te[i], me[i], 1e-08)) return false;
            }

            return true;
        }

        /// <summary>
        /// 判断两个矩阵是否相同
        /// </summary>
        /// <param name="obj">比较的对象</param>
        /// <returns>相同为True，不相同为False</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(IIOArray obj)
        {
            // A non-Matrix3 argument becomes null through as and so compares unequal.
            return Equals(obj as Matrix3);
        }

        /// <summary>
        /// 从数组中设置矩阵值。
        /// <summary>
        /// <param name="array">数组。</param>
        /// <param name="offset">起始索引。</param>
        /// <returns>包含数组值的Matrix3对象。</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 FromArray(double[] array, int offset = 0)
        {
            // Reads exactly nine values starting at offset, in storage order. The array must
            // therefore hold at least offset + 9 elements, or indexing throws.
            for (int i = 0; i < 9; i++)
            {
                Elements[i] = array[i + offset];
            }

            return this;
        }

        /// <summary>
        /// 从数组中设置矩阵值。
        /// <summary>
        /// <param name="array">数组。</param>
        /// <param name="offset">起始索引。</param>
        /// <returns>包含数组值的Matrix3对象。</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        IIOArray IIOArray.FromArray(double[] array, int offset)
        {
            // Explicit interface form that forwards to the public overload, returning the same
            // instance typed as IIOArray.
            return FromArray(array, offset);
        }

        /// <summary>
        /// 将矩阵转换为数组。
        /// <summary>
        /// <param name="array">数组。</param>
        /// <param name="offset">要写入指定数组的第一个元素的从零开始的索引。</param>
        /// <returns>数组。</returns>
        public double[] ToArray(double[] array = null, int offset = 0)
        {
            // Without a caller array, a new nine-element array is allocated; values are written in
            // storage (column) order, not transposed.
            if (array == null) array = new double[9];

            var te = this.Elements;

            array[offset] = te[0];
            array[offset + 1] = te[1];
            array[offset + 2] = te[2];

            array[offset + 3] = te[3];
            array[offset + 4] = te[4];
            array[offset + 5] = te[5];

            array[offset + 6] = te[6];
            array[offset + 7] = te[7];
            array[offset + 8] = te[8];

            return array;
        }

        /// <summary>
        /// 创建此矩阵的克隆。
        /// <summary>
        /// <returns>克隆的矩阵。</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 Clone()
        {
            // FromArray copies values, so the clone gets its own array and later edits do not leak
            // between the two.
            return new Matrix3().FromArray(Elements);
        }

        /// <summary>
        /// 将矩阵应用于二维点向量。
        /// </summary>
        /// <param name="v">二维点向量</param>
        /// <returns>点乘以矩阵的结果, 二维点向量</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector2 MultiplyPoint(Vector2 v)
        {
            var e = this.Elements;
            // Treats v as a point with implicit w = 1, so translation is applied. For
            // MakeTranslation(3, 4), the point (1, 1) maps to (4, 5).
            return new Vector2(e[0] * v.X + e[3] * v.Y + e[6], e[1] * v.X + e[4] * v.Y + e[7]);
        }

        /// <summary>
        /// 将矩阵应用于二维点向量。
        /// </summary>
        /// <param name="x">二位向量的X坐标</param>
        /// <param name="y">二位向量的Y坐标</param>
        /// <returns>点乘以矩阵的结果, 二维点向量</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector2 MultiplyPoint(double x, double y)
        {
            var e = this.Elements;
            return new Vector2(e[0] * x + e[3] * y + e[6], e[1] * x + e[4] * y + e[7]);
        }

        /// <summary>
        /// 将矩阵应用于二维方向向量。
        /// <summary>
        /// <param name="v">二维方向向量</param>
        /// <returns>向量乘以矩阵的结果</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector2 MultiplyVector(Vector2 v)
        {
            var e = Elements;
            // Treats v as a direction with w = 0, so indices 6 and 7 are ignored and translation
            // has no effect.
            return new Vector2(e[0] * v.X + e[3] * v.Y, e[1] * v.X + e[4] * v.Y);
        }

        /// <summary>
        /// 将矩阵应用于二维方向向量。
        /// <summary>
        /// <param name="x">方向向量的X分量</param>
        /// <param name="y">方向向量的Y分量</param>
        /// <returns>向量乘以矩阵的结果</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector2 MultiplyVector(double x, double y)
        {
            var e = Elements;
            return new Vector2(e[0] * x + e[3] * y, e[1] * x + e[4] * y);
        }

        /// <summary>
        /// 获取平移向量
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector2 GetTranslateVector()
        {
            var e = Elements;
            // Translation is read from indices 6 and 7, where Set puts n13 and n23.
            return new Vector2(e[6], e[7]);
        }

        /// <summary>
        /// 设置平移向量
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Matrix3 SetTranslateVector(Vector2 pos)
        {
            // Relies on Vector2.ToArray writing the components into Elements starting at index 6,
            // which overwrites the translation slots only.
            pos.ToArray(Elements, 6);
            return this;
        }

        /// <summary>
        /// 获取缩放向量，注意，如果矩阵中存在旋转分量，获得的结果可能不准确
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Vector2 GetScaleVector()
        {
            // Same values as GetScale, wrapped in a Vector2.
            GetScale(out double x, out double y);
            return new Vector2(x, y);
        }

        /// <summary>
        /// 获取缩放分量，注意，如果矩阵中存在旋转分量，获得的结果可能不准确
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetScale(out double scaleX, out double scaleY)
        {
            // Reads the four linear entries from indices 0, 3, 1 and 4; the local names are kept
            // as they stand, and the formulas below refer to those indices.
            var m_11 = Elements[0];
            var m_21 = Elements[3];
            var m_12 = Elements[1];
            var m_22 = Elements[4];

            var signX = Math.Sign(m_11);
            var signY = Math.Sign(m_22);

            // When index 0 is within 1e-08 of zero, the matrix is treated as a quarter-turn.
            // Example: a π/2 rotation with uniform scale 2 stores e0 = 0, e1 = 2, e3 = -2, e4 = 0,
            // so scaleX = 2, scaleY = -(-2) = 2, and both signs become +1.
            if (MathEx.IsEqualZero(m_11, 1e-08))
            {
                signX = -Math.Sign(m_21);
                signY = Math.Sign(m_12);
                scaleX = m_12;
                scaleY = -m_21;
            }
            else
            {
                // Column lengths give the magnitudes, signed by the diagonal. For a 180° rotation
                // with scale 2, e0 = e4 = -2, so this gives (-2, -2) before the correction below.
                scaleX = signX * Math.Sqrt(m_11 * m_11 + m_21 * m_21);
                scaleY = signY * Math.Sqrt(m_12 * m_12 + m_22 * m_22);
            }

            //同时为负就是该矩阵只有同步缩放和绕中心点旋转180度两个分量
            //如果是不同步缩放就有旋转分量了，旋转方向不会保持不变
            if (signX == signY && signX == -1)
            {
                // Both signs negative is read as uniform scale plus a 180° turn, so the scale is
                // made positive; continuing the example, (-2, -2) becomes (2, 2) and GetAngle adds
                // π.
                scaleX = -scaleX;
                scaleY = -scaleY;
            }
        }

        /// <summary>
        /// 表示Z轴旋转弧度，注意，如果矩阵中存在非等比例缩放分量，获得的结果可能不准确
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double GetAngle()
        {
            // Uses the same index choice and sign logic as GetScale so the two results stay
            // consistent with each other.
            var m_11 = Elements[0];
            var m_21 = Elements[3];
            var m_12 = Elements[1];
            var m_22 = Elements[4];

            var signX = Math.Sign(m_11);
            var signY = Math.Sign(m_22);
            double theta = 0;

            // The near-zero branch returns exactly π/2 and does not look at the sign of the other
            // entries beyond the sign correction below.
            if (MathEx.IsEqualZero(m_11, 1e-08))
            {
                signX = -Math.Sign(m_21);
                signY = Math.Sign(m_12);
                theta = Math.PI / 2;
            }
            else
            {
                // -e3/e4 equals tan θ for a rotation scaled uniformly by k (e3 = -k sin θ, e4 = k
                // cos θ). Atan returns values in (-π/2, π/2), which is why the half-turn case
                // needs the correction below.
                theta = Math.Atan(-m_21 / m_22);
            }

            //见GetScale，可以通过计算验证这种情况下旋转弧度需要+180度的修正
            if (signX == signY && signX == -1)
            {
                // Continuing the 180° example: Atan(-0 / -2) = 0, then π is added, giving π.
                theta += Math.PI;
            }
            return theta;
        }

        /// <summary>
        /// 获取缩放分量和Z轴旋转弧度，注意，如果矩阵中存在非等比例缩放分量，获得的结果可能不准确
        /// </summary>
        public void GetScaleAndAngle(out Vector2 scale, out double angle)
        {
            // Merges GetScale and GetAngle into a single pass over the same four entries;
            // ToMatrix4 depends on this.
            var m_11 = Elements[0];
            var m_21 = Elements[3];
            var m_12 = Elements[1];
            var m_22 = Elements[4];

            var signX = Math.Sign(m_11);
            var signY = Math.Sign(m_22);

            // The quarter-turn case returns scale (e1, -e3) and angle π/2, matching GetScale and
            // GetAngle for the same matrix.
            if (MathEx.IsEqualZero(m_11, 1e-08))
            {
                signX = -Math.Sign(m_21);
                signY = Math.Sign(m_12);
                scale = new Vector2(m_12, -m_21);
                angle = Math.PI / 2;
            }
            else
            {
                // Magnitudes come from column lengths and signs from the diagonal, exactly as in
                // GetScale.
                scale = new Vector2(
                    signX * Math.Sqrt(m_11 * m_11 + m_21 * m_21),
                    signY * Math.Sqrt(m_12 * m_12 + m_22 * m_22));
                angle = Math.Atan(-m_21 / m_22);
            }

            if (signX == signY && signX == -1)
            {
                angle += Math.PI;
                // Negates the scale through MultiplyScalar(-1) at the same time as the angle gains
                // π, so scale and rotation still describe the same matrix.
                scale.MultiplyScalar(-1);
            }
        }

        /// <summary>
        /// 是否相等
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(object obj)
        {
            // Non-Matrix3 objects, including null, are unequal; otherwise the tolerance-based
            // overload decides.
            if (!(obj is Matrix3)) return false;

            return Equals((Matrix3)obj);
        }

        /// <summary>
        /// Each read builds a new instance, so callers may mutate the result without affecting
        /// other users.
        /// </summary>
        static public Matrix3 Identity
        {
            get
            {
                return new Matrix3().SetIdentity();
            }
        }

        /// <summary>
        /// Also freshly allocated on each read. All nine entries are zero, including the
        /// bottom-right one, so this is not an affine transform.
        /// </summary>
        static public Matrix3 Zero
        {
            get
            {
                return new Matrix3(
                      0, 0, 0,
                      0, 0, 0,
                      0, 0, 0
                );
            }
        }

        /// <summary>
        /// 获取旋转矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 RotateInRadian(double angle)
        {
            // Static counterpart of MakeRotation, returning a new matrix instead of changing an
            // existing one.
            var c = Math.Cos(angle);
            var s = Math.Sin(angle);
            return new Matrix3(
                c, -s, 0,
                s, c, 0,
                0, 0, 1
            );
        }

        /// <summary>
        /// 获取旋转矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 Rotate(double degreeAngle, Vector2 center)
        {
            // Converts degrees to radians with MathEx.DegreeToRadian before delegating to the
            // radian overload about the same centre.
            return RotateInRadian(MathEx.DegreeToRadian(degreeAngle), center);
        }

        /// <summary>
        /// 获取旋转矩阵(以中心点为旋转中心)
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 RotateInRadian(double angle, Vector2 center)
        {
            var c = Math.Cos(angle);
            var s = Math.Sin(angle);
            // Closed form of T(c) * R * T(-c). Example: centre (1, 0) and angle π give c = -1, s =
            // 0, so tx = 2 and ty = 0; the origin maps to (2, 0), its mirror through the centre.
            var tx = center.X * (1 - c) + center.Y * s;
            var ty = center.Y * (1 - c) - center.X * s;
            return new Matrix3(
                c, -s, tx,
                s, c, ty,
                0, 0, 1
            );
        }

        /// <summary>
        /// 获取坐标系
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetCoord(Vector2 orgin, Vector2 xAxis, Vector2 yAxis)
        {
            // The axes become the first two columns and the origin the translation, so a point
            // given in this frame's coordinates maps to the outer frame's coordinates.
            return new Matrix3(
                xAxis.X, yAxis.X, orgin.X,
                xAxis.Y, yAxis.Y, orgin.Y,
                0, 0, 1
            );
        }

        /// <summary>
        /// 获取缩放矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetScale(Vector2 v)
        {
            // Component-wise scale about the origin; translation stays zero.
            return new Matrix3(
               v.X, 0, 0,
               0, v.Y, 0,
               0, 0, 1
           );
        }

        /// <summary>
        /// 获取缩放矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetScale(double scale)
        {
            // Uniform scale about the origin.
            return new Matrix3(
               scale, 0, 0,
               0, scale, 0,
               0, 0, 1
           );
        }

        /// <summary>
        /// 获取缩放矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetScale(double scaleX, double scaleY)
        {
            // Independent X and Y scale about the origin.
            return new Matrix3(
               scaleX, 0, 0,
               0, scaleY, 0,
               0, 0, 1
           );
        }

        /// <summary>
        /// 获取以指定点为中心的缩放矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetScale(Vector2 basePoint, Vector2 scaleVector, Box2 box)
        {
            //没有位移的情况
            if (scaleVector == basePoint)
                return new Matrix3();

            // The scale ratio is the drag distance divided by half the box width. Example:
            // distance 5 with width 10 gives ratio 1 and therefore no size change; the result is
            // centred on basePoint.
            return GetScale(Vector2.Distance(basePoint, scaleVector) / (box.Width / 2), basePoint);
        }

        /// <summary>
        /// 获取以指定点为中心的缩放矩阵
        /// <summary>
        static public Matrix3 GetScale(Vector2 basePoint, double scaleVector)
        {
            // A ratio of zero is treated as "no scaling" and returns identity rather than
            // collapsing every point onto basePoint.
            if (scaleVector == 0)
                return new Matrix3();

            // Argument order is swapped to reach the (ratio, point) overload below.
            return GetScale(scaleVector, basePoint);
        }

        /// <summary>
        /// 获取以指定点为中心的缩放矩阵
        /// <summary>
        static public Matrix3 GetScale(Vector2 basePoint, Vector2 scaleVector, double referLength)
        {
            //没有位移的情况
            if (scaleVector == basePoint)
                return new Matrix3();

            // Same as the Box2 overload but with an explicit reference length: ratio = distance /
            // referLength, centred on basePoint.
            return GetScale(Vector2.Distance(basePoint, scaleVector) / referLength, basePoint);
        }

        /// <summary>
        /// 获取以指定点为中心的缩放矩阵
        /// <summary>
        static public Matrix3 GetScale(Vector2 basePoint, double scaleX, double scaleY)
        {
            // Translate on a fresh identity leaves a pure translation, so tMatrix = T(p) and,
            // below, xMatrix starts as T(-p).
            var tMatrix = new Matrix3().Translate(basePoint.X, basePoint.Y);
            var sMatrix = new Matrix3().MakeScale(scaleX, scaleY);

            var xMatrix = new Matrix3().Translate(-basePoint.X, -basePoint.Y);
            // xMatrix is passed as both the target and the second operand; this works because
            // MultiplyMatrices copies its inputs first. After both lines xMatrix = T(p) * S *
            // T(-p), which keeps basePoint fixed.
            xMatrix.MultiplyMatrices(sMatrix, xMatrix);
            xMatrix.MultiplyMatrices(tMatrix, xMatrix);
            return xMatrix;
        }

        /// <summary>
        /// 获取轴对称矩阵
        /// <summary>
        static public Matrix3 GetMirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // a, b and c are the coefficients of the line a·x + b·y + c = 0 through the two axis
            // points.
            var a = axisStart.Y - axisEnd.Y;
            var b = axisEnd.X - axisStart.X;
            var c = axisStart.X * axisEnd.Y - axisEnd.X * axisStart.Y;

            // d normalises by a² + b², the squared length of the axis direction.
            var d = 1 / (Math.Pow(a, 2) + Math.Pow(b, 2));

            // Standard reflection across that line. Example: axis (0,0)–(1,0) gives a = 0, b = 1,
            // c = 0, so the matrix is diag(1, -1) and only the Y coordinate flips.
            return new Matrix3(
                d * ((Math.Pow(b, 2) - Math.Pow(a, 2))), d * (-2 * a * b), d * (-2 * a * c),
                d * (-2 * a * b), d * ((Math.Pow(a, 2) - Math.Pow(b, 2))), d * (-2 * b * c),
                0, 0, 1
            );
        }

        /// <summary>
        /// 获取缩放矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetScale(double scaleRatio, Vector2 basePoint)
        {
            // The translation p·(1 − r) keeps basePoint fixed, assuming Vector2 multiplication is
            // component-wise. Example: r = 2 and p = (1, 1) give extend (-1, -1), and (1, 1) maps
            // to 2·1 − 1 = 1.
            var extend = basePoint * (Vector2.One - new Vector2(scaleRatio, scaleRatio));
            return new Matrix3(
                scaleRatio, 0, extend.X,
                0, scaleRatio, extend.Y,
                0, 0, 1
            );
        }

        /// <summary>
        /// 获取平移矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetTranslate(Vector2 v)
        {
            // Pure translation by v; only indices 6 and 7 differ from identity.
            return new Matrix3(
               1, 0, v.X,
               0, 1, v.Y,
               0, 0, 1
           );
        }

        /// <summary>
        /// 获取平移矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetTranslate(double x, double y)
        {
            // Same as the Vector2 overload with separate components.
            return new Matrix3(
               1, 0, x,
               0, 1, y,
               0, 0, 1
           );
        }
        /// <summary>
        /// 计算从起点到终点的移动矩阵
        /// <summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 GetMove(Vector2 startPoint, Vector2 endPoint)
        {
            // Translation by endPoint − startPoint, so startPoint maps exactly onto endPoint.
            return new Matrix3(
                1, 0, endPoint.X - startPoint.X,
                0, 1, endPoint.Y - startPoint.Y,
                0, 0, 1
            );
        }

        /// <summary>
        /// 矩阵相乘
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 operator *(Matrix3 a, Matrix3 b)
        {
            // Allocates a new matrix holding a * b; neither operand is modified.
            return Multiply(a, b);
        }

        /// <summary>
        /// 矩阵与点相乘
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Vector2 operator *(Matrix3 m, Vector2 v)
        {
            // Delegates to the static Multiply, which applies only the linear part, so unlike
            // MultiplyPoint the translation is ignored.
            return Multiply(m, v);
        }

        /// <summary>
        /// 判断两个矩阵是否相等
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public bool operator ==(Matrix3 a, Matrix3 b)
        {
            // object.Equals returns true for the same reference or two nulls, false if only one
            // side is null, and otherwise calls the tolerance-based Equals(object).
            return object.Equals(a, b);
        }

        /// <summary>
        /// 判断两个矩阵是否不相等
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public bool operator !=(Matrix3 a, Matrix3 b)
        {
            // Defined as the exact negation of ==, so the same 1e-08 tolerance applies.
            return !(a == b);
        }

        /// <summary>
        /// 两个矩阵相乘
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Matrix3 Multiply(Matrix3 a, Matrix3 b)
        {
            // A fresh result matrix is used, so a and b may be the same instance without affecting
            // the output.
            var matrix = new Matrix3();
            matrix.MultiplyMatrices(a, b);
            return matrix;
        }

        /// <summary>
        /// 将矩阵的线性部分（不含平移）应用到二维向量上。
        /// <summary>
        /// <param name="m">矩阵</param>
        /// <param name="v">点</param>
        /// <returns>应用矩阵后的点</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static public Vector2 Multiply(Matrix3 m, Vector2 v)
        {
            // Ignores indices 6 and 7, so (x, y) is transformed as a direction, the same as
            // MultiplyVector.
            var te = m.Elements;
            return new Vector2(te[0] * v.X + te[3] * v.Y, te[1] * v.X + te[4] * v.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double[] GetArray()
        {
            // Returns the live storage array, not a copy, so writes through it change this matrix
            // directly.
            return Elements;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetArray(double[] array)
        {
            // Copies exactly nine values from the start of array; the existing storage array is
            // kept and filled in place.
            Array.Copy(array, 0, Elements, 0, 9);
        }
    }

    /// <summary>
    /// 线程单例的Matrix3Context
    /// <summary>
    public sealed class Matrix3Context
    {
        /// <summary>
        /// Scratch operand reused by every Scale, Rotate and Translate call on the owning thread,
        /// so its contents are only meaningful during one such call.
        /// </summary>
        public readonly Matrix3 _m3 = new Matrix3();
    }
}
