/*
 * Converts between doubles and IEEE 754 half-precision (16-bit) bit patterns using lookup tables
 * built once, when the class is initialized. toHalfFloat reads the value's float32 bits, picks
 * base and shift entries by the 9-bit sign and exponent, and adds the shifted mantissa.
 * fromHalfFloat picks mantissa, offset and exponent entries by the half's 6-bit sign and exponent,
 * adds them, and reads the sum as a float32.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public static class HalfUtils
    {
        public class table
        {
            public float[] floatView;
            public uint[] uint32View;
            public uint[] baseTable;
            public uint[] shiftTable;
            public uint[] mantissaTable;
            public uint[] exponentTable;
            public uint[] offsetTable;
        }

        static readonly table _tables = _generateTables();

        static table _generateTables()
        {
            // float32 to float16 helpers

            float[] floatView = new float[1];
            uint[] uint32View = new uint[1];

            uint[] baseTable = new uint[512];
            uint[] shiftTable = new uint[512];

            // For each float32 biased exponent i, e is the unbiased exponent; index i | 0x100 is
            // the same exponent with the sign bit set, for negative values.
            for (int i = 0; i < 256; ++i)
            {
                int e = i - 127;
                {
                    // Exponents below −27 are too small even for a half subnormal and become
                    // signed zero, because a shift of 24 discards the whole 23-bit mantissa.
                    if (e < -27)
                    {
                        baseTable[i] = 0x0000;
                        baseTable[i | 0x100] = 0x8000;
                        shiftTable[i] = 24;
                        shiftTable[i | 0x100] = 24;
                    }
                    else if (e < -14)
                    {
                        // Exponents −27 to −15 become half subnormals: the base holds the implicit
                        // leading bit moved into place, and the shift drops the low mantissa bits.
                        baseTable[i] = (uint)(0x0400 >> -e - 14);
                        baseTable[i | 0x100] = (uint)((0x0400 >> -e - 14) | 0x8000);
                        shiftTable[i] = (uint)(-e - 1);
                        shiftTable[i | 0x100] = (uint)(-e - 1);
                    }
                    else if (e <= 15)
                    {
                        // Exponents −14 to 15 fit the half's normal range: the rebiased exponent
                        // goes into bits 10 to 14, and shifting by 13 cuts the mantissa from 23 to
                        // 10 bits.
                        baseTable[i] = (uint)((e + 15) << 10);
                        baseTable[i | 0x100] = (uint)(((e + 15) << 10) | 0x8000);
                        shiftTable[i] = 13;
                        shiftTable[i | 0x100] = 13;
                    }
                    else if (e < 128)
                    {
                        // Larger finite exponents overflow to signed infinity.
                        baseTable[i] = 0x7c00;
                        baseTable[i | 0x100] = 0xfc00;
                        shiftTable[i] = 24;
                        shiftTable[i | 0x100] = 24;
                    }
                    else
                    {
                        // e = 128, infinity or NaN, keeps the mantissa bits through a shift of 13,
                        // so NaN stays NaN.
                        baseTable[i] = 0x7c00;
                        baseTable[i | 0x100] = 0xfc00;
                        shiftTable[i] = 13;
                        shiftTable[i | 0x100] = 13;
                    }
                }
            }

            // float16 to float32 helpers

            var mantissaTable = new uint[2048];
            var exponentTable = new uint[64];
            var offsetTable = new uint[64];

            for (int i = 1; i < 1024; ++i)
            {
                {
                    // Subnormal half mantissas are normalized: each shift until the hidden bit
                    // appears lowers the exponent, which is then rebiased for float32.
                    int m = i << 13;    // zero pad mantissa bits
                    int e = 0;          // zero exponent

                    // normalized
                    while ((m & 0x00800000) == 0)
                    { // the hidden bit

                        m <<= 1;
                        e -= 0x00800000;    // decrement exponent

                    }

                    m &= ~0x00800000;   // clear hidden bit
                    e += 0x38800000;    // adjust bias
                    mantissaTable[i] = (uint)(m | e);
                }
            }

            for (int i = 1024; i < 2048; ++i)
            {
                {
                    // Entries from 1024 on serve normal halves: the 10-bit mantissa moves to the
                    // top of float32's mantissa, plus the exponent rebias.
                    mantissaTable[i] = (uint)(0x38000000 + ((i - 1024) << 13));
                }
            }

            for (int i = 1; i < 31; ++i)
            {
                {
                    exponentTable[i] = (uint)(i << 23);
                }
            }

            // Entries 31 and 63 map the all-ones half exponent to float32 infinity or NaN, and
            // entries from 32 on carry the sign bit.
            exponentTable[31] = 0x47800000;
            exponentTable[32] = 0x80000000;

            for (int i = 33; i < 63; ++i)
            {
                {
                    exponentTable[i] = (uint)(0x80000000 + ((i - 32) << 23));
                }
            }

            exponentTable[63] = 0xc7800000;

            // offsetTable sends exponents 0 and 32 (zero or subnormal, either sign) to the
            // subnormal part of mantissaTable and all others to the normal part at 1024.
            for (int i = 1; i < 64; ++i)
            {
                if (i != 32)
                {
                    {
                        offsetTable[i] = 1024;
                    }
                }
            }

            return new table
            {
                floatView = floatView,
                uint32View = uint32View,
                baseTable = baseTable,
                shiftTable = shiftTable,
                mantissaTable = mantissaTable,
                exponentTable = exponentTable,
                offsetTable = offsetTable
            };
        }
        public static ushort toHalfFloat(double value)
        {
            // 65504 is the largest finite half; a larger magnitude triggers a warning and is
            // clamped to it.
            if (Math.Abs(value) > 65504) console.warn(new object[] { "THREE.DataMathEx.toHalfFloat(): Value out of range." });

            uint floatView = BitConverter.ToUInt32(BitConverter.GetBytes((float)MathEx.Clamp(value, -65504, 65504)), 0);
            // Example: 1.0 has float32 bits 0x3F800000, so b = 127 and e = 0; the base is 15 << 10
            // = 0x3C00, and the zero mantissa leaves 0x3C00.
            uint b = (floatView >> 23) & 0x1ff;
            return Convert.ToUInt16(_tables.baseTable[(int)b] + ((floatView & 0x007fffff) >> (int)_tables.shiftTable[(int)b]));
        }

        public static float fromHalfFloat(ushort val)
        {
            // Example: 0x3C00 gives exponent 15 and offset 1024, so mantissaTable[1024] =
            // 0x38000000 plus exponentTable[15] = 0x07800000 sum to 0x3F800000, which is 1.0.
            int exponent = (val >> 10);
            return BitConverter.ToSingle(BitConverter.GetBytes(_tables.mantissaTable[_tables.offsetTable[exponent] + (val & 0x3ff)] + _tables.exponentTable[exponent]), 0);
        }
    }
}
