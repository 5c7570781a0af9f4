/*
 * Selects the spatial index structure: R-tree or quadtree.
 */
namespace AlbeDor.MathLib
{
    public enum SpatialIndexKind
    {
        RTree,
        QuadTree,
    }
}
