// Stand-in for Brotli.NET's BrotliStream; not the real package. Hands on to BrotliSharpLib's
// managed BrotliStream.
using System.IO;
using System.IO.Compression;

namespace Brotli
{
    public class BrotliStream : BrotliSharpLib.BrotliStream
    {
        public BrotliStream(Stream baseStream, CompressionMode mode)
            : base(baseStream, mode)
        {
        }

        public BrotliStream(Stream baseStream, CompressionMode mode, bool leaveOpen)
            : base(baseStream, mode, leaveOpen)
        {
        }
    }
}
