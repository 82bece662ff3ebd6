/*
 * Turns WASAPI capture packets into pooled byte packets and tracks their continuity. Read copies
 * the mapped packet into a rented array and releases the mapping. The CapturedPacket it returns
 * owns that array until disposed. CapturePositionTracker compares device positions to find skipped
 * or regressed frames, PacketSequenceEvidence counts reorders and gaps in sequence numbers, and
 * BoundedAudioQueue limits queued packets by count and total bytes.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Talvotia.Core.Audio;

/// <summary>
/// Copies WASAPI's packet into an exact-size rented buffer and reliably releases the COM mapping.
/// The caller receives an owner of the rented buffer; on failure the buffer is returned to the pool.
/// </summary>
internal static class NativeCapturePacketReader
{
    public static CapturedPacket Read(ICapturePacketSource source, int bytesPerFrame)
    {
        var packet = source.GetBuffer(out var frames, out var flags,
            out var position, out var qpc);
        byte[]? buffer = null;
        try
        {
            // The inner finally releases the mapped frames even if renting or copying throws, so
            // the COM buffer is never left held.
            try
            {
                var count = checked(frames * bytesPerFrame);
                // A rented array may be longer than requested, so the exact byte count travels
                // with the packet.
                buffer = ArrayPool<byte>.Shared.Rent(count);
                // A Silent packet is delivered as zeros instead of copying the mapped data.
                if ((flags & AudioClientBufferFlags.Silent) != 0)
                    Array.Clear(buffer, 0, count);
                else if (count > 0)
                    Marshal.Copy(packet, buffer, 0, count);
            }
            finally { source.ReleaseBuffer(frames); }
            return new(buffer!, checked(frames * bytesPerFrame), frames,
                flags, position, qpc);
        }
        catch
        {
            if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
            throw;
        }
    }
}

/// <summary>Owns one pooled packet; Dispose is the ownership transfer end.</summary>
internal sealed class CapturedPacket : WaveInEventArgs, IDisposable
{
    private byte[]? _owned;
    public CapturedPacket(byte[] bytes, int count, int frames, AudioClientBufferFlags flags,
        long position, long qpc) : base(bytes, count)
    {
        _owned = bytes;
        Frames = frames;
        // True only when every byte in the payload is zero; an empty packet is not counted as
        // digital zero.
        IsDigitalZero = count > 0 && bytes.AsSpan(0, count).IndexOfAnyExcept((byte)0) < 0;
        Flags = flags;
        DevicePosition = position;
        Qpc100ns = qpc;
    }
    public int Frames { get; }
    public bool IsDigitalZero { get; }
    public AudioClientBufferFlags Flags { get; }
    public long DevicePosition { get; }
    public long Qpc100ns { get; }
    public long MissingFrames { get; set; }
    public bool PositionRegressed { get; set; }
    public void Dispose()
    {
        // The exchange makes disposal idempotent, so the array goes back to the pool only once.
        var buffer = Interlocked.Exchange(ref _owned, null);
        if (buffer is not null) ArrayPool<byte>.Shared.Return(buffer);
    }
}

internal sealed class CapturePositionTracker
{
    private long? _next;
    public void Reset() => _next = null;
    public void Observe(CapturedPacket packet)
    {
        packet.MissingFrames = 0;
        packet.PositionRegressed = false;
        // A timestamp error or a negative position drops the expectation, and the next good packet
        // starts a fresh baseline.
        if ((packet.Flags & AudioClientBufferFlags.TimestampError) != 0 || packet.DevicePosition < 0)
        {
            Reset();
            return;
        }
        if (_next is { } expected)
        {
            // Example: expected 1000 and position 1200 reports 200 missing frames; position 900
            // reports a regression with none missing.
            packet.MissingFrames = Math.Max(0, packet.DevicePosition - expected);
            packet.PositionRegressed = packet.DevicePosition < expected;
        }
        _next = packet.DevicePosition + packet.Frames;
    }
}

/// <summary>Copy-lifetime evidence, independent of the logging outcome.</summary>
internal sealed class PacketSequenceEvidence
{
    private long _accepted;
    private long _written;
    private long _reorders;
    private long _gaps;
    public long Accepted => Interlocked.Read(ref _accepted);
    public long Written => Interlocked.Read(ref _written);
    public long Reorders => Interlocked.Read(ref _reorders);
    public long Gaps => Interlocked.Read(ref _gaps);
    public void Accept(long sequence) => Observe(ref _accepted, sequence);
    public void Write(long sequence) => Observe(ref _written, sequence);
    private void Observe(ref long target, long sequence)
    {
        // Zero and negative sequence numbers are ignored.
        if (sequence <= 0) return;
        var previous = Interlocked.Exchange(ref target, sequence);
        // Example: previous 5 and sequence 9 add 3 gaps, while a repeat of 5 or a lower number
        // counts one reorder.
        if (previous > 0 && sequence <= previous)
            Interlocked.Increment(ref _reorders);
        else if (previous > 0 && sequence > previous + 1)
            Interlocked.Add(ref _gaps, sequence - previous - 1);
    }
    public void ResetEpoch()
    {
        // Only the last seen sequences are cleared, so the reorder and gap totals carry over
        // between epochs.
        Interlocked.Exchange(ref _accepted, 0);
        Interlocked.Exchange(ref _written, 0);
    }
}

/// <summary>Fixed-capacity packet queue with count and byte backpressure. No scheduled time is assigned.</summary>
internal sealed class BoundedAudioQueue<T> where T : class
{
    private readonly object _gate = new();
    private readonly Queue<T> _items = new();
    private readonly int _maxCount;
    private readonly Func<T, int> _size;
    private long _bytes;
    private long _maxBytes;
    private bool _closed;

    public BoundedAudioQueue(int maxCount, long maxBytes, Func<T, int> size)
    {
        _maxCount = maxCount;
        _maxBytes = maxBytes;
        _size = size;
    }

    public int Count { get { lock (_gate) return _items.Count; } }
    public long Bytes { get { lock (_gate) return _bytes; } }
    /// <summary>
    /// Lowering the capacity evicts nothing; it only stops later enqueues until enough bytes are
    /// dequeued.
    /// </summary>
    public void SetByteCapacity(long bytes) { lock (_gate) _maxBytes = Math.Max(1, bytes); }
    public void Close() { lock (_gate) _closed = true; }

    public bool TryEnqueue(T item)
    {
        lock (_gate)
        {
            var packetBytes = _size(item);
            // The byte check is written as a subtraction against the remaining room. A closed
            // queue, a negative size or a full count rejects the item.
            if (_closed || packetBytes < 0 || _items.Count >= _maxCount
                || packetBytes > _maxBytes - _bytes)
                return false;
            _items.Enqueue(item);
            _bytes += packetBytes;
            return true;
        }
    }

    public bool TryDequeue(out T? item)
    {
        lock (_gate)
        {
            if (!_items.TryDequeue(out item)) return false;
            // The size is computed again here, so an item's size must not change while it is
            // queued.
            _bytes -= _size(item);
            return true;
        }
    }

    public bool TryPeek(out T? item)
    {
        lock (_gate)
        {
            if (_items.TryPeek(out item)) return true;
            item = null;
            return false;
        }
    }
}
