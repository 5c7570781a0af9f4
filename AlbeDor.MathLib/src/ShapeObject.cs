using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// A polygon with holes, its points in the XY plane (Z kept as each point's ZValue), plus
    /// free-form properties.
    /// </summary>
    public class ShapeObject
    {
        public ListEx<Vector23D> Points { get; set; }
        public ListEx<ListEx<Vector23D>> Holes { get; set; }
        public JsObj<object> ExtProps { get; } = new JsObj<object>();

        /// <summary>
        /// The lists are kept by reference; a null holes list becomes an empty one.
        /// </summary>
        public ShapeObject(ListEx<Vector23D> points, ListEx<ListEx<Vector23D>> holes = null)
        {
            Points = points ?? new ListEx<Vector23D>();
            Holes = holes ?? new ListEx<ListEx<Vector23D>>();
        }

        /// <summary>
        /// Copies the points and holes (each point cloned, height kept); the property entries are
        /// copied into a new table, their values shared.
        /// </summary>
        public ShapeObject Clone()
        {
            var clone = new ShapeObject(
                Points.Select(p => (Vector23D)p.Clone()).ToListEx(),
                Holes.Select(h => h.Select(p => (Vector23D)p.Clone()).ToListEx()).ToListEx());
            foreach (var kv in ExtProps)
                clone.ExtProps[kv.Key] = kv.Value;
            return clone;
        }

        /// <summary>
        /// True when every point of other lies inside or on this shape's outline (holes are not
        /// considered).
        /// </summary>
        public bool ContainShape(ShapeObject other)
        {
            var outline = Points.Cast<Vector2>().ToArray();
            return other.Points.All(p => PointInOrOn(p, outline));
        }

        private static bool PointInOrOn(Vector2 p, Vector2[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if (MathEx.GetPointIsInLine(p, a, b, 1e-9)) return true;
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
