/*
 * Mesh render payload of flat positions, indices and an optional texture image, reporting counts
 * for buffer sizing.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class RenderMeshData : RenderData11
    {
        public ListEx<float> Position = new ListEx<float>();
        public ListEx<int> Index = new ListEx<int>();
        public Image Texture;

        public override int GetVertexCount()
        {
            // Positions are xy pairs, so 6 floats give 3 vertices.
            return Position.Length / 2;
        }

        public override int GetIndexCount()
        {
            return Index.Length;
        }
    }
}
