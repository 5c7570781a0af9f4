// Stand-in for ACadSharp's DwgReader (not served). It does NOT read DWG: the binary DWG format
// (versioned, compressed, encrypted sections) would outgrow everything its callers need, so Read()
// refuses every file with a clear error. Save the drawing as ASCII DXF and open that instead.
using System;
using System.IO;

namespace ACadSharp.IO
{
    public sealed class DwgReader : IDisposable
    {
        private readonly Stream stream;

        public DwgReader(Stream stream, NotificationEventHandler notification = null)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>Always throws <see cref="NotSupportedException"/>.</summary>
        public CadDocument Read()
        {
            // The first six bytes name the DWG version (e.g. AC1032); they only make the message clearer.
            var head = new byte[6];
            int count = stream.Read(head, 0, head.Length);
            string version = System.Text.Encoding.ASCII.GetString(head, 0, Math.Max(0, count));
            throw new NotSupportedException(
                "DWG files cannot be read: this build's ACadSharp is a stand-in that reads ASCII DXF only" +
                (version.StartsWith("AC", StringComparison.Ordinal) ? " (file version " + version + ")" : "") +
                ". Save the drawing as DXF and open the .dxf file.");
        }

        /// <summary>The stream stays open: it belongs to the caller.</summary>
        public void Dispose()
        {
        }
    }
}
