/*
 * A single draw entry pairing an object with its geometry, material and group, plus order values,
 * depth z and an optional world-matrix override.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public sealed class RenderItem
    {
        public int id;

        public Object3D _object;

        public BufferGeometry geometry;

        public Material material;

        public int groupOrder;

        public int renderOrder;

        public double z;

        public GeometryGroup group;

        public Matrix4 overrideMatrixWorld;
    }
}
