/*
 * Stores a 4×4 homogeneous transform as sixteen doubles in row-major order, with the three axis
 * vectors in columns 0 to 2 and the translation in column 3. Matrices can be built from a
 * coordinate frame, a translation, an axis-angle rotation or an embedded 2D matrix, and combined
 * with setToProduct. preMultBy, postMultBy and operator * all compute through setToProduct.
 * Inversion uses cofactor expansion: det and inverse take 3×3 minors from cofactor and call det on
 * them. The shape tests read the columns back through getCoordSystem and compare them under a
 * CommonTol tolerance, using the global tolerance when none is given.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal class RegionMatrix3D
    {
        public RegionMatrix3D()
        {
            // The default matrix starts as identity so that translation setters and the 2D
            // embedding only need to overwrite a few entries.
            setToIdentity();
        }
        public RegionMatrix3D(RegionPoint3D origin, RegionVector3D xAxis, RegionVector3D yAxis)
        {
            // The z axis is derived as x × y before the frame is built, so a right-handed frame
            // needs only two axes.
            setCoordSystem(origin, xAxis, yAxis, xAxis.crossProduct(yAxis));
        }

        public RegionMatrix3D(RegionPoint3D origin, RegionVector3D xAxis, RegionVector3D yAxis, RegionVector3D zAxis)
        {
            setCoordSystem(origin, xAxis, yAxis, zAxis);
        }

        public RegionMatrix3D(RegionMatrix2D source)
        {
            // Fills the matrix from the 2D matrix's linear part and translation, with identity in
            // the z row and column.
            SelfCopyOperator(source);
        }

        public RegionMatrix3D(RegionMatrix3D source)
        {
            SelfCopyOperator(source);
        }
        // 行主排列  m_Elements[0] = m_a00, m_Elements[1] = m_a01, ..., m_Elements[4] = m_a10, ...而不是m_Elements[0] = m_a00, m_Elements[1] = m_a10, m_Elements[4] = m_a01
        public double m_a00 { get { return m_Elements[0]; } set { m_Elements[0] = value; } }
        public double m_a01 { get { return m_Elements[1]; } set { m_Elements[1] = value; } }
        public double m_a02 { get { return m_Elements[2]; } set { m_Elements[2] = value; } }
        public double m_a03 { get { return m_Elements[3]; } set { m_Elements[3] = value; } }
        public double m_a10 { get { return m_Elements[4]; } set { m_Elements[4] = value; } }
        public double m_a11 { get { return m_Elements[5]; } set { m_Elements[5] = value; } }
        public double m_a12 { get { return m_Elements[6]; } set { m_Elements[6] = value; } }
        public double m_a13 { get { return m_Elements[7]; } set { m_Elements[7] = value; } }
        public double m_a20 { get { return m_Elements[8]; } set { m_Elements[8] = value; } }
        public double m_a21 { get { return m_Elements[9]; } set { m_Elements[9] = value; } }
        public double m_a22 { get { return m_Elements[10]; } set { m_Elements[10] = value; } }
        public double m_a23 { get { return m_Elements[11]; } set { m_Elements[11] = value; } }
        public double m_a30 { get { return m_Elements[12]; } set { m_Elements[12] = value; } }
        public double m_a31 { get { return m_Elements[13]; } set { m_Elements[13] = value; } }
        public double m_a32 { get { return m_Elements[14]; } set { m_Elements[14] = value; } }
        public double m_a33 { get { return m_Elements[15]; } set { m_Elements[15] = value; } }

        /// <summary>
        /// Holds the matrix with row r and column c at index r*4+c, so (1,2) is index 6 (m_a12).
        /// The field is public and other code, such as cofactor and setToProduct, indexes it
        /// directly.
        /// </summary>
        public double[] m_Elements = new double[16];

        public void SelfCopyOperator(RegionMatrix3D mat)
        {
            // Copies all 16 values, so this matrix ends up independent of later changes to mat's
            // array.
            for (int i = 0; i < 4; ++i)
                for (int j = 0; j < 4; ++j)
                    m_Elements[i * 4 + j] = mat.m_Elements[i * 4 + j];
        }
        public RegionMatrix3D CopyOperator(RegionMatrix2D matrix)
        {
            // Resetting to identity first leaves z untouched. For example, a 2D translation by
            // (5,7) gives m_a03=5, m_a13=7, m_a23=0 and a unit z scale.
            setToIdentity();
            m_a00 = matrix.At(0, 0);
            m_a01 = matrix.At(0, 1);
            m_a10 = matrix.At(1, 0);
            m_a11 = matrix.At(1, 1);
            // Column 2 of the 3×3 2D matrix is its translation, so it maps to column 3 of the 4×4.
            m_a03 = matrix.At(0, 2);
            m_a13 = matrix.At(1, 2);
            return this;
        }
        public void SelfCopyOperator(RegionMatrix2D matrix)
        {
            setToIdentity();
            m_a00 = matrix.At(0, 0);
            m_a01 = matrix.At(0, 1);
            m_a10 = matrix.At(1, 0);
            m_a11 = matrix.At(1, 1);
            m_a03 = matrix.At(0, 2);
            m_a13 = matrix.At(1, 2);
        }
        /// <summary>
        /// set self to an identity matrix
        /// </summary>
        /// <returns></returns>
        public RegionMatrix3D setToIdentity()
        {
            for (int i = 0; i < 4; ++i)
                for (int j = 0; j < 4; ++j)
                {
                    // Writes 1 on the diagonal and 0 elsewhere.
                    m_Elements[i * 4 + j] = i == j ? 1.0 : 0.0;
                }
            return this;
        }

        /// <summary>
        /// The Multiplication operator defined to left-multiply the current matrix by leftMatrix.
        /// </summary>
        /// <param name="leftMatrix"></param>
        /// <returns></returns>
        public RegionMatrix3D preMultBy(RegionMatrix3D leftMatrix)
        {
            // this is copied before the product is taken because setToProduct writes into this
            // while it reads both operands. If an operand were this itself, entries already
            // overwritten would feed later sums. The result is leftMatrix · this.
            RegionMatrix3D newMatrix = new RegionMatrix3D(this);
            return setToProduct(leftMatrix, newMatrix);
        }

        /// <summary>
        /// The Multiplication operator defined to right-multiply the current matrix by rightMatrix 
        /// and stores the result in the current matrix object.  
        /// </summary>
        /// <param name="rightMatrix"></param>
        /// <returns></returns>
        public RegionMatrix3D postMultBy(RegionMatrix3D rightMatrix)
        {
            RegionMatrix3D newMatrix = new RegionMatrix3D(this);
            // The result is this · rightMatrix, stored in this. Order matters: with a rotation R
            // and a translation T, R·T translates first and T·R rotates first.
            return setToProduct(newMatrix, rightMatrix);
        }

        /// <summary>
        /// set self to product of matrix1 and matrix2
        /// </summary>
        /// <param name="matrix1"></param>
        /// <param name="matrix2"></param>
        /// <returns></returns>
        public RegionMatrix3D setToProduct(RegionMatrix3D matrix1, RegionMatrix3D matrix2)
        {
            // Neither operand may be this object, because entries written here are read again by
            // later sums. Callers that multiply in place pass a copy.
            for (int i = 0; i < 4; i++)     // row
                for (int j = 0; j < 4; j++) // col
                {
                    double sum = 0.0;
                    for (int k = 0; k < 4; k++)
                    {
                        // Entry (i,j) is the dot product of row i of matrix1 with column j of
                        // matrix2.
                        sum += matrix1.m_Elements[i * 4 + k] * matrix2.m_Elements[k * 4 + j];
                    }
                    m_Elements[i * 4 + j] = sum;
                }
            return this;
        }
        public static RegionMatrix3D operator *(RegionMatrix3D self, RegionMatrix3D matrix)
        {
            // Builds a new matrix, so neither operand is changed.
            RegionMatrix3D res = new RegionMatrix3D();
            return res.setToProduct(self, matrix);
        }

        private double POWOFM1(double A)
        {
            // Returns (-1)^A, the checkerboard sign of a cofactor. For example, A=3 gives -1.
            return A % 2 == 0 ? 1 : -1;
        }

        public RegionMatrix3D invert()
        {
            // Replaces this with its inverse. The exception from inverse() passes through when the
            // determinant is within 1e-9 of zero.
            SelfCopyOperator(inverse());
            return this;
        }
        public RegionMatrix3D inverse()
        {
            RegionMatrix3D res = new RegionMatrix3D();
            if (inverse(ref res, 1e-9))
            {
                return res;
            }
            throw new InvalidCastException();
        }
        public bool inverse(ref RegionMatrix3D invMatrix, double tol)
        {
            // The tolerance is an absolute bound on the determinant. On failure invMatrix is left
            // untouched and false is returned.
            double determinant = det();
            if (Math.Abs(determinant) < tol)
            {
                return false;
            }
            for (int i = 0; i < 4; ++i)
                for (int j = 0; j < 4; ++j)
                {
                    // Entry (i,j) becomes the signed minor divided by the determinant, and the
                    // transpose below turns this into the adjugate over det. For diag(2,2,2,1),
                    // det is 8 and the (0,0) minor is 4, giving 0.5.
                    double c = cofactor(i, j).det();
                    invMatrix.m_Elements[i * 4 + j] = POWOFM1(i + j) * c / determinant;
                }
            invMatrix.transposeIt();
            return true;
        }

        /// <summary>
        /// exchange elements[x] and elements[y]
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        private void swapElement(int x, int y)
        {
            double temp = m_Elements[x];
            m_Elements[x] = m_Elements[y];
            m_Elements[y] = temp;
        }
        private void SWAP(ref double x, ref double y)
        {
            double temp = x;
            x = y;
            y = temp;
        }

        /// <summary>
        /// transposes an existing matrix object.
        /// </summary>
        /// <returns></returns>
        public RegionMatrix3D transposeIt()
        {
            // j starts after i, so the diagonal stays in place and each off-diagonal pair is
            // swapped exactly once. A second swap would restore the original.
            for (int i = 0; i < 4; ++i)
                for (int j = i + 1; j < 4; ++j)
                {
                    swapElement(j * 4 + i, i * 4 + j);
                }
            return this;
        }
        public RegionMatrix3D transpose()
        {
            // Transposes a copy, leaving this unchanged.
            RegionMatrix3D newMatrix = new RegionMatrix3D(this);
            return newMatrix.transposeIt();
        }

        /// <summary>
        /// determines whether the current matrix and the given one are within
        /// a tolerance.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isEqualTo(RegionMatrix3D matrix, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            for (int i = 0; i < 4; ++i)
                for (int j = 0; j < 4; ++j)
                {
                    // Compares element by element, with tol.equalReal() as the per-element
                    // tolerance, and stops at the first mismatch.
                    if (!CommonTol.EqualDouble(m_Elements[i * 4 + j], matrix.m_Elements[i * 4 + j], tol.equalReal()))
                    {
                        return false;
                    }
                }
            return true;
        }
        public bool isUniScaledOrtho(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            if (isScaledOrtho(tol))
            {
                RegionVector3D x = new RegionVector3D();
                RegionVector3D y = new RegionVector3D();
                RegionVector3D z = new RegionVector3D();
                RegionPoint3D o = new RegionPoint3D();
                getCoordSystem(ref o, ref x, ref y, ref z);
                // With all axes orthogonal, the matrix scales uniformly only if the three column
                // lengths agree. For example, lengths 2,2,2 pass and lengths 2,2,3 do not.
                return CommonTol.EqualDouble(x.length(), y.length(), tol.equalReal())
                    && CommonTol.EqualDouble(y.length(), z.length(), tol.equalReal());
            }
            return false;
        }
        /// <summary>
        /// determines whether this matrix is a scaled orthogonal 
        /// matrix.
        /// This test is based on the three vectors returned by 
        /// getCoordSystem() and only checks that the three vectors are orthogonal.
        /// </summary>
        /// <param name="tol"></param>
        /// <returns></returns>
        public bool isScaledOrtho(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            RegionVector3D xAxis = new RegionVector3D();
            RegionVector3D yAxis = new RegionVector3D();
            RegionVector3D zAxis = new RegionVector3D();
            RegionPoint3D origin = new RegionPoint3D();
            getCoordSystem(ref origin, ref xAxis, ref yAxis, ref zAxis);
            // Only pairwise perpendicularity of the three columns is checked. The translation
            // column and the bottom row play no part.
            return xAxis.isPerpendicularTo(yAxis, tol)
                && yAxis.isPerpendicularTo(zAxis, tol)
                && xAxis.isPerpendicularTo(zAxis, tol);
        }
        public bool isSingular(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            RegionVector3D xAxis = new RegionVector3D();
            RegionVector3D yAxis = new RegionVector3D();
            RegionVector3D zAxis = new RegionVector3D();
            RegionPoint3D origin = new RegionPoint3D();
            getCoordSystem(ref origin, ref xAxis, ref yAxis, ref zAxis);
            // The test is on the three axis columns: the matrix counts as singular when any column
            // has zero length or any two columns are parallel.
            return xAxis.isZeroLength(tol)
                || yAxis.isZeroLength(tol)
                || zAxis.isZeroLength(tol)
                || xAxis.isParallelTo(yAxis, tol)
                || yAxis.isParallelTo(zAxis, tol)
                || zAxis.isParallelTo(xAxis, tol);
        }
        public bool isIdentity()
        {
            var tol = CommonTol.GlobalTol();
            // Checks all 16 entries against identity under the global tolerance, including the
            // bottom row and the translation.
            if (CommonTol.EqualDouble(m_a00, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a11, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a22, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a33, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a01, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a02, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a03, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a10, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a12, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a13, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a20, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a21, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a23, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a30, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a31, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a32, 0.0, tol.equalReal()))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Computes the determinant of a 4 by 4 matrix.
        /// </summary>
        /// <returns></returns>
        public double det()
        {
            double res = 0.0;
            for (int i = 0; i < 4; ++i)
            {
                // Expands along row 0: each entry times its sign times the determinant of the 3×3
                // minor left after removing row 0 and that column.
                res += m_Elements[i] * POWOFM1(i) * cofactor(0, i).det();
            }
            return res;
        }
        /// <summary>
        /// computes the infinity norm of self.
        /// </summary>
        /// <returns></returns>
        public double norm()
        {
            double currResult;
            double maxResult = 0.0;
            // The loops run over all four rows and columns, so every element is considered.
            for (int i = 4 - 1; i != -1; --i)
            {
                for (int j = 4 - 1; j != -1; --j)
                {
                    currResult = Math.Abs(m_Elements[i * 4 + j]);
                    if (currResult > maxResult)
                    {
                        maxResult = currResult;
                    }
                }
            }
            return maxResult;
        }
        /// <summary>
        /// Computes the scale factor of the matrix.
        /// </summary>
        /// <returns></returns>
        public double scale()
        {
            RegionVector3D xAxis = new RegionVector3D();
            RegionVector3D yAxis = new RegionVector3D();
            RegionVector3D zAxis = new RegionVector3D();
            RegionPoint3D origin = new RegionPoint3D();
            // Returns the longest of the three axis column lengths. A frame from setCoordSystem
            // gives 1, and columns of length 2, 3 and 1 give 3.
            getCoordSystem(ref origin, ref xAxis, ref yAxis, ref zAxis);
            double xLength = xAxis.length();
            double yLength = yAxis.length();
            double zLength = zAxis.length();
            double maxLength = xLength > yLength ? xLength : yLength;
            return maxLength > zLength ? maxLength : zLength;
        }
        public RegionMatrix3D setToTranslation(RegionVector3D vector)
        {
            // Starts from identity, so any earlier rotation or scale is discarded and only the
            // translation remains.
            setToIdentity();
            m_a03 = vector[0];
            m_a13 = vector[1];
            m_a23 = vector[2];
            return this;
        }
        public RegionMatrix3D setTranslation(RegionVector3D vector)
        {
            // Overwrites only the translation column and keeps the linear part, unlike
            // setToTranslation.
            m_a03 = vector.x;
            m_a13 = vector.y;
            m_a23 = vector.z;
            return this;
        }
        public RegionVector3D translation()
        {
            return new RegionVector3D(m_a03, m_a13, m_a23);
        }
        public static RegionMatrix3D translation(RegionVector3D vector)
        {
            RegionMatrix3D res = new RegionMatrix3D();
            // res is a new identity matrix, so the result is a pure translation.
            return res.setTranslation(vector);
        }


        /// <summary>
        /// instantiates the current matrix as a 3D coordinate system.
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="xAxis"></param>
        /// <param name="yAxis"></param>
        /// <param name="zAxis"></param>
        /// <returns></returns>
        public RegionMatrix3D setCoordSystem(RegionPoint3D origin, RegionVector3D xAxis, RegionVector3D yAxis, RegionVector3D zAxis)
        {
            // The x and y axes are normalized before storing, so the stored frame carries no scale
            // from its inputs.
            RegionVector3D tempXAxis = xAxis.normal(null);
            RegionVector3D tempYAxis = yAxis.normal(null);
            tempXAxis.normalize();
            tempYAxis.normalize();
            setToIdentity();
            RegionVector3D tempZAxis = zAxis;
            // A zero-length z input is replaced by the cross product of the normalized x and y.
            // Otherwise the given z is normalized.
            if (tempZAxis.isZeroLength())
            {
                tempZAxis = tempXAxis.crossProduct(tempYAxis);
            }
            else
            {
                tempZAxis.normalize();
            }
            // Each axis fills a column, and the bottom row is set to 0 0 0 1. An origin of (1,2,3)
            // ends up in m_a03, m_a13 and m_a23.
            m_a00 = tempXAxis.x;
            m_a10 = tempXAxis.y;
            m_a20 = tempXAxis.z;
            m_a30 = 0.0;
            m_a01 = tempYAxis.x;
            m_a11 = tempYAxis.y;
            m_a21 = tempYAxis.z;
            m_a31 = 0.0;
            m_a02 = tempZAxis.x;
            m_a12 = tempZAxis.y;
            m_a22 = tempZAxis.z;
            m_a32 = 0.0;
            m_a03 = origin.x;
            m_a13 = origin.y;
            m_a23 = origin.z;
            m_a33 = 1.0;
            return this;
        }
        public void getCoordSystem(ref RegionPoint3D origin, ref RegionVector3D xAxis, ref RegionVector3D yAxis, ref RegionVector3D zAxis)
        {
            // Reads the columns back: column 3 is the origin and columns 0 to 2 are the axes. The
            // caller's objects are written into, so they must be non-null.
            origin.x = m_a03;
            origin.y = m_a13;
            origin.z = m_a23;
            xAxis.x = m_a00;
            xAxis.y = m_a10;
            xAxis.z = m_a20;
            yAxis.x = m_a01;
            yAxis.y = m_a11;
            yAxis.z = m_a21;
            zAxis.x = m_a02;
            zAxis.y = m_a12;
            zAxis.z = m_a22;
        }
        public RegionMatrix3D setToAlignCoordSys(
            RegionPoint3D fromOrigin,
            RegionVector3D fromXAxis,
            RegionVector3D fromYAxis,
            RegionVector3D fromZAxis,
            RegionPoint3D toOrigin,
            RegionVector3D toXAxis,
            RegionVector3D toYAxis,
            RegionVector3D toZAxis)
        {
            // Both frames go through setCoordSystem, so their axes are normalized before use.
            RegionMatrix3D fromTransform = new RegionMatrix3D(fromOrigin, fromXAxis, fromYAxis, fromZAxis);
            RegionMatrix3D toTransform = new RegionMatrix3D(toOrigin, toXAxis, toYAxis, toZAxis);
            // The result is To · From⁻¹. It takes a point from world coordinates into the
            // from-frame's local coordinates, then out through the to-frame. For example, with
            // equal axes, a from origin of (1,0,0) and a to origin at zero, the result is a
            // translation by (-1,0,0).
            fromTransform.invert();
            SelfCopyOperator(fromTransform.preMultBy(toTransform));
            return this;
        }
        public static RegionMatrix3D alignCoordSys(
            RegionPoint3D fromOrigin,
            RegionVector3D fromXAxis,
            RegionVector3D fromYAxis,
            RegionVector3D fromZAxis,
            RegionPoint3D toOrigin,
            RegionVector3D toXAxis,
            RegionVector3D toYAxis,
            RegionVector3D toZAxis)
        {
            RegionMatrix3D transform = new RegionMatrix3D();
            // Returns the alignment in a new matrix. A singular from frame makes invert throw.
            return transform.setToAlignCoordSys(fromOrigin, fromXAxis, fromYAxis, fromZAxis, toOrigin, toXAxis, toYAxis, toZAxis);
        }
        /// <summary>
        /// Set the current matrix object to a rotation by radian 'angle'.
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="axis"></param>
        /// <param name="center"></param>
        /// <returns></returns>
        public RegionMatrix3D setToRotation(double angle, RegionVector3D axis, RegionPoint3D center = null)
        {
            if (center == null)
            {
                // A null center defaults to the origin.
                center = RegionPoint3D.kOrigin();
            }
            // The axis is normalized first, because the entries below assume a unit axis.
            RegionVector3D normalAxis = axis.normal();
            RegionVector3D tempVector = new RegionVector3D(center.x, center.y, center.z);
            RegionMatrix3D translateCenter = (-tempVector).ToMatrix3DOperator();
            RegionMatrix3D translateBack = tempVector.ToMatrix3DOperator();
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double cos1 = 1.0 - cos;
            // Fills the axis-angle rotation matrix for the unit axis. For example, angle π/2 about
            // +z gives m_a00=0, m_a01=-1 and m_a10=1, so +x maps to +y.
            m_a00 = normalAxis.x * normalAxis.x * cos1 + cos;
            m_a01 = normalAxis.x * normalAxis.y * cos1 - normalAxis.z * sin;
            m_a02 = normalAxis.x * normalAxis.z * cos1 + normalAxis.y * sin;
            m_a03 = 0.0;
            m_a10 = normalAxis.x * normalAxis.y * cos1 + normalAxis.z * sin;
            m_a11 = normalAxis.y * normalAxis.y * cos1 + cos;
            m_a12 = normalAxis.y * normalAxis.z * cos1 - normalAxis.x * sin;
            m_a13 = 0.0;
            m_a20 = normalAxis.x * normalAxis.z * cos1 - normalAxis.y * sin;
            m_a21 = normalAxis.y * normalAxis.z * cos1 + normalAxis.x * sin;
            m_a22 = normalAxis.z * normalAxis.z * cos1 + cos;
            m_a23 = 0.0;
            m_a30 = m_a31 = m_a32 = 0.0;
            m_a33 = 1.0;
            if (center != RegionPoint3D.kOrigin())
            {
                // postMultBy turns this into R·T(-c), and translateBack.postMultBy then forms
                // T(c)·R·T(-c). The result rotates about the center and is copied back into this.
                SelfCopyOperator(translateBack.postMultBy(postMultBy(translateCenter)));
            }
            return this;
        }
        public static RegionMatrix3D rotation(double angle, RegionVector3D axis, RegionPoint3D center = null)
        {
            if (center == null)
            {
                // The center default is applied here too, before forwarding to setToRotation.
                center = RegionPoint3D.kOrigin();
            }
            RegionMatrix3D transform = new RegionMatrix3D();
            return transform.setToRotation(angle, axis, center);
        }
        public RegionMatrix2D cofactor(int row, int col)
        {
            RegionMatrix2D res = new RegionMatrix2D();
            // theCount0 and theCount1 are the row and column in the 3×3 result. They advance only
            // for rows and columns that are kept, so removing row 1 from the 4×4 maps rows 0, 2
            // and 3 to rows 0, 1 and 2.
            int theCount0 = 0;
            for (int i = 0; i < 4; ++i)
            {
                if (i != row)
                {
                    int theCount1 = 0;
                    for (int j = 0; j < 4; ++j)
                    {
                        if (j != col)
                        {
                            res.m_Elements[theCount0 * 3 + theCount1++] = m_Elements[i * 4 + j];
                        }
                    }
                    theCount0++;
                }
            }
            return res;
        }
        public RegionMatrix2D convertToLocal(ref RegionVector3D normal, ref double elev)
        {
            return new RegionMatrix2D();
        }
        public bool isTranslation()
        {
            var tol = CommonTol.GlobalTol();
            // With this logic, a matrix equal to identity returns false, because it has no nonzero
            // translation.
            if (CommonTol.EqualDouble(m_a00, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a11, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a22, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a33, 1.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a01, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a02, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a10, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a12, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a20, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a21, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a30, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a31, 0.0, tol.equalReal())
                && CommonTol.EqualDouble(m_a32, 0.0, tol.equalReal()))
            {
                // All checks except m_a03, m_a13 and m_a23 are on the linear part; the result then
                // depends on whether any translation component is nonzero.
                return !(CommonTol.isZero(m_a03, tol.equalReal())
                    && CommonTol.isZero(m_a13, tol.equalReal())
                    && CommonTol.isZero(m_a23, tol.equalReal()));
            }
            return false;
        }

        // 重载操作符，根据行列获取元素值
        public double Ops(int i, int j)
        {
            // Valid indices are 0 to 3 in each position, and anything else throws. The index is
            // row*4+col.
            if (i >= 0 && i < 4 && j >= 0 && j < 4)
            {
                return m_Elements[i * 4 + j];
            }
            else
            {
                throw new IndexOutOfRangeException("Index out of range");
            }
        }
        public double At(int i, int j)
        {
            if (i >= 0 && i < 4 && j >= 0 && j < 4)
            {
                return m_Elements[i * 4 + j];
            }
            else
            {
                throw new IndexOutOfRangeException("Index out of range");
            }
        }
        /// <summary>
        /// Returns a reference into m_Elements, so writing through it changes the matrix directly.
        /// </summary>
        public ref double AtRef(int i, int j)
        {
            if (i >= 0 && i < 4 && j >= 0 && j < 4)
            {
                return ref m_Elements[i * 4 + j];
            }
            else
            {
                throw new IndexOutOfRangeException("Index out of range");
            }
        }
    }
}
