/*
 * Packs the low 24 bits of an id into a color's red, green and blue channels, and reads them back
 * from RGBA bytes.
 */
using System.Runtime.CompilerServices;
using AlbeDor.MathLib;
using System.Collections.Concurrent;

namespace ThreeJs4Net.projection;

public static class IdCodec
{
    public static void EncodeId(int id, Vector4 target)
    {
        // Id 70000 (0x011170) becomes 112/255, 17/255 and 1/255; alpha 1 marks the pixel as
        // covered.
        target.X = (id & 0xFF) / 255.0f;
        target.Y = ((id >> 8) & 0xFF) / 255.0f;
        target.Z = ((id >> 16) & 0xFF) / 255.0f;
        target.W = 1;
    }

    public static int DecodeId(byte[] buffer, int index)
    {
        return buffer[index] | (buffer[index + 1] << 8) | (buffer[index + 2] << 16);
    }
}
