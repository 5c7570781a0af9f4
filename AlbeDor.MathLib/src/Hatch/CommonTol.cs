/*
 * Holds shared numeric constants (several pi variants, angle conversion factors, fuzz tolerances)
 * and static tolerance-based comparisons of doubles. The comparisons are built on isPositive and
 * isNegative, so every one of them treats a gap of exactly tol as equal. An instance carries three
 * tolerances (point, vector, real) in a small array, and EqualPoints reads the point tolerance
 * from it. Random helpers draw from one shared generator or from a Random the caller passes in.
 */
using System;

namespace AlbeDor.MathLib.Hatch
{
    internal class CommonTol
    {
        #region Tol
        /// <summary>
        /// static and not const, so assigning it changes the value for all code that reads it.
        /// </summary>
        public static double ENLARGE_FACTOR = 0.00001;
        public static int g_MaxNumOfPathsOnVertex = 10;
        public const double LINE_LENGTH = 100000000.0;
        public const int MAX_ITERATION = 10000;

        public const double OdaPI = 3.14159265358979323846;
        public const double OdaPI2 = 1.57079632679489661923;
        public const double OdaPI4 = 0.78539816339744830962;
        public const double Oda2PI = 6.28318530717958647692;

        public const double PIOVER2 = 1.5707963267949;
        public const double THREEPIOVER2 = 4.7123889803847;
        public const double PI_OVER_180 = 0.01745329252222;
        public const double ONE_EIGHTY_OVER_PI = 57.295779505601;
        #endregion
        public const double TWOPI = 6.2831853071795864;
        public const double TwoPI = 6.2831853071795864;
        public const double PI = 3.1415926535897931;

        public const double GeometricFuzz = 1.0e-6;
        public const double GeneralFuzz = 1.0e-9;
        public const double GlobalTolReal = 1.0e-9;
        public const double GlobalTolPoint = 1.0e-6;
        public const double GlobalTolVector = 1.0e-6;

        public const double ICRB_FUZZ_REAL = 1.0e-15;
        public const double ICRB_FUZZ_GEN = 1.0e-9;
        public const double ICRB_FUZZ_SQR_GEN = 1.0e-18;
        public const double ICRB_FUZZ_DEG = 0.0003;
        public const double ICRB_FUZZ_RAD = 0.000005;
        public const double ICRB_FUZZ_DIST2 = 1.0e-11;
        public const double FUZZ_GEN = 1.0e-9;
        public const double ICRB_FUZZ_DIST = 1.0e-6;
        public const double INFINITY = 1.0e25;

        /// <summary>
        /// GlobalTol and GTol each return a new default instance, so setters called on the result
        /// do not affect later calls.
        /// </summary>
        public static CommonTol GlobalTol()
        {
            return new CommonTol();
        }

        public static CommonTol GTol
        {
            get
            {
                return new CommonTol();
            }
        }

        #region Rand
        private static Random m_Random = new Random();

        public static double Frand()
        {
            return m_Random.NextDouble();
        }

        /// <summary>
        /// Maps NextDouble's [0,1) onto [Min,Max). For example, Min 2, Max 5 and a draw of 0.5 give
        /// 3.5.
        /// </summary>
        public static double Frand(Random rd, double Min, double Max)
        {
            return rd.NextDouble() * (Max - Min) + Min;
        }
        #endregion

        /// <summary>
        /// Slot layout: [0] point tolerance, [1] vector tolerance, [2] real tolerance.
        /// </summary>
        private double[] m_TolArr = new double[3];

        public CommonTol()
        {
            m_TolArr[0] = CommonTol.GeometricFuzz;
            m_TolArr[1] = CommonTol.GeometricFuzz;
            m_TolArr[2] = CommonTol.GeneralFuzz;
        }

        /// <summary>
        /// Arguments come in the order real, point, vector but are stored in slots 2, 0 and 1.
        /// </summary>
        public CommonTol(double equalReal, double equalPoint, double equalVector)
        {
            m_TolArr[0] = equalPoint;
            m_TolArr[1] = equalVector;
            m_TolArr[2] = equalReal;
        }

        public CommonTol(CommonTol s)
        {
            SelfCopyOperator(s);
        }

        /// <summary>
        /// Copies the values into this instance's own array, so the two objects share no storage.
        /// </summary>
        public void SelfCopyOperator(CommonTol s)
        {
            s.m_TolArr.CopyTo(m_TolArr, 0);
        }

        public void setEqualReal(double newVal)
        {
            m_TolArr[2] = newVal;
        }

        public void setEqualPoint(double newVal)
        {
            m_TolArr[0] = newVal;
        }

        public void setEqualVector(double newVal)
        {
            m_TolArr[1] = newVal;
        }

        /// <summary>
        /// Compares squared distance with squared tolerance, which avoids a square root. The test
        /// is strict, so points exactly equalPoint apart are not equal.
        /// </summary>
        public static bool EqualPoints(RegionPoint2D ori, RegionPoint2D point, CommonTol tol)
        {
            RegionVector2D v = ori - point;
            return v.lengthSqrd() < (tol.equalPoint() * tol.equalPoint());
        }

        /// <summary>
        /// True when |x - y| &lt;= tol. For example, 1.0 and 1.0 + 5e-11 are equal under the
        /// default 1e-10.
        /// </summary>
        public static bool EqualDouble(
            double x, double y, double tol = 1e-10)
        {
            return isZero(x - y, tol);
        }

        public static bool LessDouble(
            double x, double y, double tol = 1e-10)
        {
            // True only if x lies below y by more than tol.
            return x < y - tol;
        }

        public static bool GreaterDouble(
            double x, double y, double tol = 1e-10)
        {
            return x > y + tol;
        }

        /// <summary>
        /// True when x is below y or above it by at most tol.
        /// </summary>
        public static bool LessOrEqualDouble(
            double x, double y, double tol = 1e-10)
        {
            return x <= y + tol;
        }

        public static bool isPositive(
            double x, double tol = 1e-10)
        {
            return (x > tol);
        }

        public static bool isNegative(
            double x, double tol = 1e-10)
        {
            return (x < -tol);
        }

        /// <summary>
        /// True for x in [-tol, tol], endpoints included.
        /// </summary>
        public static bool isZero(
            double x, double tol = 1e-10)
        {
            return (!isPositive(x, tol) && !isNegative(x, tol));
        }

        public static bool NonZero(
            double x, double tol = 1e-10)
        {
            return (!isZero(x, tol));
        }

        public double equalReal()
        {
            return m_TolArr[2];
        }
        public double equalPoint()
        {
            return m_TolArr[0];
        }
        public double equalVector()
        {
            return m_TolArr[1];
        }
    }
}
