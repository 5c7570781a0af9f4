/*
 * A plain mutable start-and-count pair with no logic or validation.
 */
namespace ThreeJs4Net.bvh
{
    public class GeometryRange
    {
        public int Start { get; set; }

        public int Count { get; set; }
    }
}
