using System.Collections.Generic;
using System.Text;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Encapsulates a Bézier path, which can be a simple or complex geometry.
    /// </summary>
    public sealed class PathGeometry
    {
        /// <summary>
        /// Gets or sets the geometry's fill rule.
        /// </summary>
        public FillRule FillRule
        {
            get;
            set;
        }

        public PathFigureCollection Figures
        {
            get;
            set;
        } = new PathFigureCollection();

        /// <summary>
        /// Initializes a new instance of the <see cref="PathGeometry"/> class.
        /// </summary>
        public PathGeometry()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PathGeometry"/> class.
        /// </summary>
        public PathGeometry(IEnumerable<PathFigure> figures)
        {
            // Figures are added to the collection the property already holds. A null sequence
            // makes AddRange throw.
            this.Figures.AddRange(figures);
        }

        /// <summary>
        /// Converts the value of the current PathGeometry object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current PathGeometry object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y)
        {
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current PathGeometry object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y, int roundDigits)
        {
            var str = new StringBuilder();
            // "F1" is written only for Nonzero; any other fill rule gives "F0". For example, a
            // Nonzero geometry with one figure gives "F1M0,0L5,0z ". With no figures the result is
            // just the prefix.
            str.Append((FillRule == FillRule.Nonzero ? "F1" : "F0") + Figures.ToString(x, y, roundDigits));
            return str.ToString();
        }
    }
}
