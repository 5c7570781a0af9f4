using System;
using System.IO;
using System.Threading;

namespace DwgPreview.AlbeDor;

/// <summary>
/// Read-only file stream that checks the cancellation token before every read, so a long copy,
/// hash or parse stops between blocks.
/// </summary>
internal sealed class CancellableReadStream : Stream
{
    private readonly FileStream inner;
    private readonly CancellationToken cancellationToken;

    internal CancellableReadStream(string path, FileShare share, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        inner = new FileStream(path, FileMode.Open, FileAccess.Read, share);
        this.cancellationToken = cancellationToken;
    }

    public override bool CanRead => true;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return inner.Read(buffer, offset, count);
    }

    public override int ReadByte()
    {
        cancellationToken.ThrowIfCancellationRequested();
        return inner.ReadByte();
    }

    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
