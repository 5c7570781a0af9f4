/*
 * Buffer attribute over byte data, exposing the array as byte[] both through array and through the
 * uint8Array field.
 */
namespace ThreeJs4Net
{
    public class Uint8BufferAttribute : BufferAttribute
    {
        public byte[] uint8Array;
        public new byte[] array => (byte[])arrObj;

        public Uint8BufferAttribute() : base((byte[])null, 0, false) { }
        public Uint8BufferAttribute(int length, int itemSize, bool normalized = false) : base(new byte[length], itemSize, normalized)
        {
            uint8Array = (byte[])arrObj;
        }
        public Uint8BufferAttribute(byte[] array, int itemSize, bool normalized = false) : base(array, itemSize, normalized)
        {
            uint8Array = (byte[])arrObj;
        }
        public override BufferAttribute clone()
        {
            // The parameterless constructor leaves uint8Array null, so it is re-read after Copy
            // from whatever arrObj then holds.
            var res = new Uint8BufferAttribute();
            res.Copy(this);
            res.uint8Array = (byte[])res.arrObj;
            return res;
        }
    }
}
