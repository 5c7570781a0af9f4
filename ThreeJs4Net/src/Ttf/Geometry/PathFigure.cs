using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Represents a sub-section of a geometry that contains a list of lines and curves.
    /// </summary>
    public sealed class PathFigure
    {
        public PathSegmentCollection Segments { get; set; } = new PathSegmentCollection();

        public bool IsClosed { get; set; }

        public bool IsFilled { get; set; }

        public Point StartPoint { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PathFigure"/> class.
        /// </summary>
        public PathFigure()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PathFigure"/> class.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="segments">The segments.</param>
        /// <param name="closed">if set to <c>true</c> [closed].</param>
        public PathFigure(Point start, IEnumerable<PathSegment> segments, bool closed)
        {
            // Segments are appended to the list the property already holds. A null sequence makes
            // AddRange throw.
            this.StartPoint = start;
            this.Segments.AddRange(segments);
            this.IsClosed = closed;
        }

        /// <summary>
        /// Converts the value of the current PathFigure object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current PathFigure object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y)
        {
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current PathFigure object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y, int roundDigits)
        {
            var str = new StringBuilder();
            // Output has the form "M" start, then the segments joined with no separator, then "z
            // ". For example, start (0,0) with one line to (5,0) gives "M0,0L5,0z ".
            str.Append("M" + Math.Round(this.StartPoint.X + x, roundDigits).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(this.StartPoint.Y + y, roundDigits).ToString(CultureInfo.InvariantCulture));
            str.Append(Segments.ToString(x, y, roundDigits));
            // "z " is appended to every figure. Its trailing space separates this figure from the
            // next one when a collection joins them.
            str.Append("z ");
            return str.ToString();
        }
    }
}
