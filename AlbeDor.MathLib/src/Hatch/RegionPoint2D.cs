/*
 * Represents a mutable 2D point with conversions to and from Vector2 and Point2d, arithmetic
 * operators, and affine transforms. Its two coordinates are stored in one array. Instance methods
 * such as transformBy, rotateBy, scaleBy, mirror, set and setToSum overwrite this point and return
 * it for chaining, while the operators build a new object. Rotation, scaling and mirroring each
 * build a RegionMatrix2D and pass it through transformBy into setToProduct. Equals, ==, != and the
 * colinearity test compare within the CommonTol equalPoint tolerance, falling back to the global
 * tolerance when none is passed.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    class RegionPoint2D
    {
        /// <summary>
        /// Returns a fresh point at (0,0) on each call, so a caller may mutate the result without
        /// affecting anyone else.
        /// </summary>
        public static RegionPoint2D kOrigin()
        {
            return new RegionPoint2D(0, 0);
        }

        /// <summary>
        /// Index 0 holds x and index 1 holds y; the x and y properties and the indexer all read and
        /// write this same array.
        /// </summary>
        private double[] m_Coords = new double[2];

        public RegionPoint2D()
        {
            x = 0;
            y = 0;
        }

        public RegionPoint2D(Vector2 point)
        {
            SelfCopyOperator(point);
        }

        public RegionPoint2D(Point2d point)
        {
            SelfCopyOperator(point);
        }

        public RegionPoint2D(RegionPoint2D src)
        {
            x = src.x;
            y = src.y;
        }

        public RegionPoint2D(double x, double y)
        {   
            this.x = x; this.y = y;
        }

        public double x
        {
            get { return m_Coords[0]; }
            set { m_Coords[0] = value; }
        }

        public double y
        {
            get { return m_Coords[1]; }
            set { m_Coords[1] = value; }
        }

        /// <summary>
        /// Only indices 0 (x) and 1 (y) are accepted; any other index throws
        /// IndexOutOfRangeException on both get and set.
        /// </summary>
        public double this[int index]
        {
            get
            {
                if (index >= 0 && index < m_Coords.Length)
                    return m_Coords[index];
                else
                    throw new IndexOutOfRangeException("Index out of range");
            }
            set
            {
                if (index >= 0 && index < m_Coords.Length)
                    m_Coords[index] = value;
                else
                    throw new IndexOutOfRangeException("Index out of range");
            }
        }

        public void SelfCopyOperator(RegionPoint2D point2d)
        {
            x = point2d.x;
            y = point2d.y;
        }

        /// <summary>
        /// Same as SelfCopyOperator(Vector2) but returns this point, so the call can be chained.
        /// </summary>
        public RegionPoint2D CopyOperator(Vector2 point)
        {
            x = point.X;
            y = point.Y;
            return this;
        }

        public void SelfCopyOperator(Vector2 point)
        {
            x = point.X;
            y = point.Y;
        }

        /// <summary>
        /// Point2d exposes its coordinates through its XY vector, so the copy goes through the
        /// Vector2 overload.
        /// </summary>
        public void SelfCopyOperator(Point2d point)
        {
            SelfCopyOperator(point.XY);
        }

        public static implicit operator
            RegionPoint2D(Point2d obj)
        {
            return new RegionPoint2D(obj);
        }

        public static implicit operator
            Point2d(RegionPoint2D obj)
        {
            return new Point2d() { XY = new Vector2(obj.x, obj.y) };
        }

        public static implicit operator
            Vector2(RegionPoint2D obj)
        {
            return new Vector2(obj.x, obj.y);
        }

        public static implicit operator
            RegionPoint2D(Vector2 obj)
        {
            return new RegionPoint2D(obj.X, obj.Y);
        }


        /// <summary>
        /// Applies the affine map x' = a00*x + a01*y + a02, y' = a10*x + a11*y + a12 to pt and
        /// stores the result here. The new x is held in a temporary because pt may be this point
        /// itself, as when transformBy calls it; writing x first would feed the changed x into the
        /// y formula.
        /// </summary>
        public RegionPoint2D setToProduct(RegionMatrix2D matrix, RegionPoint2D pt)
        {
            double x_tmp = matrix.m_a00 * pt.x + matrix.m_a01 * pt.y + matrix.m_a02;
            this.y = matrix.m_a10 * pt.x + matrix.m_a11 * pt.y + matrix.m_a12;
            this.x = x_tmp;
            return this;
        }

        public RegionPoint2D mirror(RegionLine line)
        {
            return transformBy(RegionMatrix2D.mirroring(line));
        }

        /// <summary>
        /// Rotates this point in place about pivot, or about the origin when pivot is null, and
        /// returns this point.
        /// </summary>
        public RegionPoint2D rotateBy(double angle, RegionPoint2D pivot = null)
        {
            if (pivot == null)
            {
                pivot = RegionPoint2D.kOrigin();
            }
            return transformBy(RegionMatrix2D.rotation(angle, pivot));
        }

        /// <summary>
        /// Scales this point in place about pivot, or about the origin when pivot is null, and
        /// returns this point.
        /// </summary>
        public RegionPoint2D scaleBy(double scale, RegionPoint2D pivot = null)
        {
            if (pivot == null)
            {
                pivot = kOrigin();
            }
            return transformBy(RegionMatrix2D.scaling(scale, pivot));
        }

        public RegionPoint2D setToSum(RegionPoint2D point, RegionVector2D vector)
        {
            this.x = point.x + vector.x;
            this.y = point.y + vector.y;
            return this;
        }

        public RegionPoint2D transformBy(RegionMatrix2D matrix)
        {
            return setToProduct(matrix, this);
        }


        /// <summary>
        /// Adds the same scalar to both coordinates, so (1,2) + 3 gives (4,5); the subtraction
        /// below works the same way.
        /// </summary>
        public static RegionPoint2D operator +(RegionPoint2D p, double scale)
        {
            return new RegionPoint2D(p.x + scale, p.y + scale);
        }

        public static RegionPoint2D operator -(RegionPoint2D p, double scale)
        {
            return new RegionPoint2D(p.x - scale, p.y - scale);
        }

        public static RegionPoint2D operator *(RegionPoint2D p, double scale)
        {
            return new RegionPoint2D(p.x * scale, p.y * scale);
        }

        public static RegionPoint2D operator /(RegionPoint2D p, double scale)
        {
            return new RegionPoint2D(p.x / scale, p.y / scale);
        }

        public static RegionPoint2D operator +(RegionPoint2D p, RegionPoint2D point)
        {
            return new RegionPoint2D(p.x + point.x, p.y + point.y);
        }

        public static RegionPoint2D operator +(RegionPoint2D p, RegionVector2D vector)
        {
            return new RegionPoint2D(p.x + vector.x, p.y + vector.y);
        }

        public static RegionPoint2D operator -(RegionPoint2D p, RegionVector2D vector)
        {
            return new RegionPoint2D(p.x - vector.x, p.y - vector.y);
        }

        /// <summary>
        /// The difference of two points is the vector from point to p, e.g. (5,5) - (2,1) gives
        /// (3,4).
        /// </summary>
        public static RegionVector2D operator -(RegionPoint2D p, RegionPoint2D point)
        {
            return new RegionVector2D(p.x - point.x, p.y - point.y);
        }

        public RegionVector2D asVector2D()
        {
            return new RegionVector2D(x, y);
        }

        /// <summary>
        /// Points equal within the global equalPoint tolerance report exactly 0; otherwise the
        /// Euclidean distance is returned, e.g. (0,0) to (3,4) gives 5.
        /// </summary>
        public double distanceTo(RegionPoint2D point)
        {
            if (this != point)
            {
                return Math.Sqrt(
                    (point.x - x) * (point.x - x) + (point.y - y) * (point.y - y));
            }
            return 0.0;
        }


        /// <summary>
        /// After the null and reference checks, the runtime types must match exactly before the
        /// coordinates are compared within the global tolerance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;

            return isEqualTo((RegionPoint2D)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_Coords);
        }

        /// <summary>
        /// Two nulls are equal and a null never equals a non-null. Otherwise the coordinates are
        /// compared within the global equalPoint tolerance, so == is not transitive: a == b and b
        /// == c do not imply a == c.
        /// </summary>
        public static bool operator ==(RegionPoint2D lhs, RegionPoint2D point)
        {
            if (lhs is null)
                return point is null;

            if (point is null)
                return lhs is null;

            return lhs.isEqualTo(point);
        }

        public static bool operator !=(RegionPoint2D lhs, RegionPoint2D point)
        {
            return !(lhs == point);
        }

        public static bool isEqualTo(RegionPoint2D self, RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            var vec = new RegionVector2D(self - point);
            // Comparing the squared length with the squared tolerance avoids a square root. With
            // an equalPoint of 0.001, points 0.0005 apart give 2.5e-7, which is below 1e-6, so
            // they count as equal.
            return vec.lengthSqrd() < tol.equalPoint()*tol.equalPoint();
        }

        public bool isEqualTo(RegionPoint2D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }
            var vec = new RegionVector2D(this - point);
            return vec.lengthSqrd() < tol.equalPoint()*tol.equalPoint();
        }

        public RegionPoint2D set(double xCoord, double yCoord)
        {
            x = xCoord; 
            y = yCoord;
            return this;
        }

        /// <summary>
        /// Any coincident pair among the three points counts as colinear, since a zero-length
        /// direction cannot be tested for parallelism. Otherwise the vectors from this point to
        /// point1 and to point2 are tested for parallelism within tol.
        /// </summary>
        public bool isColinearWith(RegionPoint2D point1, RegionPoint2D point2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            if (isEqualTo(point1, tol) ||
                isEqualTo(point2, tol) ||
                point1.isEqualTo(point2, tol))
            {
                return true;
            }

            RegionVector2D vector1 = new RegionVector2D(point1.x - x, point1.y - y);
            RegionVector2D vector2 = new RegionVector2D(point2.x - x, point2.y - y);

            return vector1.isParallelTo(vector2, tol);
        }

        /// <summary>
        /// With no arguments, Ops reads the point out as a new Vector2. The overload below writes a
        /// Vector2 into this point and returns it.
        /// </summary>
        public Vector2 Ops()
        {
            return new Vector2(x, y);
        }

        public RegionPoint2D Ops(Vector2 point)
        {
            x = point.X;
            y = point.Y;
            return this;
        }

        // 乘法运算
        public static RegionPoint2D operator *(RegionMatrix2D matrix, RegionPoint2D point)
        {
            // Applies the same affine map as setToProduct but returns a new point. A matrix with
            // a00=a11=1, a01=a10=0, a02=3 and a12=0 moves (1,2) to (4,2).
            return new RegionPoint2D(
                matrix.m_a00 * point.x + matrix.m_a01 * point.y + matrix.m_a02,
                matrix.m_a10 * point.x + matrix.m_a11 * point.y + matrix.m_a12);
        }

        public static RegionPoint2D operator *(double scale, RegionPoint2D point)
        {
            return new RegionPoint2D(point.x * scale, point.y * scale);
        }

        /// <summary>
        /// Averages each coordinate, so (0,0) and (2,4) give (1,2).
        /// </summary>
        public static RegionPoint2D middlePoint(RegionPoint2D point1, RegionPoint2D point2)
        {
            RegionPoint2D middle = new RegionPoint2D(
                (point1.x + point2.x) / 2.0,
                (point1.y + point2.y) / 2.0
            );

            return middle;
        }
    }
}
