/*
 * Three vector lists: tangents, normals and binormals.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class FrenetFrame
    {
        public ListEx<Vector3> tangents;
        public ListEx<Vector3> normals;
        public ListEx<Vector3> binormals;
    }
}
