/*
 * Holds a 3×3 affine transform for 2D points as nine doubles in row-major order. The upper-left
 * 2×2 block is the linear part, and rows 0–1 of column 2 hold the translation, so columns 0, 1 and
 * 2 read as the x axis, y axis and origin of a frame. Builders such as setToRotation,
 * setToScaling, setToMirroring and setToAlignCoordSys overwrite this matrix and return it for
 * chaining. They often compose pieces through preMultBy/postMultBy, which multiply into a fresh
 * matrix and copy the result back. Query methods read the same array through getCoordSystem, det
 * and cofactor, and conversions to and from Matrix3 copy the nine values.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 包含有平移、旋转、缩放、镜像的复合的2D变换矩阵类
    /// </summary>
    internal class RegionMatrix2D
    {
        /// <summary>
        /// Each m_aRC property reads and writes m_Elements[R*3+C], which is row R and column C.
        /// With column vectors, m_a02 and m_a12 are the x and y translation, and the affine
        /// builders below keep row 2 at (0,0,1).
        /// </summary>
        public double m_a00 { get => m_Elements[0]; set => m_Elements[0] = value; }
        public double m_a01 { get => m_Elements[1]; set => m_Elements[1] = value; }
        public double m_a02 { get => m_Elements[2]; set => m_Elements[2] = value; }
        public double m_a10 { get => m_Elements[3]; set => m_Elements[3] = value; }
        public double m_a11 { get => m_Elements[4]; set => m_Elements[4] = value; }
        public double m_a12 { get => m_Elements[5]; set => m_Elements[5] = value; }
        public double m_a20 { get => m_Elements[6]; set => m_Elements[6] = value; }
        public double m_a21 { get => m_Elements[7]; set => m_Elements[7] = value; }
        public double m_a22 { get => m_Elements[8]; set => m_Elements[8] = value; }

        /// <summary>
        /// Row-major storage shared by the m_aRC properties and the index helpers. Copy operations
        /// in this class write into this array rather than replacing it, so its length stays 9.
        /// </summary>
        public double[] m_Elements = new double[9];

        /// <summary>
        /// Starts as the identity; the field initializer has already allocated the array when this
        /// body runs.
        /// </summary>
        public RegionMatrix2D()
        {
            setToIdentity();
        }
        /// <summary>
        /// Builds the local-to-world matrix whose columns are xAxis, yAxis and origin, with a
        /// bottom row of (0,0,1).
        /// </summary>
        public RegionMatrix2D(RegionPoint2D origin, RegionVector2D xAxis, RegionVector2D yAxis)
        {
            setCoordSystem(origin, xAxis, yAxis);
        }
        /// <summary>
        /// Copies the nine values of source, so later changes to either matrix do not affect the
        /// other.
        /// </summary>
        public RegionMatrix2D(RegionMatrix2D source)
        {
            SelfCopyOperator(source);
        }

        public RegionMatrix2D(Matrix3 mat)
        {
            SelfCopyOperator(mat);
        }

        //与Matrix3模块兼容的接口
        public void SelfCopyOperator(Matrix3 mat)
        {
            // Array.CopyTo copies from index 0 and assumes Matrix3 stores the same nine values in
            // the same row-major order. A source array longer than 9 makes CopyTo throw.
            mat.Elements.CopyTo(m_Elements, 0);
        }

        public void SelfCopyOperator(RegionMatrix2D mat)
        {
            // Passing this copies the array onto itself and changes nothing.
            mat.m_Elements.CopyTo(m_Elements, 0);
        }
        /// <summary>
        /// Returns a new Matrix3 holding a copy of the values, not a view of m_Elements.
        /// </summary>
        public Matrix3 AsMatrix3()
        {
            Matrix3 mat = new Matrix3();
            m_Elements.CopyTo(mat.Elements, 0);
            return mat;
        }

        /// <summary>
        /// Both implicit conversions copy values, so a converted result can be changed without
        /// touching the original.
        /// </summary>
        public static implicit operator Matrix3(RegionMatrix2D obj) => obj.AsMatrix3();
        public static implicit operator RegionMatrix2D(Matrix3 obj) => new RegionMatrix2D(obj);

        /// <summary>
        /// 设置自身为单位矩阵
        /// </summary>
        /// <returns></returns>
        public RegionMatrix2D setToIdentity()
        {
            this.m_a00 = this.m_a11 = this.m_a22 = 1.0;
            this.m_a01 = this.m_a02 =
            this.m_a10 = this.m_a12 =
            this.m_a20 = this.m_a21 = 0.0;
            return this;
        }


        /// <summary>
        /// 前乘，左边乘以一个矩阵，返回相乘后的结果
        /// </summary>
        /// <param name="leftMatrix"></param>
        /// <returns></returns>
        public RegionMatrix2D preMultBy(RegionMatrix2D leftMatrix)
        {
            // leftMatrix * this is computed into a new matrix before being copied back. With
            // column vectors, the result applies the old this first and leftMatrix second.
            SelfCopyOperator(leftMatrix * this);
            return this;
        }
        /// <summary>
        /// 后乘，右边乘以一个矩阵，返回相乘后的结果
        /// </summary>
        /// <param name="rightMatrix"></param>
        /// <returns></returns>
        public RegionMatrix2D postMultBy(RegionMatrix2D rightMatrix)
        {
            // The result is this × rightMatrix, so rightMatrix acts on a point first and the old
            // this second.
            SelfCopyOperator(this * rightMatrix);
            return this;
        }
        /// <summary>
        /// 设置为两个矩阵相乘
        /// </summary>
        /// <param name="matrix1"></param>
        /// <param name="matrix2"></param>
        /// <returns></returns>
        public RegionMatrix2D setToProduct(RegionMatrix2D matrix1, RegionMatrix2D matrix2)
        {
            // Row i of matrix1 is dotted with column j of matrix2. For example, a translation by
            // (5,0) times a scaling by 2 gives m_a00=2 and m_a02=5, while the scaling times the
            // translation gives m_a02=10. Entries are written into this as they are computed,
            // which is why operator * runs it on a fresh matrix.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    double value = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        value += matrix1.m_Elements[i * 3 + k] * matrix2.m_Elements[k * 3 + j];
                    }
                    m_Elements[i * 3 + j] = value;
                }
            }
            return this;
        }
        /// <summary>
        /// 两个矩阵相乘
        /// </summary>
        /// <param name="lmatrix"></param>
        /// <param name="rmatrix"></param>
        /// <returns></returns>
        public static RegionMatrix2D operator *(RegionMatrix2D lmatrix, RegionMatrix2D rmatrix)
        {
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            return nmatrix.setToProduct(lmatrix, rmatrix);
        }


        /// <summary>
        /// 将矩阵反转，直接改变本身。非奇异方阵才有反矩阵（行列式不为0）
        /// </summary>
        /// <returns></returns>
        public RegionMatrix2D invert()
        {
            // nmatrix starts as the identity. When det is within 1e-9 of zero, the cofactor loop
            // is skipped and the transpose below copies that identity into this, so a singular
            // matrix becomes the identity instead of throwing.
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            if (!CommonTol.isZero(det(), 1e-09))
            {
                double DET = det();
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // Stores cofactor(i,j)/det at [i][j]. For example, diag(2,4,1) has det 8
                        // and cofactor(0,0)=4, so m_a00 becomes 0.5.
                        nmatrix.m_Elements[i * 3 + j] = cofactor(this, i, j) / DET;
                    }
                }
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Reading [j][i] into [i][j] transposes the cofactor matrix, giving
                    // adjugate/det, which is the inverse.
                    m_Elements[i * 3 + j] = nmatrix.m_Elements[j * 3 + i];
                }
            }
            return this;
        }
        /// <summary>
        /// 不改变自身，把矩阵反转，反转后的矩阵作为函数返回值
        /// </summary>

        public RegionMatrix2D inverse()
        {
            // Works on a copy so this keeps its values; a singular matrix yields the identity, as
            // in invert.
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            nmatrix.SelfCopyOperator(this);
            return nmatrix.invert();
        }

        /// <summary>
        /// 交换矩阵中的一个元素和另一个元素的值
        /// </summary>
        /// <param name="lhi"></param>
        /// <param name="rhi"></param>
        void swapElement(int lhi, int rhi)
        {
            double t = m_Elements[lhi];
            m_Elements[lhi] = m_Elements[rhi];
            m_Elements[rhi] = t;
        }

        /// <summary>
        /// Returns the signed 2×2 minor: getIndices drops row i and column j, and the sign is +
        /// when i+j is even. For example, cofactor(0,1) uses rows 1,2 and columns 0,2, giving
        /// -(a10*a22 - a20*a12).
        /// </summary>
        private static double cofactor(RegionMatrix2D mat, int i, int j)
        {
            int i0, i1, j0, j1;
            getIndices(i, out i0, out i1);
            getIndices(j, out j0, out j1);
            if ((i + j) % 2 == 0)
            {
                return mat.m_Elements[i0 * 3 + j0] * mat.m_Elements[i1 * 3 + j1]
                    - mat.m_Elements[i1 * 3 + j0] * mat.m_Elements[i0 * 3 + j1];
            }
            else
            {
                return -(mat.m_Elements[i0 * 3 + j0] * mat.m_Elements[i1 * 3 + j1]
                         - mat.m_Elements[i1 * 3 + j0] * mat.m_Elements[i0 * 3 + j1]);
            }
        }

        /// <summary>
        /// Returns the two indices other than n, in ascending order. Any n outside 0..2 gives 0 and
        /// 0, which makes the minor built from it zero.
        /// </summary>
        private static void getIndices(int n, out int n0, out int n1)
        {
            switch (n)
            {
                case 0: n0 = 1; n1 = 2; break;
                case 1: n0 = 0; n1 = 2; break;
                case 2: n0 = 0; n1 = 1; break;
                default:
                    n0 = 0; n1 = 0;
                    break;
            }
        }

        /// <summary>
        /// 矩阵转置
        /// </summary>
        /// <returns></returns>
        public RegionMatrix2D transposeIt()
        {
            // j starts at i+1 so each off-diagonal pair (01/10, 02/20, 12/21) is swapped once.
            // Visiting every pair twice would restore the original.
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                {
                    this.swapElement(i * 3 + j, j * 3 + i);
                }
            return this;
        }
        /// <summary>
        /// 矩阵转置，转置后返回
        /// </summary>
        /// <returns></returns>

        public RegionMatrix2D transpose()
        {
            // Transposes a copy, leaving this unchanged.
            RegionMatrix2D mat = new RegionMatrix2D(this);
            return mat.transposeIt();
        }

        /// <summary>
        /// 此矩阵和另一矩阵是否想等，可以设置容差
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isEqualTo(RegionMatrix2D matrix, CommonTol tol = null)
        {
            // A null tol falls back to CommonTol.GlobalTol(). The loop stops at the first of the
            // nine entries that differs beyond tol.equalReal().
            if (tol == null)
                tol = CommonTol.GlobalTol();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (!CommonTol.EqualDouble(this.m_Elements[i * 3 + j], matrix.m_Elements[i * 3 + j], tol.equalReal()))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /**
         * @param scale填充缩放值，所有方向的缩放值必须相等。
         * @param angle填充旋转角，镜象矩阵先进行镜象处理，然后再讨论是否等距。
         * @return是否是一个等距变换，注意镜象矩阵不是等距变换。
         */
        public bool isConformal(ref double scale, ref double angle, ref bool bIsMirror, ref RegionVector2D reflex)
        {
            // Conformal here means perpendicular axis columns of exactly equal length, compared
            // with == on doubles and no tolerance. Lengths that differ only by rounding return
            // false, and the ref outputs are then left untouched.
            RegionPoint2D origin = new RegionPoint2D();
            RegionVector2D xAxis = new RegionVector2D(), yAxis = new RegionVector2D();
            getCoordSystem(ref origin, ref xAxis, ref yAxis);

            double xScale = xAxis.length(), yScale = yAxis.length();
            if (xAxis.isPerpendicularTo(yAxis) && xScale == yScale)  //是一个等距变换
            {
                scale = xScale;
                xAxis.normalize();
                // Atan2 gives the direction of the x-axis column in radians, from -π to π. For
                // example, a rotation by 90° scaled by 2 has x column (0,2), so scale is 2 and
                // angle is π/2.
                angle = Math.Atan2(xAxis.y, xAxis.x);
                bIsMirror = this.m_a00 * this.m_a11 < 0;//镜像很容易判断，如果是镜像，需要画反向箭头，否则画正向箭头
                return true;
            }
            return false;
        }

        /**
         * 此矩阵是不是一个均匀缩放矩阵(两轴垂直且等长，可带旋转)
         */

        public bool isUniScaledOrtho(CommonTol tol = null)
        {
            if (tol == null)
                tol = CommonTol.GlobalTol();
            // Exact comparison of the squared axis lengths, so a turned frame passes only when both
            // axes scale alike; the tolerance is used only by isScaledOrtho.
            return isScaledOrtho(tol) && m_a00 * m_a00 + m_a10 * m_a10 == m_a01 * m_a01 + m_a11 * m_a11;
        }

        /**
         * 此矩阵是不是一个缩放矩阵(两轴垂直，可带旋转，此时两轴的长度就是SCale)
         */

        public bool isScaledOrtho(CommonTol tol = null)
        {
            // Only the two axis columns are tested, with RegionVector2D.isPerpendicularTo; the
            // translation does not matter.
            if (tol == null)
                tol = CommonTol.GlobalTol();
            RegionPoint2D origin = new RegionPoint2D();
            RegionVector2D xAxis = new RegionVector2D(), yAxis = new RegionVector2D();
            getCoordSystem(ref origin, ref xAxis, ref yAxis);
            return xAxis.isPerpendicularTo(yAxis);
        }

        /**
         * @param tol填充容差
         * @return是否是奇异矩阵，奇异矩阵是没有反矩阵的矩阵，不能使用设置了奇异矩阵进行变换，变换的结果就是零向量
         */
        public bool isSingular(CommonTol tol = null)
        {
            if (tol == null)
                tol = CommonTol.GlobalTol();
            // The matrix counts as singular when det is within tol.equalReal() of zero; a scaling
            // by 0 gives det 0. invert uses a fixed 1e-9 instead, so the two tests can disagree
            // for tiny determinants.
            return CommonTol.isZero(det(), tol.equalReal());
        }

        /**
         * @return是否是单位矩阵
         */
        public bool isIdentity()
        {
            // Uses the default of a new CommonTol rather than CommonTol.GlobalTol() as the
            // tol-taking methods do; all nine entries are compared.
            CommonTol tol = new CommonTol();
            if (!(CommonTol.EqualDouble(m_a00, 1.0, tol.equalReal()) && CommonTol.EqualDouble(m_a11, 1.0, tol.equalReal()) &&
                CommonTol.EqualDouble(m_a22, 1.0, tol.equalReal()) && CommonTol.EqualDouble(m_a01, 0.0, tol.equalReal()) &&
                CommonTol.EqualDouble(m_a02, 0.0, tol.equalReal()) && CommonTol.EqualDouble(m_a10, 0.0, tol.equalReal()) &&
                CommonTol.EqualDouble(m_a12, 0.0, tol.equalReal()) && CommonTol.EqualDouble(m_a20, 0.0, tol.equalReal()) &&
                CommonTol.EqualDouble(m_a21, 0.0, tol.equalReal())))
            {
                return false;
            }
            return true;
        }

        /**
         * @return是否平移矩阵
         */
        public bool isTranslation()
        {
            // Applies the same check as isIdentity but leaves m_a02 and m_a12 free. The return
            // then needs at least one of them to be nonzero, so the identity itself is not a
            // translation while a shift by (3,0) is.
            CommonTol tol = new CommonTol();
            if (!(CommonTol.EqualDouble(m_a00, 1.0, tol.equalReal()) && CommonTol.EqualDouble(m_a11, 1.0, tol.equalReal()) &&
                CommonTol.EqualDouble(m_a22, 1.0, tol.equalReal()) && CommonTol.EqualDouble(m_a01, 0.0, tol.equalReal()) &&
                 CommonTol.EqualDouble(m_a10, 0.0, tol.equalReal()) && CommonTol.EqualDouble(m_a20, 0.0, tol.equalReal()) &&
                CommonTol.EqualDouble(m_a21, 0.0, tol.equalReal())))
            {
                return false;
            }

            return !CommonTol.isZero(m_a02, tol.equalReal()) || !CommonTol.isZero(m_a12, tol.equalReal());
        }

        /**
         * 返回此变换对于被平移的影响因子
         */
        public double scale()
        {
            RegionPoint2D origin = new RegionPoint2D();
            RegionVector2D xAxis = new RegionVector2D(), yAxis = new RegionVector2D();
            getCoordSystem(ref origin, ref xAxis, ref yAxis);
            // Returns the larger column length and ignores translation; for example, columns (2,0)
            // and (0,3) give 3.
            return Math.Max(xAxis.length(), yAxis.length());
        }

        /**
         * @return计算并返回矩阵的行列式的值
         */
        public double det()
        {
            // Expands cofactors along row 0. For a bottom row of (0,0,1) this reduces to a00*a11 -
            // a01*a10, for example 1 for a pure rotation and -1 for a mirror across an axis.
            return m_a00 * cofactor(this, 0, 0) + m_a01 * cofactor(this, 0, 1)
                + m_a02 * cofactor(this, 0, 2);
        }

        /**
         * @param origin填充局部坐标系原点坐标
         * @param xAxis填充局部坐标系X分量坐标
         * @param yAxis填充局部坐标系Y分量坐标
         * @return返回设置局部坐标系之后的矩阵
         */
        public RegionMatrix2D setCoordSystem(RegionPoint2D origin, RegionVector2D xAxis, RegionVector2D yAxis)
        {
            // Axis vectors go into columns, not rows, so a local point (u,v) maps to origin +
            // u·xAxis + v·yAxis. The bottom row is reset to (0,0,1).
            m_a00 = xAxis.x;
            m_a10 = xAxis.y;
            m_a20 = 0;
            m_a01 = yAxis.x;
            m_a11 = yAxis.y;
            m_a21 = 0;
            m_a02 = origin.x;
            m_a12 = origin.y;
            m_a22 = 1;
            return this;
        }

        /**
         * @param origin用此矩阵的p0数据生成局部坐标系原点坐标，没有进行p2分量缩小一倍的操作
         * @param xAxis用此矩阵的p0数据生成局部坐标系X分量坐标
         * @param yAxis用此矩阵的p0数据生成局部坐标系Y分量坐标
         */
        public void getCoordSystem(ref RegionPoint2D origin, ref RegionVector2D xAxis, ref RegionVector2D yAxis)
        {
            // Writes column 0 into xAxis, column 1 into yAxis and column 2 into origin. The bottom
            // row is not read, so this undoes setCoordSystem only for affine matrices.
            xAxis.x = m_a00;
            xAxis.y = m_a10;
            yAxis.x = m_a01;
            yAxis.y = m_a11;
            origin.x = m_a02;
            origin.y = m_a12;
        }

        /**
         * @param fromOrigin填充被变换坐标系的原点
         * @param fromXAxis填充被变换坐标系的X分量坐标
         * @param fromYAxis填充被变换坐标系的Y分量坐标
         * @param toOrigin填充目标坐标系原点
         * @param toXAxis填充目标坐标系X分量坐标
         * @param toYAxis填充目标坐标系Y分量坐标
         * @return返回设置坐标系变换之后的矩阵
         */
        public RegionMatrix2D setToAlignCoordSys(RegionPoint2D fromOrigin, RegionVector2D fromXAxis, RegionVector2D fromYAxis,
                                         RegionPoint2D toOrigin, RegionVector2D toXAxis, RegionVector2D toYAxis)
        {
            // from maps from-frame coordinates to world, and to.invert() maps world to to-frame
            // coordinates. The product inverse(to) × from therefore expresses a from-frame point
            // in the to frame. If the to axes are parallel, invert yields the identity and the
            // result is just from.
            RegionMatrix2D from = new RegionMatrix2D(fromOrigin, fromXAxis, fromYAxis);
            RegionMatrix2D to = new RegionMatrix2D(toOrigin, toXAxis, toYAxis);
            this.SelfCopyOperator(from.preMultBy(to.invert()));
            return this;
        }

        /**
         * @param fromOrigin填充被变换坐标系的原点
         * @param fromXAxis填充被变换坐标系的X分量坐标
         * @param fromYAxis填充被变换坐标系的Y分量坐标
         * @param toOrigin填充目标坐标系原点
         * @param toXAxis填充目标坐标系X分量坐标
         * @param toYAxis填充目标坐标系Y分量坐标
         * @return返回坐标系变换之后的矩阵
         */
        public static RegionMatrix2D alignCoordSys(RegionPoint2D fromOrigin, RegionVector2D fromXAxis, RegionVector2D fromYAxis,
                                           RegionPoint2D toOrigin, RegionVector2D toXAxis, RegionVector2D toYAxis)
        {
            // Like the other static builders, this starts from a fresh identity matrix and calls
            // the matching set method.
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            return nmatrix.setToAlignCoordSys(fromOrigin, fromXAxis, fromYAxis, toOrigin, toXAxis, toYAxis);
        }

        /**
         * @param vector填充平移向量
         * @return返回设置了平移因子的矩阵
         */
        public RegionMatrix2D setTranslation(RegionVector2D vector)
        {
            // Only the translation column changes and the linear part is kept, unlike
            // setToTranslation, which resets to the identity first.
            this.m_a02 = vector.x;
            this.m_a12 = vector.y;
            return this;
        }
        /**
         * @return返回平移因子
         */
        public RegionVector2D translation()
        {
            // Returns a new vector, so changing it does not move this matrix.
            return new RegionVector2D(m_a02, m_a12);
        }
        /**
         * @param vector填充平移向量
         * @return返回设置了平移因子并其他因子都单位矩阵对角线化的矩阵
         */
        public RegionMatrix2D setToTranslation(RegionVector2D vector)
        {
            this.setToIdentity();
            this.setTranslation(vector);
            return this;
        }
        /**
         * @param vector填充平移向量
         * @return返回设置了平移因子并其他因子都单位矩阵对角线化的矩阵
         */
        public static RegionMatrix2D translation(RegionVector2D vector)
        {
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            return nmatrix.setToTranslation(vector);
        }

        /**
         * @param angle角度大小为弧度，>0表示逆时针方向
         * @param center填充旋转中心点，默认为局部坐标系原点
         * @return返回设置了旋转因子的矩阵
         */
        public RegionMatrix2D setToRotation(double angle, RegionPoint2D center = null)
        {
            // A null center means rotation about RegionPoint2D.kOrigin().
            if (center == null)
                center = RegionPoint2D.kOrigin();
            RegionVector2D centerVector = new RegionVector2D(center.x, center.y);
            RegionMatrix2D preMatrix = (-centerVector).OpsMatrix();    //设置旋转前的平移矩阵
            RegionMatrix2D postMatrix = centerVector.OpsMatrix();     //旋转后矩阵之间的平移矩阵
            // Using -angle with m_a01 = s and m_a10 = -s gives the counterclockwise rotation [[cos
            // θ, -sin θ],[sin θ, cos θ]]. For θ = π/2, m_a01 = -1 and m_a10 = 1, so (1,0) maps to
            // (0,1).
            double c = Math.Cos(-angle);
            double s = Math.Sin(-angle);
            m_a00 = m_a11 = c;
            m_a01 = s;
            m_a10 = -s;
            m_a02 = m_a12 = 0;
            m_a20 = m_a21 = 0;
            m_a22 = 1;
            if (center != RegionPoint2D.kOrigin())     //如果不是原点旋转的话，左右各乘以一个平移矩阵
            {
                // this.postMultBy(preMatrix) first makes this R × pre, then postMatrix.postMultBy
                // gives post × R × pre. A point therefore goes through preMatrix (built from
                // -center), then the rotation, then postMatrix (built from +center).
                this.SelfCopyOperator(postMatrix.postMultBy(this.postMultBy(preMatrix)));
            }
            return this;
        }
        /**
         * @param angle角度大小为弧度，>0表示逆时针
         * @param center填充旋转中心点，默认为局部坐标系原点
         * @return返回设置了旋转因子并其余因子都单位对角化的矩阵
         */
        public static RegionMatrix2D rotation(double angle, RegionPoint2D center = null)
        {
            if (center == null)
                center = RegionPoint2D.kOrigin();
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            return nmatrix.setToRotation(angle, center);
        }

        /**
         * @param scale缩放因子
         * @param transformationPoint填充变换中心点，默认为世界坐标系原点
         * @return返回设置了缩放因子的矩阵
         */
        public RegionMatrix2D setToScaling(double scaleFactor, RegionPoint2D center = null)
        {
            if (center == null)
                center = RegionPoint2D.kOrigin();
            // Off-origin scaling composes post × S × pre as setToRotation does; scaleMatrix *
            // preMatrix goes through operator *, so neither operand changes. The origin case
            // writes the diagonal directly, for example factor 2 maps (1,3) to (2,6). A factor of
            // 0 gives a singular matrix.
            if (center != RegionPoint2D.kOrigin())
            {
                RegionVector2D vCenter = new RegionVector2D(center.x, center.y);
                RegionMatrix2D preMatrix = (-vCenter).OpsMatrix();
                RegionMatrix2D postMatrix = vCenter.OpsMatrix();
                RegionScaler scaler = new RegionScaler(scaleFactor);
                RegionMatrix2D scaleMatrix = scaler.RegionMatrix2DOperator();
                this.SelfCopyOperator(postMatrix.postMultBy(scaleMatrix * preMatrix));
            }
            else
            {
                this.setToIdentity();
                m_a00 = scaleFactor;
                m_a11 = scaleFactor;
            }
            return this;
        }

        /**
         * @param scale填充缩放因子
         * @param transformationPoint中心点，默认为世界坐标系原点
         * @return返回设置了缩放因子并其余因子都单位对角化的矩阵
         */
        public static RegionMatrix2D scaling(double scale, RegionPoint2D center = null)
        {
            if (center == null)
                center = RegionPoint2D.kOrigin();
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            return nmatrix.setToScaling(scale, center);
        }

        /**
         * @param fromPoint1,fromPoint2,fromPoint3如果它们共线则会异常抛出
         * @param toPoint1,toPoint2,toPoint3如果它们共线则会异常抛出
         * @return返回仿射变换矩阵，由Point1_fromPoint经过平移旋转镜象联合变换到Point1_toPoint
         */
        public RegionMatrix2D setToAffineTransform(
                RegionPoint2D fromPoint1, RegionPoint2D fromPoint2, RegionPoint2D fromPoint3,
                RegionPoint2D toPoint1, RegionPoint2D toPoint2, RegionPoint2D toPoint3)
        {
            // The linear part must send the edge v10 to v1 and v12 to v2. Parallel edges
            // (collinear points) give the 2×2 system no unique solution, so ArgumentException is
            // thrown.
            RegionVector2D v10 = fromPoint1 - fromPoint2;
            RegionVector2D v12 = fromPoint3 - fromPoint2;
            if (v10.isParallelTo(v12))    //三点具有三退化，直径是行列式的模(这一步先判平是否运算简单)
            {
                throw new ArgumentException(); //处理第一组
            }

            RegionVector2D v1 = toPoint1 - toPoint2;
            RegionVector2D v2 = toPoint3 - toPoint2;

            if (v1.isParallelTo(v2))   //判平是否运算简单
            {
                throw new ArgumentException();    //处理第二组
            }
            // Resetting to the identity keeps row 2 at (0,0,1).
            this.setToIdentity();
            // denominator is the negated determinant of [v10 v12], and each row is solved by
            // Cramer's rule with the sign cancelling in every quotient. Example: mapping
            // (1,0),(0,0),(0,1) to (3,1),(1,1),(1,3) gives denominator -1, m_a00 = m_a11 = 2,
            // m_a01 = m_a10 = 0 and translation (1,1), so (1,0) maps to (3,1).
            double denominator = v10.y * v12.x - v12.y * v10.x; //计算公式的分母
            m_a00 = (v10.y * v2.x - v1.x * v12.y) / denominator;
            m_a01 = (v12.x * v1.x - v2.x * v10.x) / denominator;
            // The translation column maps fromPoint2 onto toPoint2 after the linear part.
            m_a02 = toPoint2.x - (m_a00 * fromPoint2.x + m_a01 * fromPoint2.y);

            // Row 1 repeats the solve with the y components of v1 and v2.
            m_a10 = (v10.y * v2.y - v1.y * v12.y) / denominator;
            m_a11 = (v12.x * v1.y - v2.y * v10.x) / denominator;
            m_a12 = toPoint2.y - (m_a10 * fromPoint2.x + m_a11 * fromPoint2.y);
            return this;
        }

        /**
         * @param fromPoint1,fromPoint2,fromPoint3如果它们共线则会异常抛出
         * @param toPoint1,toPoint2,toPoint3如果它们共线则会异常抛出
         * @return返回仿射变换矩阵，由Point1_fromPoint经过平移旋转镜象联合变换到Point1_toPoint
         */
        public static RegionMatrix2D affineTransform(
                RegionPoint2D fromPoint1, RegionPoint2D fromPoint2, RegionPoint2D fromPoint3,
                RegionPoint2D toPoint1, RegionPoint2D toPoint2, RegionPoint2D toPoint3)
        {
            RegionMatrix2D nmatrix = new RegionMatrix2D();
            return nmatrix.setToAffineTransform(fromPoint1, fromPoint2, fromPoint3, toPoint1, toPoint2, toPoint3);
        }

        /**
         * @param transformationPoint填充镜象变换的中心点
         * @return返回镜象矩阵
         */
        public RegionMatrix2D setToMirroring(RegionPoint2D point)
        {
            // Scaling by -1 about point negates both coordinates around it. This is a half turn
            // with determinant +1; about (0,0), (2,3) maps to (-2,-3).
            SelfCopyOperator(scaling(-1, point));
            return this;
        }

        /**
         * @param line
         * @return返回镜象矩阵
         */
        public RegionMatrix2D setToMirroring(RegionLine line)
        {
            // point is filled either by pointOnLine or by intersectWith below.
            RegionPoint2D point = new RegionPoint2D();
            RegionVector2D lineDirect = line.direction();
            lineDirect.normalize();
            RegionVector3D lineXYZDirect = new RegionVector3D(lineDirect);    //化成三维，使用RegionVector3D坐标系工具本身已经支持的相关的3D向量角计算函数
                                                              //这样可以少些很多行代码
            //旋转角
            double rotateAngle = lineXYZDirect.angleTo(RegionVector3D.kYAxis(), RegionVector3D.kZAxis()); //RegionVector3D类支持的计算带正负的角的函数
                                                                                              //求出direction相对于Y坐标的角
            setToIdentity();
            // Starting from the identity, m_a00 = -1 reflects across the Y axis, sending (x,y) to
            // (-x,y). Both branches conjugate this reflection so the mirror line is moved onto the
            // Y axis and back.
            m_a00 = -1;  //修改向量方向产生镜象的地方
            // An angle of 0 or π within 1e-9 means the line runs parallel to the Y axis.
            // Intersecting it with the Y axis would not give a single point there, so a
            // translation by a point on the line is used instead.
            if (CommonTol.isZero(Math.Abs(rotateAngle), 1e-09) ||
                CommonTol.isZero(Math.Abs(rotateAngle) - Math.PI, 1e-09))
            {
                point = line.pointOnLine();
                RegionMatrix2D preMatrix = translation(RegionPoint2D.kOrigin() - point);  //平移至世界坐标原点矩阵
                // inverse() copies, so preMatrix keeps its value for the product that follows,
                // whereas invert() would change it in place.
                RegionMatrix2D postMatrix = preMatrix.inverse();  //平移回原来位置矩阵
                // Gives post × M × pre, as in setToRotation. For the line x = 2, the point (5,1)
                // goes to (3,…), then (-3,…), then back to (-1,1).
                this.SelfCopyOperator(postMatrix.postMultBy(this.postMultBy(preMatrix)));
            }
            else
            {
                RegionLine YLine = new RegionLine(new RegionPoint2D(0, 0), new RegionVector2D(0, 1));
                // For a line not parallel to the Y axis the intersection exists. The rotation
                // pivots about that point, which lies on both the line and the Y axis, so the
                // pivot stays on the line as it turns.
                line.intersectWith(YLine, ref point);  //将Y方向移动过来和line相交的点，然后绕这个点进行旋转
                RegionMatrix2D preMatrix = rotation(rotateAngle, point);    //旋转至Y轴的矩阵
                RegionMatrix2D postMatrix = preMatrix.inverse();      //反旋转回原来位置的矩阵
                this.SelfCopyOperator(postMatrix.postMultBy(this.postMultBy(preMatrix)));
            }
            return this;
        }

        /**
         * @param transformationPoint镜象中心点
         * @return返回镜象矩阵
         */
        public static RegionMatrix2D mirroring(RegionPoint2D point)
        {
            RegionMatrix2D matrix = new RegionMatrix2D();
            return matrix.setToMirroring(point);
        }

        /**
         * @param line镜象变换点
         * @return返回镜象矩阵
         */
        public static RegionMatrix2D mirroring(RegionLine line)
        {
            RegionMatrix2D matrix = new RegionMatrix2D();
            return matrix.setToMirroring(line);
        }

        /// <summary>
        /// 返回这个数组m_Elements[3*i+j]
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        public double Ops(int i, int j)
        {
            // Ops and At read the same entry with no per-index check. For example, (0,5) reads
            // index 5, which is (1,2); only indices outside 0..8 throw IndexOutOfRangeException.
            return m_Elements[i * 3 + j];
        }

        /// <summary>
        /// 作为数组使用，m_Elements[3*i+j]
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        public double At(int i, int j)
        {
            return m_Elements[i * 3 + j];
        }
        /// <summary>
        /// 设置它的数组元素
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <param name="v"></param>
        public void SetAt(int i, int j, double v)
        {
            m_Elements[i * 3 + j] = v;
        }

        /// <summary>
        /// 类似数组除以一个数
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <param name="d"></param>
        public void DivAt(int i, int j, double d)
        {
            // Divides one entry in place; double division by 0 yields infinity or NaN instead of
            // throwing.
            m_Elements[i * 3 + j] /= d;
        }
        /// <summary>
        /// 作为数组使用
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        public ref double AtRef(int i, int j)
        {
            // Returns a reference into m_Elements, so assigning through it changes this matrix
            // directly.
            return ref m_Elements[i * 3 + j];
        }
    }
}
