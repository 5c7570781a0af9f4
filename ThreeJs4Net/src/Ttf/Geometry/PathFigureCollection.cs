using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Represents an ordered collection of <see cref="PathFigure"/> objects.
    /// </summary>
    public class PathFigureCollection : List<PathFigure>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PathFigureCollection"/> class.
        /// </summary>
        public PathFigureCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PathFigureCollection"/> class.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public PathFigureCollection(IEnumerable<PathFigure> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// Converts the value of the current PathFigureCollection object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            // The default form uses no offset and two decimal places.
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current PathFigureCollection object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y)
        {
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current PathFigureCollection object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y, int roundDigits)
        {
            var str = new StringBuilder();
            // Figures are written in list order with nothing between them, so each figure's
            // trailing "z " is the only delimiter. An empty collection gives "".
            foreach (var child in this)
            {
                // Every figure gets the same offset, so the whole shape moves as one.
                str.Append(child.ToString(x, y, roundDigits));
            }
            return str.ToString();
        }
    }
}
