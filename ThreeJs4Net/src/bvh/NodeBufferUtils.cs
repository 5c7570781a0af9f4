namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Node buffer format helpers (mirrors three.js uintNNArray / Float64Array flat layout).
    /// n32 = node index * 14 (offset into the uint32 view), n16 = n32 * 2 (offset into the uint16 view).
    /// </summary>
    public static class NodeBufferUtils
    {
        public static bool IsLeaf(int n16, Uint16Array uint16Array)
        {
            // The top uint16 of word 13 is 0xFFFF only for leaves; inner nodes store the split
            // axis in that word.
            return uint16Array[n16 + 27] == 0xFFFF;
        }

        public static uint GetOffset(int n32, Uint32Array uint32Array)
        {
            return uint32Array[n32 + 12];
        }

        public static ushort GetCount(int n16, Uint16Array uint16Array)
        {
            // For a leaf, the low uint16 of word 13 holds the triangle count.
            return uint16Array[n16 + 26];
        }

        public static int LeftNode(int n32)
        {
            // The left child always follows its parent directly, one node (14 words) later.
            return n32 + 14;
        }

        public static int RightNode(int n32, Uint32Array uint32Array)
        {
            uint offset = uint32Array[n32 + 12];
            // Word 12 counts nodes, so it is scaled by the 14-word stride; an offset of 3 from n32
            // = 0 gives 42.
            return (int)(n32 + offset * 14u);
        }

        public static uint SplitAxis(int n32, Uint32Array uint32Array)
        {
            return uint32Array[n32 + 13];
        }

        public static void ReadBounds(int n32, Float64Array doubleArray, double[] target)
        {
            // Doubles are twice as wide as uint32s, so the double index is n32 / 2.
            int i32 = n32 >> 1;
            for (int i = 0; i < 6; i++)
                target[i] = doubleArray[i32 + i];
        }

        /// <summary>
        /// Reinterpret a raw node buffer as typed views (like new Float64Array(buffer), etc. in TS).
        /// </summary>
        public static void GetViews(byte[] buffer, out Float64Array f64, out Uint32Array u32, out Uint16Array u16)
        {
            // The three views read the same bytes; a change through one shows in the others.
            f64 = new Float64Array(buffer);
            u32 = new Uint32Array(buffer);
            u16 = new Uint16Array(buffer);
        }
    }
}
