/*
 * Groups four buffer objects for position, colour, line info and index data.
 */
namespace ThreeJs4Net
{
    internal sealed class StreamShareBufferObjs
    {
        internal BufferObject Position;
        internal BufferObject IColor;
        internal BufferObject LineInfo;
        internal BufferObject Index;
    }
}
