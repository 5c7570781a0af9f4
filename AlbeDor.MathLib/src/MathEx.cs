using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 数值工具：容差比较、角度换算、弧线分段数等。
    /// </summary>
    public static class MathEx
    {
        /// <summary>
        /// Default tolerance of the Float* compares (a null eps means this).
        /// </summary>
        public const double Epsilon = 1e-6;

        [ThreadStatic]
        private static Random _random;

        public static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        public static double DegreeToRadian(this double degree)
        {
            return degree * Math.PI / 180;
        }

        public static double DegToRad(double degree)
        {
            return degree * Math.PI / 180;
        }

        public static double RadianToDegree(double radian)
        {
            return radian * 180 / Math.PI;
        }

        public static double RadToDeg(double radian)
        {
            return radian * 180 / Math.PI;
        }

        /// <summary>
        /// |a - b| &lt;= eps.
        /// </summary>
        public static bool FloatEQ(this double a, double b = 0, double? eps = null)
        {
            return Math.Abs(a - b) <= (eps ?? Epsilon);
        }

        /// <summary>
        /// a &lt;= b within eps.
        /// </summary>
        public static bool FloatLE(this double a, double b = 0, double? eps = null)
        {
            return a <= b + (eps ?? Epsilon);
        }

        public static bool FloatGE(this double a, double b = 0, double? eps = null)
        {
            return a >= b - (eps ?? Epsilon);
        }

        /// <summary>
        /// a &gt; b by more than eps.
        /// </summary>
        public static bool FloatGT(this double a, double b = 0, double? eps = null)
        {
            return a > b + (eps ?? Epsilon);
        }

        public static bool IsEqual(this double a, double b, double eps = Epsilon)
        {
            return Math.Abs(a - b) <= eps;
        }

        public static bool IsEqualZero(this double a, double eps = Epsilon)
        {
            return Math.Abs(a) <= eps;
        }

        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// The same angle in [0, 2π).
        /// </summary>
        public static double NormalizeAngle(this double angle)
        {
            var twoPi = Math.PI * 2;
            angle %= twoPi;
            if (angle < 0) angle += twoPi;
            return angle >= twoPi ? 0 : angle;
        }

        /// <summary>
        /// Uniform in [0, 1); each thread has its own generator.
        /// </summary>
        public static double Random()
        {
            _random ??= new Random(Guid.NewGuid().GetHashCode());
            return _random.NextDouble();
        }

        public static double GetDiagonalLength(double width, double height)
        {
            return Math.Sqrt(width * width + height * height);
        }

        /// <summary>
        /// Segments for an arc of the given radius and sweep (radians): the chord may stray from
        /// the arc by at most 1% of the radius, with 4 to 128 segments per full turn.
        /// </summary>
        public static int GetArcDiv(double radius, double angle)
        {
            return GetArcDivs(radius, angle, ModelLOD.Middle);
        }

        /// <summary>
        /// As GetArcDiv, with the allowed sag 4% (Low), 1% (Middle) or 0.25% (High) of the radius.
        /// </summary>
        public static int GetArcDivs(double radius, double angle, ModelLOD lod)
        {
            double sag = lod == ModelLOD.Low ? 0.04 : lod == ModelLOD.High ? 0.0025 : 0.01;
            // A chord of step θ strays r(1 - cos(θ/2)) from the arc.
            double step = 2 * Math.Acos(1 - sag);
            step = Clamp(step, Math.PI * 2 / 128, Math.PI / 2);
            int div = (int)Math.Ceiling(Math.Abs(angle) / step);
            return Math.Max(1, div);
        }

        /// <summary>
        /// Samples for a NURBS curve: more with more control points and higher degree.
        /// </summary>
        public static int GetNurbsDivs(int numControlPoints, int degree, ModelLOD lod)
        {
            int perSpan = lod == ModelLOD.Low ? 4 : lod == ModelLOD.High ? 16 : 8;
            return Math.Max(1, (numControlPoints - 1) * perSpan * Math.Max(1, degree));
        }

        /// <summary>
        /// True when point lies on the segment start-end within eps.
        /// </summary>
        public static bool GetPointIsInLine(Vector2 point, Vector2 start, Vector2 end, double eps = Epsilon)
        {
            var dir = end - start;
            var lenSq = dir.LengthSq();
            double t = lenSq == 0 ? 0 : Clamp((point - start).Dot(dir) / lenSq, 0, 1);
            var foot = start.Clone().AddScaledVector(dir, t);
            return foot.DistanceTo(point) <= eps;
        }

        /// <summary>
        /// Foot of the perpendicular from point onto the infinite line through start and end, and
        /// the distance to it.
        /// </summary>
        public static void PointToLineDistance(Vector2 start, Vector2 end, Vector2 point, out Vector2 foot, out double distance)
        {
            var dir = end - start;
            var lenSq = dir.LengthSq();
            double t = lenSq == 0 ? 0 : (point - start).Dot(dir) / lenSq;
            foot = start.Clone().AddScaledVector(dir, t);
            distance = foot.DistanceTo(point);
        }
    }
}
