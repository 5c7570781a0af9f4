/*
 * Holds a mutable 3D point in a three-element array and provides copy and set helpers, affine
 * transforms through RegionMatrix3D, arithmetic operators, distances, tolerant comparison and a
 * colinearity test. Most mutators write into this and return it for chaining, while the operators
 * always allocate a new point. Transforms build a matrix (rotation about an axis and pivot) and
 * pass it to transformBy, which feeds this into setToProduct. Comparisons with == and isEqualTo
 * read CommonTol.GlobalTol unless a tolerance is passed, and isEqualToWithTol uses a plain
 * absolute distance.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Mutable 3D point with the same tolerant equality as RegionPoint2D. It defines no Equals or
    /// GetHashCode overrides, so Equals stays reference-based while == is tolerant.
    /// </summary>
    internal class RegionPoint3D
    {
        /// <summary>
        /// A new object is built on each call, so a default pivot or other result can be mutated
        /// without affecting any other caller.
        /// </summary>
        public static RegionPoint3D kOrigin()
        {
            return new RegionPoint3D(0, 0, 0);
        }

        /// <summary>
        /// Backing storage shared by the x, y and z properties (indexes 0, 1, 2) and by the
        /// indexer; its length of 3 fixes the valid indexes.
        /// </summary>
        private double[] m_Coords = new double[3];


        public RegionPoint3D()
        {
            x = 0;
            y = 0;
            z = 0;
        }

        /// <summary>
        /// Copies the three values rather than the array, so the new point stays independent of its
        /// source.
        /// </summary>
        public RegionPoint3D(RegionPoint3D source3d)
        {
            SelfCopyOperator(source3d);
        }

        /// <summary>
        /// Lifts a 2D point onto the z = 0 plane.
        /// </summary>
        public RegionPoint3D(RegionPoint2D source2d)
        {
            SelfCopyOperator(source2d);
        }

        public RegionPoint3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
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

        public double z
        {
            get { return m_Coords[2]; }
            set { m_Coords[2] = value; }
        }

        /// <summary>
        /// Index 0 is x, 1 is y and 2 is z; any other index throws instead of wrapping or clamping.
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

        /// <summary>
        /// Ignores this and returns a new point with all three coordinates set to the value.
        /// </summary>
        public RegionPoint3D NewCopyOperator(double scale)
        {
            return new RegionPoint3D(scale, scale, scale);
        }

        /// <summary>
        /// Writes the same value into all three coordinates and returns this;
        /// SelfCopyOperator(double) does the same with no return value.
        /// </summary>
        public RegionPoint3D CopyOperator(double scale)
        {
            x = scale;
            y = scale;
            z = scale;
            return this;
        }

        public void SelfCopyOperator(double scale)
        {
            x = scale;
            y = scale;
            z = scale;
        }

        /// <summary>
        /// Converting from 2D always resets z to 0. No previous z survives the copy.
        /// </summary>
        public RegionPoint3D CopyOperator(RegionPoint2D point2d)
        {
            x = point2d.x;
            y = point2d.y;
            z = 0;
            return this;
        }

        public void SelfCopyOperator(RegionPoint2D point2d)
        {
            x = point2d.x;
            y = point2d.y;
            z = 0;
        }

        /// <summary>
        /// Copying a point from itself is harmless, because each coordinate is assigned its own
        /// value.
        /// </summary>
        public RegionPoint3D CopyOperator(RegionPoint3D point3d)
        {
            x = point3d.x;
            y = point3d.y;
            z = point3d.z;
            return this;
        }

        public void SelfCopyOperator(RegionPoint3D point3d)
        {
            x = point3d.x;
            y = point3d.y;
            z = point3d.z;
        }

        /// <summary>
        /// Gives the same coordinates as asVector, in a new object, so changing the vector does not
        /// move the point.
        /// </summary>
        public RegionVector3D ToVector3D()
        {
            return new RegionVector3D(x, y, z);
        }

        /// <summary>
        /// The vector is the rotation axis, and a null pivot means the origin.
        /// </summary>
        public RegionPoint3D rotateBy(double angle,
            RegionVector3D vector,
            RegionPoint3D pivot = null)
        {
            if(pivot == null)
            {
                pivot = kOrigin();
            }
            // The rotation matrix is built around the pivot and applied in place, so this point is
            // changed and also returned.
            return transformBy(RegionMatrix3D.rotation(angle, vector, pivot));
        }


        public RegionPoint3D setToProduct(RegionMatrix3D matrix, RegionPoint3D point)
        {
            // The input is copied first, so transforming in place (point == this) reads the
            // original coordinates for all three rows.
            RegionPoint3D tempPoint3d = new RegionPoint3D(point); ;

            // Affine 3x4 transform whose fourth column is the translation.
            this.x = matrix.m_a00 * tempPoint3d.x + matrix.m_a01 * tempPoint3d.y + matrix.m_a02 * tempPoint3d.z + matrix.m_a03;
            // The y and z rows read tempPoint3d, because this.x already holds the new value.
            // Example: with an identity rotation part and a03 = 5, a13 = 0, a23 = 0, the point
            // (1,2,3) becomes (6,2,3).
            this.y = matrix.m_a10 * tempPoint3d.x + matrix.m_a11 * tempPoint3d.y + matrix.m_a12 * tempPoint3d.z + matrix.m_a13;
            this.z = matrix.m_a20 * tempPoint3d.x + matrix.m_a21 * tempPoint3d.y + matrix.m_a22 * tempPoint3d.z + matrix.m_a23;

            return this;
        }

        /// <summary>
        /// Passes this as the input; setToProduct copies it first, which is what makes transforming
        /// in place correct.
        /// </summary>
        public RegionPoint3D transformBy(RegionMatrix3D matrix)
        {
            return setToProduct(matrix, this);
        }

        /// Math operators
        ////////////////////////////////////////////
        public static RegionPoint3D operator +(RegionPoint3D self, double scale)
        {
            // The scalar is added to every coordinate, so (1,2,3) + 1 gives (2,3,4); this is not
            // an offset along a direction.
            return new RegionPoint3D(self.x + scale, self.y + scale, self.z + scale);
        }

        public static RegionPoint3D operator -(RegionPoint3D self, double scale)
        {
            return new RegionPoint3D(self.x - scale, self.y - scale, self.z - scale);
        }

        public static RegionPoint3D operator *(RegionPoint3D self, double scale)
        {
            return new RegionPoint3D(self.x * scale, self.y * scale, self.z * scale);
        }

        public static RegionPoint3D operator /(RegionPoint3D self, double scale)
        {
            return new RegionPoint3D(self.x / scale, self.y / scale, self.z / scale);
        }

        public static RegionPoint3D operator +(RegionPoint3D self, RegionVector3D vector)
        {
            return new RegionPoint3D(self.x + vector.x, self.y + vector.y, self.z + vector.z);
        }

        public static RegionPoint3D operator -(RegionPoint3D self, RegionVector3D vector)
        {
            return new RegionPoint3D(self.x - vector.x, self.y - vector.y, self.z - vector.z);
        }

        /// <summary>
        /// Point minus point gives a vector, while point plus or minus a vector gives a point.
        /// </summary>
        public static RegionVector3D operator -(RegionPoint3D self, RegionPoint3D point)
        {
            return new RegionVector3D(self.x - point.x, self.y - point.y, self.z - point.z);
        }

        ////////////////////////////////////////////

        public RegionPoint3D setToSum(RegionPoint3D point, RegionVector3D vector)
        {
            // Each coordinate is read from point before it is written, so passing this as point
            // still works. Example: (1,2,3) with vector (1,0,0) gives (2,2,3).
            this.x = point.x + vector.x;
            this.y = point.y + vector.y;
            this.z = point.z + vector.z;
            return this;
        }

        public RegionVector3D asVector()
        {
            return new RegionVector3D(x, y, z);
        }

        /// <summary>
        /// Unlike the 2D version, only the identical object short-circuits to 0. Distinct nearby
        /// points return their true distance.
        /// </summary>
        public double distanceTo(RegionPoint3D point)
        {
            // Distinct objects always take the square-root path, even when they are coincident,
            // which still yields 0.
            if (!ReferenceEquals(this, point))
            {
                double deltaX = point.x - x;
                double deltaY = point.y - y;
                double deltaZ = point.z - z;
                return Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
            }
            return 0.0;
        }

        /// <summary>
        /// Avoids the square root, which makes it the cheaper choice when only comparing distances.
        /// </summary>
        public double distanceSqrdTo(RegionPoint3D point)
        {
            double dx = this.x - point.x;
            double dy = this.y - point.y;
            double dz = this.z - point.z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Two nulls compare equal and exactly one null compares unequal; otherwise the test goes
        /// through isEqualTo with the global tolerance, so == is not transitive.
        /// </summary>
        public static bool operator ==(RegionPoint3D self, RegionPoint3D point)
        {
            if (self is null)
                return point is null;

            if (point is null)
                return self is null;

            return self.isEqualTo(point);
        }

        public static bool operator !=(RegionPoint3D self, RegionPoint3D point)
        {
            return !(self == point);
        }

        /// <summary>
        /// Compares the squared length of the difference with the squared equalPoint tolerance, and
        /// the test is strict. Example: with tolerance 0.01, points 0.005 apart match and points
        /// exactly 0.01 apart do not.
        /// </summary>
        public bool isEqualTo(RegionPoint3D point, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            var vec = new RegionVector3D(this - point);
            return vec.lengthSqrd() < tol.equalPoint() * tol.equalPoint();
        }

        /// <summary>
        /// Uses an absolute tolerance of 1e-6 instead of the global CommonTol.
        /// </summary>
        public bool isEqualToWithTol(RegionPoint3D point, double tol = 0.000001)
        {
            // With the default tolerance, points 5e-7 apart compare equal, while points exactly
            // 1e-6 apart do not, because the test is strict.
            var vec = new RegionVector3D(this - point);
            return vec.lengthSqrd() < tol * tol;
        }

        public RegionPoint3D set(double xCoord, double yCoord, double zCoord)
        {
            // Overwrites all three coordinates and returns this for chaining.
            this.x = xCoord;
            this.y = yCoord;
            this.z = zCoord;
            return this;
        }

        /// <summary>
        /// This point is the shared start of both direction vectors, so the test asks whether
        /// point1 and point2 lie on one line through this.
        /// </summary>
        public bool isColinearWith(RegionPoint3D point1, RegionPoint3D point2, CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Coincident points short-circuit to true before normalizing, because normalizing a
            // zero vector has no direction.
            if (isEqualTo(point1, tol) ||
                isEqualTo(point2, tol) ||
                point1.isEqualTo(point2, tol))
            {
                return true;
            }
            // Both direction vectors are normalized before the parallel test, so the tolerance
            // applies to direction only and not to length.
            RegionVector3D vector1 = new RegionVector3D(point1.x - x, point1.y - y, point1.z - z);
            vector1.normalize(tol);
            RegionVector3D vector2 = new RegionVector3D(point2.x - x, point2.y - y, point2.z - z);
            vector2.normalize(tol);
            return vector1.isParallelTo(vector2, tol);
        }

        // 乘法运算
        public static RegionPoint3D operator *(RegionMatrix3D matrix, RegionPoint3D point)
        {
            // Unlike setToProduct, this builds a new point and leaves the input untouched, so no
            // temporary copy is needed.
            return new RegionPoint3D(
                matrix.m_a00 * point.x + matrix.m_a01 * point.y + matrix.m_a02 * point.z + matrix.m_a03,
                matrix.m_a10 * point.x + matrix.m_a11 * point.y + matrix.m_a12 * point.z + matrix.m_a13,
                matrix.m_a20 * point.x + matrix.m_a21 * point.y + matrix.m_a22 * point.z + matrix.m_a23);
        }

        /// <summary>
        /// Mirrors operator *(RegionPoint3D, double) with the operands swapped, so the scalar can
        /// come first.
        /// </summary>
        public static RegionPoint3D operator *(double scale, RegionPoint3D point)
        {
            return new RegionPoint3D(point.x * scale, point.y * scale, point.z * scale);
        }

        /// <summary>
        /// Averages each coordinate, so (0,0,0) and (2,4,6) give (1,2,3).
        /// </summary>
        public static RegionPoint3D middlePoint(RegionPoint3D point1, RegionPoint3D point2)
        {
            var middle = new RegionPoint3D(
                (point1.x + point2.x) / 2.0,
                (point1.y + point2.y) / 2.0,
                (point1.z + point2.z) / 2.0
            );
            return middle;
        }
    }
}
