/*
 * Paces reads of an inner stream so that the bytes handed out since construction stay within a
 * bytes-per-second budget. Before each read, Wait compares the time the bytes sent so far should
 * have taken with the stopwatch, and the difference is slept synchronously or awaited
 * asynchronously. Chunk then caps the read at a quarter second's worth. Only reading is supported:
 * seeking, writing and setting the length throw, and disposing also disposes the inner stream.
 */
using System.Diagnostics;

namespace AIVideoStudio.Core.Services;

/// <summary>A read-only wrapper that hands out the inner stream's bytes at no more than bytesPerSecond.</summary>
public sealed class RateLimitedStream : Stream
{
    private readonly Stream _inner;
    private readonly long _bytesPerSecond;
    /// <summary>
    /// The clock starts at construction, so idle time before or between reads counts as credit and
    /// the next reads go without waiting.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _sent;

    public RateLimitedStream(Stream inner, long bytesPerSecond)
    {
        _inner = inner;
        // Clamped to at least 1 so neither Wait's division nor Chunk ever works with a zero or
        // negative rate.
        _bytesPerSecond = Math.Max(1, bytesPerSecond);
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Example: at 1000 bytes/s with 2500 sent after 1.5 s, due is 2.5 s and the read waits 1
        // s; a negative result means no wait.
        var delay = Wait();
        if (delay > TimeSpan.Zero) Thread.Sleep(delay);
        var read = _inner.Read(buffer, offset, Chunk(count));
        _sent += read;
        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var delay = Wait();
        if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        // The buffer is sliced so the inner read cannot return more than one chunk.
        var read = await _inner.ReadAsync(buffer[..Chunk(buffer.Length)], cancellationToken).ConfigureAwait(false);
        _sent += read;
        return read;
    }

    /// <summary>
    /// The array overload is routed through the memory overload so both get the same pacing.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>At most a quarter second's worth per read, so the pace stays even.</summary>
    private int Chunk(int count) => (int)Math.Max(1, Math.Min(count, Math.Max(1, _bytesPerSecond / 4)));

    /// <summary>How long to wait so that the bytes sent so far stay within the rate.</summary>
    private TimeSpan Wait()
    {
        var due = TimeSpan.FromSeconds((double)_sent / _bytesPerSecond);
        return due - _clock.Elapsed;
    }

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
