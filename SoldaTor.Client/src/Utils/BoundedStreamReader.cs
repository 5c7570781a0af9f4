using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.Client.Utils;

public static class BoundedStreamReader
{
    /// <summary>
    /// Reads the stream to its end, but stops after one byte more than <paramref name="maxBytes"/>,
    /// so a caller sees an oversized body by its length without buffering all of it.
    /// </summary>
    public static async Task<byte[]> ReadAllBytesAsync(Stream stream, long maxBytes, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        while (buffer.Length <= maxBytes)
        {
            var wanted = (int)System.Math.Min(chunk.Length, maxBytes + 1 - buffer.Length);
            var read = await stream.ReadAsync(chunk, 0, wanted, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
