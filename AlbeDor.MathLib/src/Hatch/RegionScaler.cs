using System;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Holds independent X and Y scale factors. The mutating operations return this so calls can be
    /// chained.
    /// </summary>
    internal class RegionScaler
    {
        private double sx = 1.0;
        private double sy = 1.0;

        // -- CONSTRUCTION/DESTRUCTION --//

        /// <summary>
        /// Default Constructor
        /// Initialize the factors to 1.0 , meaning that no scaling is performed when created with the default constructor.
        /// </summary>
        public RegionScaler()
        {
            sx = 1.0;
            sy = 1.0;
        }

        /// <summary>
        /// Constructor 
        /// Initializes X & Y scale factors to "factor"
        /// </summary>
        /// <param name="factor"></param>
        public RegionScaler(double factor)
        {
            sx = factor;
            sy = factor;
        }

        /// <summary>
        /// Constructor 
        /// Initializes the X & Y scaling factors respectively. 
        /// </summary>
        /// <param name="sx"></param>
        /// <param name="sy"></param>
        public RegionScaler(double sx, double sy)
        {
            this.sx = sx;
            this.sy = sy;
        }

        //-- OPERATIONS ---//

        /// <summary>
        /// PreconMupliplication : rightScale * ourScale
        /// </summary>
        /// <param name="leftScale"></param>
        /// <returns></returns>
        public RegionScaler preMultBy(RegionScaler leftScale)
        {
            // Because scaling is per axis, pre- and post-multiplication give the same result. For
            // example, (2,3) then (4,5) gives (8,15) either way.
            sx *= leftScale.sx;
            sy *= leftScale.sy;
            return this;
        }

        /// <summary>
        /// PostMutiplication : ourScale * rightScale
        /// </summary>
        /// <param name="rightScale"></param>
        /// <returns></returns>
        public RegionScaler postMultBy(RegionScaler rightScale)
        {
            sx *= rightScale.sx;
            sy *= rightScale.sy;
            return this;
        }

        /// <summary>
        /// Return the inverse scaling operator.
        /// </summary>
        /// <returns></returns>
        private RegionScaler inverse()
        {
            // A zero factor gives an infinite inverse and is not guarded against.
            return new RegionScaler(1.0 / sx, 1.0 / sy);
        }

        /// <summary>
        /// invert this operator.
        /// </summary>
        /// <returns></returns>
        public RegionScaler invert()
        {
            // This inverts in place. For example, (2, 0.5) becomes (0.5, 2).
            this.sx = 1.0 / this.sx;
            this.sy = 1.0 / this.sy;
            return this;
        }

        private bool isEqualTo(RegionScaler scale, CommonTol tol = null)
        {
            if (ReferenceEquals(this, scale))
                return true;

            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            double dx = sx - scale.sx;
            double dy = sy - scale.sy;
            // Compares the Euclidean distance between the factor pairs with the vector tolerance.
            // For example, (1,1) and (1.0003,1.0004) are 0.0005 apart.
            return Math.Sqrt(dx * dx + dy * dy) < tol.equalVector() ? true : false;
        }
        private bool isProportional(CommonTol tol = null)
        {
            if (tol == null)
            {
                tol = CommonTol.GlobalTol();
            }

            // Proportional means uniform: sx and sy are equal within the real tolerance.
            return CommonTol.EqualDouble(sx, sy, tol.equalReal());
        }

        /// <summary>
        /// set & return pointer this.
        /// </summary>
        /// <param name="xFacetor"></param>
        /// <param name="yFacetor"></param>
        /// <returns></returns>
        public RegionScaler @set(double xFacetor, double yFacetor)
        {
            this.sx = xFacetor;
            this.sy = yFacetor;
            return this;
        }

        /// <summary>
        /// this = scale1 * scale2.
        /// </summary>
        public RegionScaler setToProduct(RegionScaler scale1, RegionScaler scale2)
        {
            this.sx = scale1.sx * scale2.sx;
            this.sy = scale1.sy * scale2.sy;
            return this;
        }

        /// <summary>
        /// this = factor * scale.
        /// </summary>
        public RegionScaler setToProduct(RegionScaler scale, double factor)
        {
            this.sx = scale.sx * factor;
            this.sy = scale.sy * factor;
            return this;
        }


        /// <summary>
        /// Returns the corresponding transform matrix.
        /// </summary>
        private void getMatrix(ref RegionMatrix2D matrix)
        {
            // Resetting to identity first clears any off-diagonal and translation entries left in
            // the reused matrix.
            matrix.setToIdentity();

            matrix.SetAt(0, 0, this.sx);
            matrix.SetAt(1, 1, this.sy);
        }

        /// <summary>
        /// Extracts the scaling transformation from the given RegionMatrix.
        /// </summary>
        /// <returns></returns>
        public RegionScaler extractScale(RegionMatrix2D matrix)
        {
            // The scales are the lengths of the matrix columns. For example, a rotation by 90
            // degrees with scale 2 gives column (0,2), so sx = 2. Non-orthogonal matrices leave
            // the factors unchanged.
            if (matrix.isScaledOrtho())
            {
                this.sx = Math.Sqrt(matrix.At(0, 0) * matrix.At(0, 0) + matrix.At(1, 0) * matrix.At(1, 0));
                this.sy = Math.Sqrt(matrix.At(0, 1) * matrix.At(0, 1) + matrix.At(1, 1) * matrix.At(1, 1));
            }


            return this;
        }

        /// <summary>
        /// Removes the scaling transformation from the given RegionMatrix.
        /// </summary>
        public RegionScaler removeScale(ref RegionMatrix2D matrix)
        {
            if (matrix.isScaledOrtho())
            {
                // This divides each column by its stored factor, so it expects extractScale
                // to have been run on the same matrix first.
                matrix.DivAt(0, 0, this.sx);
                matrix.DivAt(1, 0, this.sx);
                matrix.DivAt(0, 1, this.sy);
                matrix.DivAt(1, 1, this.sy);
            }
            return this;
        }


        /// <summary>
        /// Returns self * scale
        /// </summary>
        /// <param name="self"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static RegionScaler operator *(RegionScaler self, RegionScaler scale)
        {
            return new RegionScaler(self.sx * scale.sx, self.sy * scale.sy);
        }

        public static RegionScaler operator *(RegionScaler self, double factor)
        {
            return new RegionScaler(self.sx * factor, self.sy * factor);
        }

        public RegionMatrix2D RegionMatrix2DOperator()
        {
            // Unlike getMatrix, this starts from a new matrix and sets only the diagonal.
            RegionMatrix2D matrix = new RegionMatrix2D();

            matrix.SetAt(0, 0, this.sx);
            matrix.SetAt(1, 1, this.sy);

            return matrix;
        }

        /// <summary>
        /// Access scale factors.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public double this[int index]
        {
            // Index 0 is X and index 1 is Y. Any other index throws.
            get
            {
                switch (index)
                {
                    case 0:
                        return sx;
                    case 1:
                        return sy;
                    default:
                        throw new IndexOutOfRangeException("Index out of range");
                }
            }
            set 
            {
                switch (index)
                {
                    case 0:
                        sx = value;
                        break;
                    case 1:
                        sy = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException("Index out of range");
                }
            }
        }

        //---TESTING (not const)---//

        /// <summary>
        /// Return true if this equals scale, else return false.
        /// </summary>
        /// <param name="self"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static bool operator ==(RegionScaler self, RegionScaler scale)
        {
            // Two nulls compare equal, and one null compares unequal. Two non-null scalers compare
            // within the global tolerance, so equality here is not exact.
            if (self is null)
            {
                if (scale is null)
                {
                    return true;
                }

                // Only the left side is null.
                return false;
            }

            if (scale is null)
            {
                return false;
            }

            return self.isEqualTo(scale);
        }

        public static bool operator !=(RegionScaler self, RegionScaler scale)
        {
            return !(self == scale);
        }

        /// <summary>
        /// identity scale.
        /// </summary>
        /// <returns></returns>
        public static RegionScaler kIdentity()
        {
            return new RegionScaler();
        }
    }


}
