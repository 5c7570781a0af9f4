/*
 * Flattens a single-root MeshBVH into arrays sized for square GPU textures. Node bounds and node
 * contents go into separate arrays, and vertex positions and triangle indices are copied alongside
 * them. UpdateFrom is the only entry point, and it rewrites all six fields on each call.
 */
using System;

namespace ThreeJs4Net.bvh
{
    // GPU 上传结构定义（对应 three.js 的 MeshBVHUniformStruct）
    // 结构拆分为 BoundsData（节点 AABB）、ContentsData（元数据）、
    // PositionData（顶点坐标）、IndexData（三角索引）后传 GPU。
    // 现在可直接对接任何需要 float[] + 尺寸元数据的 GPU 管线。
    public class MeshBVHUniformStruct
    {
        public float[] BoundsData;
        public int     BoundsDimension;   // 2 * ceil(sqrt(nodeCount / 2))
        public uint[]  ContentsData;
        public int     ContentsDimension; // ceil(sqrt(nodeCount))
        public float[] PositionData;      // 三角顶点坐标 (xyzxyzxyz)
        public uint[]  IndexData;         // 三角顶点索引 (mapped to PositionData)

        // 更新纹理数据。
        public void UpdateFrom(MeshBVH bvh)
        {
            // A BVH with zero roots or with more than one root is rejected before any field is
            // touched.
            if (bvh._roots == null || bvh._roots.Length != 1)
                throw new InvalidOperationException("MeshBVHUniformStruct: only single-root BVH supported.");
            BvhToTextures(bvh);
            BuildPositionData(bvh);
            BuildIndexData(bvh);
        }

        private void BvhToTextures(MeshBVH bvh)
        {
            var arrayBuffer = bvh._roots[0];
            NodeBufferUtils.GetViews(arrayBuffer, out var floatArray, out var uint32Array, out var uint16Array);

            // Each node takes 56 bytes, which is 14 uint32 slots or 7 doubles.
            var nodeCount = arrayBuffer.Length / 56;
            // Each node needs two RGBA texels (8 floats). The width is kept even, so a node's
            // texel pair never wraps across a row. For example, 5 nodes gives 2 * ceil(1.58) = 4,
            // so 16 texels hold up to 8 nodes.
            BoundsDimension = 2 * (int)Math.Ceiling(Math.Sqrt(nodeCount / 2.0));
            var boundsData = new float[4 * BoundsDimension * BoundsDimension];
            // Each node takes two uints here, so a width of ceil(sqrt(n)) gives at least n slots.
            // For example, 5 nodes gives 3 * 3 = 9 slots.
            ContentsDimension = (int)Math.Ceiling(Math.Sqrt(nodeCount));
            var contentsData = new uint[2 * ContentsDimension * ContentsDimension];

            for (int node = 0; node < nodeCount; node++)
            {
                // Offsets into the three views of one node. For node 1, n32 = 14, n16 = 28 and n8
                // = 7, because each double spans two uint32s.
                int n32 = node * 14;
                int n16 = n32 * 2;
                int n8 = n32 >> 1;
                for (int t = 0; t < 3; t++)
                {
                    // The min xyz go into the first texel and the max xyz into the second; each w
                    // component stays 0.
                    boundsData[8 * node + t] = (float)floatArray[n8 + t];
                    boundsData[8 * node + 4 + t] = (float)floatArray[n8 + 3 + t];
                }
                if (NodeBufferUtils.IsLeaf(n16, uint16Array))
                {
                    uint count = NodeBufferUtils.GetCount(n16, uint16Array);
                    uint offset = NodeBufferUtils.GetOffset(n32, uint32Array);
                    // The upper 16 bits hold 0xffff as the leaf marker and the lower 16 bits hold
                    // the primitive count, which fits because GetCount returns a ushort.
                    contentsData[node * 2] = 0xffffu << 16 | count;
                    contentsData[node * 2 + 1] = offset;
                }
                else
                {
                    // This is the raw value stored in the node, in node units relative to this
                    // node (RightNode multiplies it by 14), and it is not converted to an absolute
                    // index.
                    uint rightNodeOffset = uint32Array[n32 + 12];
                    uint splitAxis = NodeBufferUtils.SplitAxis(n32, uint32Array);
                    contentsData[node * 2] = splitAxis;
                    contentsData[node * 2 + 1] = rightNodeOffset;
                }
            }

            BoundsData = boundsData;
            ContentsData = contentsData;
        }

        private void BuildPositionData(MeshBVH bvh)
        {
            // bvh.Positions 是 double[]，转为 GPU 可用的 float[]（3D 纹理/顶点缓冲上传用）
            PositionData = Array.ConvertAll(bvh.Positions, v => (float)v);
        }

        private void BuildIndexData(MeshBVH bvh)
        {
            int count = bvh.TriangleCount;
            IndexData = new uint[count * 3];
            var index = bvh.Index;
            var indirect = bvh._indirectBuffer;
            for (int i = 0; i < count; i++)
            {
                // The indirect buffer maps output slot i to the original triangle ti. For example,
                // indirect[0] = 4 gives baseIdx 12.
                int ti = indirect != null ? (int)indirect[i] : i;
                int baseIdx = ti * 3;
                if (index != null)
                {
                    IndexData[i * 3 + 0] = (uint)index[baseIdx];
                    IndexData[i * 3 + 1] = (uint)index[baseIdx + 1];
                    IndexData[i * 3 + 2] = (uint)index[baseIdx + 2];
                }
                else
                {
                    // Non-indexed geometry uses three consecutive vertices per triangle, so
                    // triangle 4 becomes 12, 13 and 14.
                    IndexData[i * 3 + 0] = (uint)baseIdx;
                    IndexData[i * 3 + 1] = (uint)(baseIdx + 1);
                    IndexData[i * 3 + 2] = (uint)(baseIdx + 2);
                }
            }
        }
    }
}
