/*
 * Buffer attribute over 32-bit integer data; it takes int or uint arrays, or a count.
 */
namespace ThreeJs4Net
{
    public class Uint32BufferAttribute : BufferAttribute
    {
        public Uint32BufferAttribute(int[] array = null, int itemSize = 0, bool normalized = false) : base(array, itemSize, normalized) { }
        public Uint32BufferAttribute(uint[] array = null, int itemSize = 0, bool normalized = false) : base(array, itemSize, normalized) { }
        /// <summary>
        /// Allocates a zero-filled int array of count items, and a negative count throws.
        /// </summary>
        public Uint32BufferAttribute(int count, int itemSize = 0, bool normalized = false) : this(new int[count], itemSize, normalized) { }
    }
}
