/*
 * BufferAttribute that describes an existing GL buffer by its integer handle, type, element size,
 * item size and count, with no array set by the constructor. Each setter returns this so that
 * calls can be chained.
 */
namespace ThreeJs4Net
{
    public class GLBufferAttribute : BufferAttribute
    {

        public int buffer;
        public int type;
        public int elementSize;
        public GLBufferAttribute(int buffer, int type, int itemSize, int elementSize, int count) : base()
        {
            name = "";
            this.buffer = buffer;
            this.type = type;
            this.itemSize = itemSize;
            this.elementSize = elementSize;
            this.count = count;
            // The version counter starts at 0 for a newly described buffer.
            version = 0;
        }
        public GLBufferAttribute setBuffer(int buffer)
        {
            this.buffer = buffer;
            return this;
        }

        public GLBufferAttribute setType(int type, int elementSize)
        {
            this.type = type;
            this.elementSize = elementSize;
            return this;
        }

        public GLBufferAttribute setItemSize(int itemSize)
        {
            this.itemSize = itemSize;
            return this;
        }
        public GLBufferAttribute setCount(int count)
        {
            this.count = count;
            return this;
        }
    }
}
