// Stand-in of the client's API server (not the real server): draws a captcha code as a small
// grayscale PNG (dark digits on white) with a 3x5 pixel font.
using System.IO.Compression;

namespace ApiServer;

internal static class CaptchaImage
{
    private const int Scale = 6;

    private static readonly string[] Font =
    {
        "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"
    };

    public static byte[] Draw(string digits)
    {
        int width = (digits.Length * 4 + 1) * Scale;
        int height = 7 * Scale;
        var raw = new byte[height * (width + 1)];
        for (int y = 0; y < height; y++)
        {
            int row = y * (width + 1);
            for (int x = 0; x < width; x++)
            {
                raw[row + 1 + x] = 255;
                int cellX = x / Scale - 1, cellY = y / Scale - 1;
                if (cellX < 0 || cellY < 0 || cellY > 4 || cellX % 4 == 3) continue;
                int index = cellX / 4;
                if (index < digits.Length && Font[digits[index] - '0'][cellY * 3 + cellX % 4] == '1')
                    raw[row + 1 + x] = 32;
            }
        }

        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var header = new byte[13];
        WriteBigEndian(header, 0, (uint)width);
        WriteBigEndian(header, 4, (uint)height);
        header[8] = 8; // bit depth; colour type 0 (grayscale), default compression, filter and interlace
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", Zlib(raw));
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        using (var deflate = new DeflateStream(output, CompressionMode.Compress, leaveOpen: true))
            deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var value in data)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }
        var adler = new byte[4];
        WriteBigEndian(adler, 0, (b << 16) | a);
        output.Write(adler, 0, 4);
        return output.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var chunk = new byte[8 + data.Length];
        WriteBigEndian(chunk, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) chunk[4 + i] = (byte)type[i];
        Buffer.BlockCopy(data, 0, chunk, 8, data.Length);
        stream.Write(chunk, 0, chunk.Length);
        var crc = new byte[4];
        WriteBigEndian(crc, 0, Crc32(chunk, 4, chunk.Length - 4));
        stream.Write(crc, 0, 4);
    }

    private static uint Crc32(byte[] data, int offset, int count)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = offset; i < offset + count; i++)
        {
            crc ^= data[i];
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }
}
