/*
 * Turns the 16 random bytes of a new Guid into a fixed-length string of digits and uppercase
 * letters. NewGuid8 through NewGuid20 choose the length. NewGuidToC32 splits the bytes into four
 * 32-bit words and has Uint32ToC36 render each one as a quarter of that length in base-36 digits.
 */
namespace AlbeDor.WebCore
{
    using System;

    /// <summary>
    /// A short unique identifier.
    /// </summary>
    internal struct ShortGuid
    {

        #region STATIC METHODS

        public static string NewGuid8()
        {
            return NewGuidToC32(8);
        }
        public static string NewGuid12()
        {
            return NewGuidToC32(12);
        }
        public static string NewGuid16()
        {
            return NewGuidToC32(16);
        }
        public static string NewGuid20()
        {
            return NewGuidToC32(20);
        }

        /// <summary>
        /// Each of the four words fills c36Count / 4 characters, so 8 gives two per word and 20
        /// gives five. A count not divisible by 4 would leave the trailing characters as '\0'; the
        /// callers pass 8, 12, 16 and 20.
        /// </summary>
        private static string NewGuidToC32(int c36Count)
        {
            var bytes = Guid.NewGuid().ToByteArray();
            var resultChars = new char[c36Count];
            // convert bytes 4 by 4 into chars [0..9,A..Z]
            var charPerUint32 = c36Count / 4;
            for (int i = 0; i < bytes.Length; i += 4)
            {
                var offsetPtr = i / 4;
                var chars = Uint32ToC36(BitConverter.ToUInt32(bytes, i), charPerUint32);
                for (int n = 0; n < charPerUint32; n++)
                {
                    // Word k fills the slots from k × charPerUint32 onward, so the words never
                    // overlap.
                    resultChars[offsetPtr * charPerUint32 + n] = chars[n];
                }
            }

            return new string(resultChars);
        }
        /// <summary>
        /// Maps the 32-bit value proportionally onto 0 to 36^charCount−1 by dividing by 2^32 /
        /// 36^charCount, then writes that index as base-36 digits, lowest digit first. Example with
        /// charCount 2: 2^32 / 1296 ≈ 3314010.3, so 0xFFFFFFFF gives index 1295, written "ZZ", and
        /// 0 gives "00".
        /// </summary>
        private static char[] Uint32ToC36(uint data, int charCount)
        {
            var gap4Bytes = (double)(1L << 32);
            var gapPerNear = gap4Bytes / Math.Pow(36, charCount);
            // The scaling keeps the high bits and drops the low ones, so each word gives at most
            // 36^charCount distinct results.
            var maxIndex = (uint)(data / gapPerNear);
            var chars = new char[charCount];
            for (int i = 0; i < charCount; i++)
            {
                var digit = maxIndex % 36;
                // Digits 0–9 map to '0'–'9' and 10–35 map to 'A'–'Z'.
                if (digit < 10)
                {
                    chars[i] = (char)(digit + '0');
                }
                else
                {
                    chars[i] = (char)(digit - 10 + 'A');
                }
                maxIndex = maxIndex / 36;
            }
            return chars;
        }
        #endregion
    }
}
