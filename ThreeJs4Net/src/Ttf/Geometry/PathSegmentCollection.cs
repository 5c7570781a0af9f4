using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ThreeJs4Net.Ttf.Geometry
{
    /// <summary>
    /// Represents an ordered collection of <see cref="PathSegment"/> objects.
    /// </summary>
    public class PathSegmentCollection : List<PathSegment>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PathSegmentCollection"/> class.
        /// </summary>
        public PathSegmentCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PathSegmentCollection"/> class.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public PathSegmentCollection(IEnumerable<PathSegment> collection) : base(collection)
        {
        }

        /// <summary>
        /// Converts the value of the current PathSegmentCollection object to its equivalent string representation.
        /// </summary>
        public override string ToString()
        {
            return ToString(0, 0);
        }

        /// <summary>
        /// Converts the value of the current PathSegmentCollection object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y)
        {
            return ToString(x, y, 2);
        }

        /// <summary>
        /// Converts the value of the current PathSegmentCollection object to its equivalent string representation.
        /// </summary>
        public string ToString(double x, double y, int roundDigits)
        {
            var str = new StringBuilder();
            // Segments are joined with no separator. Each segment's text starts with its command
            // letter (L, Q, C), which keeps them apart. An empty collection gives "".
            foreach (var child in this)
            {
                // All segments get the same offset, so they stay aligned with the figure's shifted
                // start point.
                str.Append(child.ToString(x, y, roundDigits));
            }
            return str.ToString();
        }
    }
}
