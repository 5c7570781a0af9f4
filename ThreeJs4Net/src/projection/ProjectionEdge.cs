/*
 * A line segment that also records the mesh it belongs to, so that projected pieces can be grouped
 * per mesh.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection
{
    public class ProjectionEdge : Line3d
    {
        /// <summary>
        /// The field is typed as object. The edge collector uses it only when it holds an Object3D.
        /// </summary>
        public object Mesh;
        
        public ProjectionEdge() : base()
        {
        }

        public ProjectionEdge(Vector3 start, Vector3 end) : base(start, end)
        {
        }

        public void CopyFrom(ProjectionEdge src)
        {
            Start = src.Start;
            End = src.End;
            Mesh = src.Mesh;
        }
    }
}
