using System;
using System.Text;
using System.Globalization;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Creates a cubic bezier curve.
    /// The curve starts at the last point,
    /// is shaped by the control points Point1 and Point2,
    /// and ends at Point3.
    /// </summary>
    public sealed class BezierSegment : PathSegment
    {
        public Point Point1
        {
            get;
            set;
        }

        public Point Point2
        {
            get;
            set;
        }

        public Point Point3
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BezierSegment"/> class.
        /// </summary>
        public BezierSegment()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BezierSegment"/> class.
        /// </summary>
        public BezierSegment(Point point1, Point point2, Point point3, bool isStroked)
        {
            // The curve's start is not stored here; it begins where the previous segment or the
            // figure's start point ends.
            Point1 = point1;
            Point2 = point2;
            Point3 = point3;
            IsStroked = isStroked;
        }

        /// <summary>
        /// Converts the value of the current BezierSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            // No offset, so coordinates are written exactly as stored, rounded to two places.
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current BezierSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString(double x, double y)
        {
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current BezierSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString(double x, double y, int roundDigits)
        {
            // Every coordinate is shifted by (x, y) before rounding. For example, Point1 (1.234,
            // 5.678) with x = 10, y = 0 and two digits gives "C11.23,5.68". Numbers use the
            // invariant culture's format.
            var str = new System.Text.StringBuilder();
            // No separator comes before the "C"; the command letter alone divides this segment
            // from the one before it.
            str.Append("C" + Math.Round(Point1.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(Point1.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture));
            str.Append(" " + Math.Round(Point2.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(Point2.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture));
            str.Append(" " + Math.Round(Point3.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(Point3.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture));
            return str.ToString();
        }
    }
}
