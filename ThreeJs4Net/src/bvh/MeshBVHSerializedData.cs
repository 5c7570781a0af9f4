/*
 * Holds a serialized BVH: a format version defaulting to 1, raw root node buffers, triangle
 * indices and an optional indirect buffer.
 */
using System;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Serialized BVH data structure
    /// </summary>
    public class MeshBVHSerializedData
    {
        public int Version { get; set; } = 1;
        public byte[][] Roots { get; set; }
        public int[] Index { get; set; }
        public Uint32Array IndirectBuffer { get; set; }
    }
}
