/*
 * Holds the two edge sets a projection yields: visible and hidden edges.
 */
namespace ThreeJs4Net.projection
{
    public class ProjectionResult
    {
        public EdgeSet VisibleEdges { get; } = new EdgeSet();
        public EdgeSet HiddenEdges { get; } = new EdgeSet();
    }
}
