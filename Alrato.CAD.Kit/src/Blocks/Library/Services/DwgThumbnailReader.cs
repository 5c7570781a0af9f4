using System.IO;
using System.Threading;

namespace Alrato.CAD.Kit.Blocks.Library.Services
{
    /// <summary>
    /// Reads the embedded DWG thumbnail without opening AutoCAD.
    /// </summary>
    public static class DwgThumbnailReader
    {
        /// <summary>
        /// Upper bound for a thumbnail supplied by an untrusted DWG.
        /// </summary>
        public const int MaximumImageBytes = 16777216;

        /// <param name="stream">DWG file stream.</param>
        public static byte[] Read(Stream stream, CancellationToken cancellationToken = default) =>
            global::Alrato.UI.CAD.Preview.DwgThumbnailReader.Read(stream, cancellationToken);
    }
}
