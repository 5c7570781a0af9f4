/*
 * Wraps a ushort array as a buffer attribute, forwarding every argument.
 */
namespace ThreeJs4Net
{
    public class Uint16BufferAttribute : BufferAttribute
    {
        public Uint16BufferAttribute(ushort[] array, int itemSize, bool normalized = false) : base(array, itemSize, normalized)
        {
        }
    }
}
