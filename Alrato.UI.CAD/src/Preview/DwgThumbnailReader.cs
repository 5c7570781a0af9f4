/*
 * Extracts the preview image embedded in a DWG file from a readable, seekable stream. Read checks
 * the version tag, follows the preview address in the file header to a sentinel-marked block,
 * scans its image descriptors, and copies out one image. A code-2 image goes through WrapDib,
 * which prepends a bitmap file header. Read returns null when there is no preview or no code-2 or
 * code-6 image, and throws InvalidDataException for malformed or out-of-range data.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;

namespace Alrato.UI.CAD.Preview;

public static class DwgThumbnailReader
{
    private static readonly byte[] StartSentinel =
    {
        0x1F,0x25,0x6D,0x07,0xD4,0x36,0x28,0x28,0x9D,0x57,0xCA,0x3F,0x9D,0x44,0x10,0x2B
    };
    /// <summary>
    /// Upper limit for one image, 16 MiB, which also keeps the later cast of the size to int in
    /// range.
    /// </summary>
    public const int MaximumImageBytes = 16 * 1024 * 1024;
    private const int PreviewAddressOffset = 13;
    private const int BitmapFileHeaderSize = 14;
    private const int BitmapInfoHeaderSize = 40;
    private const int DescriptorSize = 9;

    public static byte[]? Read(Stream stream, CancellationToken cancellationToken = default)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        if (!stream.CanRead || !stream.CanSeek) throw new ArgumentException("需要可读取、可定位的流。", nameof(stream));
        cancellationToken.ThrowIfCancellationRequested();
        // The 4-byte preview address at offset 13 must be fully present, so the stream needs at
        // least 17 bytes.
        if (stream.Length < PreviewAddressOffset + 4) throw Invalid();

        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        stream.Position = 0;
        bool compatibleVersion = Encoding.ASCII.GetString(reader.ReadBytes(6)) is "AC1012" or "AC1014" or "AC1015"
            or "AC1018" or "AC1021" or "AC1024" or "AC1027" or "AC1032";
        if (!compatibleVersion) throw new InvalidDataException("DWG 版本不支持缩略图提取。");

        stream.Position = PreviewAddressOffset;
        // Read little-endian, as with all BinaryReader integers; zero means the file has no
        // preview block.
        long previewAddress = reader.ReadUInt32();
        if (previewAddress == 0) return null;
        // Requires room for the sentinel (16 bytes), the payload length (4 bytes) and the image
        // count (1 byte).
        RequireRange(previewAddress, StartSentinel.Length + 4 + 1, stream.Length);

        stream.Position = previewAddress;
        if (!reader.ReadBytes(StartSentinel.Length).SequenceEqual(StartSentinel)) throw Invalid();
        uint payloadLength = reader.ReadUInt32();
        byte overallCount = reader.ReadByte();
        long descriptorEnd = stream.Position + overallCount * DescriptorSize;
        // Each descriptor is 9 bytes: an image code, a 4-byte address and a 4-byte size. Three
        // images need 27 bytes.
        RequireRange(stream.Position, overallCount * DescriptorSize, stream.Length);
        if (payloadLength < 1 + overallCount * DescriptorSize) throw Invalid();
        // Images must end by the end of the payload, with that end clamped to the stream length.
        long previewEnd = Math.Min(stream.Length, previewAddress + StartSentinel.Length + 4L + payloadLength);

        ValueTuple<byte,long,int>? selected = null;
        for (int index = 0; index < overallCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte imageCode = reader.ReadByte();
            long address = reader.ReadUInt32();
            long size = reader.ReadUInt32();
            // Only codes 2 and 6 are considered; other entries are skipped without range checks.
            if (imageCode is not (2 or 6)) continue;
            if (address < descriptorEnd || size < 1 || size > MaximumImageBytes) throw Invalid();
            RequireRange(address, size, previewEnd);
            // A code-6 entry replaces a code-2 choice, and a later code-6 entry replaces an
            // earlier one. Among code-2 entries, the first one is kept.
            if (selected == null || imageCode == 6) selected = (imageCode, address, checked((int)size));
        }
        if (selected == null) return null;

        stream.Position = selected.Value.Item2;
        byte[] bytes = reader.ReadBytes(selected.Value.Item3);
        // ReadBytes returns fewer bytes at the end of the stream, so a short result means the
        // image runs past the data.
        if (bytes.Length != selected.Value.Item3) throw Invalid();
        cancellationToken.ThrowIfCancellationRequested();
        return selected.Value.Item1 == 6 ? bytes : WrapDib(bytes);
    }

    private static byte[] WrapDib(byte[] dib)
    {
        if (dib.Length < BitmapInfoHeaderSize) throw Invalid();
        // Reads the header size, bits per pixel, compression and colours-used fields at their
        // fixed offsets in the 40-byte info header.
        uint headerSize = BitConverter.ToUInt32(dib, 0);
        ushort bitsPerPixel = BitConverter.ToUInt16(dib, 14);
        uint compression = BitConverter.ToUInt32(dib, 16);
        uint colorsUsed = BitConverter.ToUInt32(dib, 32);
        if (headerSize < BitmapInfoHeaderSize || headerSize > dib.Length ||
            bitsPerPixel is not (1 or 4 or 8 or 16 or 24 or 32) ||
            compression is not (0 or 3)) throw Invalid();

        // Example: 8 bpp with colours-used 0 means 256 palette entries, so the pixels start at 14
        // + 40 + 256 * 4 = 1078. A 24 bpp image with no palette starts at 54.
        uint colorCount = colorsUsed != 0 ? colorsUsed : bitsPerPixel <= 8 ? (uint)(1 << bitsPerPixel) : 0U;
        if (bitsPerPixel <= 8 && colorCount > (uint)(1 << bitsPerPixel)) throw Invalid();
        // Three 4-byte colour masks follow a 40-byte header when compression is 3.
        int maskBytes = headerSize == BitmapInfoHeaderSize && compression == 3 ? 12 : 0;
        long pixelOffset = BitmapFileHeaderSize + headerSize + maskBytes + colorCount * 4L;
        // The pixel offset must fall inside the file being built.
        if (pixelOffset >= dib.Length + BitmapFileHeaderSize) throw Invalid();

        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        // Writes the bitmap file header: the two-byte signature, the total size, a zero reserved
        // field and the pixel offset. The unchanged DIB follows it.
        writer.Write((ushort)0x4D42);
        writer.Write(dib.Length + BitmapFileHeaderSize);
        writer.Write(0);
        writer.Write((int)pixelOffset);
        writer.Write(dib);
        return output.ToArray();
    }

    private static void RequireRange(long address, long count, long length)
    {
        // Written as count > length - address so no sum can overflow. An address equal to length
        // with a count of 0 passes.
        if (address < 0 || count < 0 || address > length || count > length - address) throw Invalid();
    }

    private static InvalidDataException Invalid() => new("DWG 缩略图结构损坏、越界或过大。");
}
