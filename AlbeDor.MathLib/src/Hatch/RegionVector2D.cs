/*
 * A mutable 2D vector. Its operators return new vectors, while set, setToSum, setToProduct,
 * negate, normalize and transformBy change this object and return it. Parallel, codirectional and
 * perpendicular tests compare unit vectors against tol.equalVector(), and equality compares the
 * length of the difference with it; tol defaults to CommonTol.GlobalTol() where the overload
 * allows that. Overloads with a flag set it to 2 when this vector is too short and to 3 when the
 * argument is. RegionMatrix2D supplies rotation, mirroring and general transforms.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 向量2D
    /// </summary>
    class RegionVector2D
    {
        private double[] m_Components = new double[2];
        public double x
        {
            get { return m_Components[0]; }
            set { m_Components[0] = value; }
        }
        public double y
        {
            get { return m_Components[1]; }
            set { m_Components[1] = value; }
        }
        /// <summary>
        /// Index 0 maps to x and index 1 to y; any other index throws IndexOutOfRangeException.
        /// </summary>
        public double this[int index]
        {
            get
            {
                if (index >= 0 && index < m_Components.Length)
                {
                    return m_Components[index];
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
            set
            {
                if (index >= 0 && index < m_Components.Length)
                {
                    m_Components[index] = value;
                }
                else
                {
                    throw new IndexOutOfRangeException("Index out of range");
                }
            }
        }
        /// <summary>
        /// Each call builds a fresh vector, so callers may change the result without affecting
        /// later calls; kIdentity is the zero vector.
        /// </summary>
        public static RegionVector2D kIdentity() { return new RegionVector2D(0, 0); }
        public static RegionVector2D kXAxis() { return new RegionVector2D(1.0, 0.0); }
        public static RegionVector2D kYAxis() { return new RegionVector2D(0.0, 1.0); }

        public RegionVector2D()
        {
            x = 0.0;
            y = 0.0;
        }
        public RegionVector2D(Vector2 source)
        {
            SelfCopyOperator(source);
        }
        public RegionVector2D(RegionPoint2D point)
        {
            x = point.x;
            y = point.y;
        }
        public RegionVector2D(RegionVector2D source)
        {
            this.x = source.x;
            this.y = source.y;
        }
        public RegionVector2D(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// The new x waits in a local until y is computed, because vector may be this object
        /// itself, as it is when called from transformBy; writing x first would feed the changed x
        /// into y.
        /// </summary>
        public RegionVector2D setToProduct(RegionMatrix2D matrix, RegionVector2D vector)
        {
            double componetValue = matrix.m_a00 * vector.x + matrix.m_a01 * vector.y;
            this.y = matrix.m_a10 * vector.x + matrix.m_a11 * vector.y;
            this.x = componetValue;
            return this;
        }
        public RegionVector2D setToProduct(RegionVector2D vector, double scale)
        {
            x = vector.x * scale;
            y = vector.y * scale;
            return this;
        }

        /// <summary>
        /// Changes this vector in place and returns it, as transformBy does.
        /// </summary>
        public RegionVector2D rotateBy(double angle)
        {
            return transformBy(RegionMatrix2D.rotation(angle));
        }
        public RegionVector2D mirror(RegionVector2D line)
        {
            // Reflects across the line through the origin that runs along the given vector.
            return transformBy(RegionMatrix2D.mirroring(new RegionLine(RegionPoint2D.kOrigin(), line)));
        }

        public RegionVector2D transformBy(RegionMatrix2D matrix)
        {
            return this.setToProduct(matrix, this);
        }

        /// <summary>
        /// Both components take the same scalar. CopyOperator does the same and returns this, while
        /// NewCopyOperator leaves this vector untouched and returns a new one.
        /// </summary>
        public void SelfCopyOperator(double scale)
        {
            x = scale;
            y = scale;
        }
        public RegionVector2D NewCopyOperator(double scale)
        {
            return new RegionVector2D(scale, scale);
        }
        public RegionVector2D CopyOperator(double scale)
        {
            x = scale;
            y = scale;
            return this;
        }
        public void SelfCopyOperator(Vector2 vector)
        {
            x = vector.X;
            y = vector.Y;
        }
        public RegionVector2D CopyOperator(Vector2 vector)
        {
            this.x = vector.X;
            this.y = vector.Y;
            return this;
        }

        /// <summary>
        /// The operators always allocate a new vector and leave both operands unchanged. Dividing
        /// by 0 gives infinite or NaN components rather than an exception.
        /// </summary>
        public static RegionVector2D operator *(RegionVector2D p, double scale)
        {
            return new RegionVector2D(p.x * scale, p.y * scale);
        }
        public static RegionVector2D operator /(RegionVector2D p, double scale)
        {
            return new RegionVector2D(p.x / scale, p.y / scale);
        }
        public static RegionVector2D operator +(RegionVector2D p, RegionVector2D vector)
        {
            return new RegionVector2D(p.x + vector.x, p.y + vector.y);
        }
        public static RegionVector2D operator -(RegionVector2D p, RegionVector2D vector)
        {
            return new RegionVector2D(p.x - vector.x, p.y - vector.y);
        }
        public RegionVector2D setToSum(RegionVector2D vector1, RegionVector2D vector2)
        {
            x = vector1.x + vector2.x;
            y = vector1.y + vector2.y;
            return this;
        }
        public static RegionVector2D operator -(RegionVector2D p)
        {
            return new RegionVector2D(-p.x,-p.y);
        }

        public RegionVector2D negate()
        {
            x = -x;
            y = -y;
            return this;
        }
        /// <summary>
        /// Turns the vector a quarter turn counter-clockwise, so (x, y) becomes (-y, x), e.g. (1,0)
        /// becomes (0,1); the length stays the same.
        /// </summary>
        public RegionVector2D perpVector()
        {
            return new RegionVector2D(-1 * y, x);
        }
        /// <summary>
        /// angleTo gives 0..π, and when y is below 1e-9 the angle becomes 2π minus that value.
        /// Example: (0,-1) gives 3π/2, (-1,0) gives π, and (1,0) gives 2π.
        /// </summary>
        public double angle()
        {
            double angle = angleTo(RegionVector2D.kXAxis());
            if (y < 1e-9)
                angle = 2.0 * Math.PI - angle;
            return angle;
        }
        /// <summary>
        /// Returns 0 when the product of the two lengths is at most 1e-6. Otherwise it returns the
        /// unsigned arccos of the normalized dot product in [0, π], with icrbArcCos clamping slight
        /// overshoot past ±1.
        /// </summary>
        public double angleTo(RegionVector2D vector)
        {
            double dist = length();
            dist *= vector.length();
            if (dist <= (1e-6))
            {
                return 0.0;
            }
            else
            {
                return RegionUtil.icrbArcCos(dotProduct(vector) / dist);
            }
        }

        /// <summary>
        /// Returns a new unit vector, or an unchanged copy when the length is within
        /// tol.equalVector(); unlike normalize, it leaves this vector as it is.
        /// </summary>
        public RegionVector2D normal(CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            double len = length();
            if (len <= tol.equalVector())
            {
                return new RegionVector2D(this);
            }
            return new RegionVector2D(this / len);
        }

        /// <summary>
        /// Scales this vector to unit length in place and leaves a too-short vector unchanged. The
        /// flag overload reports 2 for the too-short case and 0 after scaling, and it needs a
        /// non-null tol.
        /// </summary>
        public RegionVector2D normalize(CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            double len = length();
            if (len > tol.equalVector())
            {
                x = x / len;
                y = y / len;
            }
            return this;
        }
        public RegionVector2D normalize(CommonTol tol, out int flag)
        {
            double len = length();
            if (len <= tol.equalVector())
            {
                flag = 2;
            }
            else
            {
                flag = 0;
                x = x / len;
                y = y / len;
            }
            return this;
        }
        /// <summary>
        /// On a tie x wins, so the result is 0.
        /// </summary>
        public int LargestElement()
        {
            return (Math.Abs(x) >= Math.Abs(y)) ? 0 : 1;
        }
        public bool isUnitLength(CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            return isEqualTo(this.normal(tol), tol);
        }
        public bool isZeroLength(CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            return isEqualTo(kIdentity(), tol);
        }
        public double length()
        {
            return Math.Sqrt(lengthSqrd());
        }
        public double lengthSqrd()
        {
            return x * x + y * y;
        }

        /// <summary>
        /// The sign of the dot product picks the test: a positive dot compares the difference of
        /// the unit vectors, otherwise their sum, so opposite directions also count as parallel.
        /// Example: (2,0) and (-3,0) give a dot of -6, and (1,0)+(-1,0) has length 0, so they are
        /// parallel.
        /// </summary>
        public bool isParallelTo(RegionVector2D vector, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            if (dotProduct(vector) > 0.0)
            {
                return (normal(tol) - vector.normal(tol)).length() <= tol.equalVector();
            }
            else
            {
                return (normal(tol) + vector.normal(tol)).length() <= tol.equalVector();
            }
        }
        /// <summary>
        /// flag is written only when a length is too short, and false is returned then; a caller
        /// has to preset flag to recognise the other outcomes.
        /// </summary>
        public bool isParallelTo(RegionVector2D vector, CommonTol tol, ref int flag)
        {
            double tlen = length();
            double vlen = vector.length();
            if (tlen <= tol.equalVector())
            {
                flag = 2;
                return false;
            }
            else if (vlen <= tol.equalVector())
            {
                flag = 3;
                return false;
            }
            if (dotProduct(vector) > 0.0)
            {
                return (this / tlen - vector / vlen).length() <= tol.equalVector();
            }
            else
            {
                return (this / tlen + vector / vlen).length() <= tol.equalVector();
            }
        }
        /// <summary>
        /// Unlike isParallelTo, only same-direction vectors match, because the difference of the
        /// unit vectors must be within tol.
        /// </summary>
        public bool isCodirectionalTo(RegionVector2D vector, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            return (normal() - vector.normal()).length() <= tol.equalVector();
        }
        public bool isCodirectionalTo(RegionVector2D vector, CommonTol tol, ref int flag)
        {
            double tlen = length();
            double vlen = vector.length();

            if (tlen <= tol.equalVector())
            {
                flag = 2;
                return false;
            }
            else if (vlen <= tol.equalVector())
            {
                flag = 3;
                return false;
            }
            return (this / tlen - vector / vlen).length() <= tol.equalVector();
        }

        /// <summary>
        /// The absolute dot product of the unit vectors is the cosine of the angle between them,
        /// and it must be within tol.equalVector() of 0.
        /// </summary>
        public bool isPerpendicularTo(RegionVector2D vector, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            return Math.Abs(normal().dotProduct(vector.normal())) <= tol.equalVector();
        }
        public bool isPerpendicularTo(RegionVector2D vector, CommonTol tol, ref int flag)
        {
            double tlen = length();
            double vlen = vector.length();
            if (tlen <= tol.equalVector())
            {
                flag = 2;
                return false;
            }
            else if (vlen <= tol.equalVector())
            {
                flag = 3;
                return false;
            }
            return Math.Abs((this / tlen).dotProduct(vector / vlen)) <= tol.equalVector();
        }

        /// <summary>
        /// Returns false if any of the three vectors has zero squared length, or if this vector
        /// equals either bound under ==. Otherwise it transforms this vector and vec2 by the
        /// inverse of the matrix built from the origin, vec1's unit vector and its perpendicular,
        /// and reports whether vec2's angle() there is larger than this vector's.
        /// </summary>
        public bool isBetween(RegionVector2D vec1, RegionVector2D vec2)
        {
            if (CommonTol.isZero(lengthSqrd()) || CommonTol.isZero(vec1.lengthSqrd()) || CommonTol.isZero(vec2.lengthSqrd()))
                return false;

            RegionVector2D nV0 = normal();
            RegionVector2D nV1 = vec1.normal();
            RegionVector2D nV2 = vec2.normal();

            if (nV0 == nV1 || nV0 == nV2)
                return false;

            nV1.perpVector();
            RegionMatrix2D mat = new RegionMatrix2D(RegionPoint2D.kOrigin(), nV1, nV1.perpVector());

            mat.invert();

            // transformBy changes nV0 and nV2 in place; both are new vectors returned by normal(),
            // so this vector and the arguments stay unchanged.
            nV0.transformBy(mat);
            nV2.transformBy(mat);

            return (nV2.angle() > nV0.angle());
        }
        public double dotProduct(RegionVector2D vector)
        {
            return x * vector.x + y * vector.y;
        }
        public static double operator *(RegionVector2D p, RegionVector2D vector)
        {
            return p.dotProduct(vector);
        }

        /// <summary>
        /// Returns RegionMatrix2D.translation built from this vector.
        /// </summary>
        public RegionMatrix2D OpsMatrix()
        {
            return RegionMatrix2D.translation(this);
        }

        /// <summary>
        /// Uses only the m_a00, m_a01, m_a10 and m_a11 entries of the matrix, and the result is a
        /// new vector.
        /// </summary>
        public static RegionVector2D operator *(RegionMatrix2D matrix, RegionVector2D vector)
        {
            return new RegionVector2D(matrix.m_a00 * vector.x + matrix.m_a01 * vector.y,
                matrix.m_a10 * vector.x + matrix.m_a11 * vector.y);
        }
        public static RegionVector2D operator *(double scale, RegionVector2D vector)
        {
            return new RegionVector2D(vector.x * scale, vector.y * scale);
        }


        /// <summary>
        /// Two nulls are equal and a single null is unequal; otherwise the result is isEqualTo with
        /// the global tolerance, so == is a tolerance test and not reference identity. The null
        /// checks use "is null" so that they do not call this operator recursively.
        /// </summary>
        public static bool operator ==(RegionVector2D p, RegionVector2D vector)
        {
            if (p is null && vector is null) return true;
            if (p is null) return vector is null;
            if (vector is null) return p is null;
            return p.isEqualTo(vector);
        }
        public static bool operator !=(RegionVector2D p, RegionVector2D vector)
        {
            return !(p == vector);
        }

        /// <summary>
        /// Equal when the difference vector is no longer than tol.equalVector().
        /// </summary>
        public bool isEqualTo(RegionVector2D vector, CommonTol tol = null)
        {
            if (tol == null) tol = CommonTol.GlobalTol();
            return (this - vector).length() <= tol.equalVector();
        }

        /// <summary>
        /// Returns a new Vector2, so later changes to it do not reach this vector.
        /// </summary>
        public Vector2 OpsVector()
        {
            return new Vector2(x, y);
        }

        /// <summary>
        /// Changes this vector and returns it, so calls can be chained.
        /// </summary>
        public RegionVector2D set(double xComp, double yComp)
        {
            this.x = xComp;
            this.y = yComp;
            return this;
        }
    }

}
