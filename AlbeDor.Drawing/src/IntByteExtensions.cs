using System;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// ElementAction.GetDrawPen reads an element's transparency (an int) as a byte value.
    /// </summary>
    internal static class IntByteExtensions
    {
        /// <summary>
        /// The value narrowed to a byte, clamped to 0..255.
        /// </summary>
        public static byte ToByteValue(this int value)
        {
            return (byte)Math.Max(0, Math.Min(255, value));
        }
    }
}
