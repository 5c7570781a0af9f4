using System;
using System.Text;
using System.Globalization;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Creates a quadratic Bezier curve to the given coordinates.
    /// </summary>
    public sealed class QuadraticBezierSegment : PathSegment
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

        /// <summary>
        /// Initializes a new instance of the <see cref="QuadraticBezierSegment"/> class.
        /// </summary>
        public QuadraticBezierSegment()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuadraticBezierSegment"/> class.
        /// </summary>
        public QuadraticBezierSegment(Point point1, Point point2, bool isStroked)
        {
            // Point1 is the control point and Point2 is the end point. The start is the previous
            // segment's end.
            Point1 = point1;
            Point2 = point2;
            IsStroked = isStroked;
        }

        /// <summary>
        /// Converts the value of the current QuadraticBezierSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current QuadraticBezierSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString(double x, double y)
        {
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current QuadraticBezierSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString(double x, double y, int roundDigits)
        {
            var str = new System.Text.StringBuilder();
            // The offset is added before rounding. For example, Point1 (0.5, 0.5), Point2 (1, 0),
            // offset (2, 3) and one digit give "Q2.5,3.5 3,3".
            str.Append("Q" + Math.Round(Point1.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(Point1.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture));
            str.Append(" " + Math.Round(Point2.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(Point2.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture));
            return str.ToString();
        }
    }
}
