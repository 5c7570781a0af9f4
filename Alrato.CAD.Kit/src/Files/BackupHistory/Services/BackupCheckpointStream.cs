namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

/// <summary>
/// Write-only pass-through that reports each block written to the inner stream, so a checkpoint
/// hook can interrupt a backup between metadata blocks. The inner stream stays open; its owner
/// disposes it.
/// </summary>
internal sealed class BackupCheckpointStream : Stream
{
    private readonly Stream _inner;
    private readonly Action _blockWritten;

    internal BackupCheckpointStream(Stream inner, Action blockWritten)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _blockWritten = blockWritten ?? throw new ArgumentNullException(nameof(blockWritten));
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count)
    {
        _inner.Write(buffer, offset, count);
        _blockWritten();
    }

    public override void Flush() => _inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
