/*
 * Every read path goes through Count, which adds the bytes returned to a running total and throws
 * once the total passes the cap. With a cap of 100, reads of 60 and 40 pass, and one more byte
 * fails. The bytes of the read that crosses the cap are already in the caller's buffer, but their
 * count is never returned.
 */
namespace DoomScroller.Core.Services;

/// <summary>
/// Read-only wrapper that fails with <see cref="InvalidDataException"/> once more than the cap has
/// been read, so an oversized response is never loaded whole.
/// </summary>
public sealed class SizeCappedStream : Stream
{
    private readonly Stream _inner;
    private readonly long _cap;
    private long _read;

    public SizeCappedStream(Stream inner, int cap)
    {
        _inner = inner;
        _cap = cap;
    }

    public override int Read(byte[] buffer, int offset, int count) => Count(_inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        Count(await _inner.ReadAsync(buffer, ct));

    /// <summary>
    /// The array overload is routed to the Memory overload, so each async read is counted exactly
    /// once.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    private int Count(int n)
    {
        _read += n;
        if (_read > _cap) throw new InvalidDataException($"response larger than {_cap} bytes");
        return n;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    /// <summary>
    /// Position reports the bytes read so far; it is not a seek position.
    /// </summary>
    public override long Position { get => _read; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
