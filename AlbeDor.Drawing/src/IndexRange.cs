/*
 * A span of items given by its first index and count.
 */
namespace AlbeDor.Drawing
{
    public struct IndexRange
    {
        public int Start;
        public int Count;
    }
}
