using System;
using System.Globalization;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Represents a straight line to the specified point.
    /// </summary>
    public sealed class LineSegment : PathSegment
    {
        public Point Point
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineSegment"/> class.
        /// </summary>
        public LineSegment()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineSegment"/> class.
        /// </summary>
        public LineSegment(Point point, bool isStroked)
        {
            this.Point = point;
            this.IsStroked = isStroked;
        }

        /// <summary>
        /// Converts the value of the current LineSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current LineSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString(double x, double y)
        {
            // Two decimal places is the default precision for every path string in this namespace.
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current LineSegment object to its equivalent string representation.
        /// </summary>
        public override string ToString(double x, double y, int roundDigits)
        {
            // The offset is added before rounding. For example, Point (3.14159, 2) with x = 1, y =
            // 1 and two digits gives "L4.14,3". A whole number is written without a decimal point.
            return "L" + Math.Round(this.Point.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(this.Point.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture);
        }
    }
}
