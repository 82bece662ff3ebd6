/*
 * Holds already-converted audio bytes in a fixed ring buffer and keeps a protected delay amount
 * that readers cannot take. TryWrite accepts only whole blocks that fit, and ReadExcess hands out
 * only the bytes beyond the protected amount. The result is that at least that much audio stays
 * queued as delay.
 */
namespace Talvotia.Core.Audio;

/// <summary>
/// Fixed-capacity native-format slack buffer. It stores already-converted payload bytes; it never
/// resamples, timestamps or synthesizes graph time.
/// </summary>
internal sealed class FixedAudioDelayBuffer
{
    private readonly byte[] _buffer;
    private readonly int _blockAlign;
    private readonly int _protectedBytes;
    private int _readIndex;
    private int _writeIndex;
    private int _count;

    public FixedAudioDelayBuffer(int bytesPerSecond, int blockAlign, int delayMilliseconds, int capacityMilliseconds = 2_000)
    {
        if (bytesPerSecond <= 0)
            throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        if (blockAlign <= 0)
            throw new ArgumentOutOfRangeException(nameof(blockAlign));
        _blockAlign = blockAlign;
        // Example: 192000 bytes per second, block alignment 4 and a delay of 100 ms gives 19200
        // protected bytes, trimmed to a whole block.
        var requestedProtected = (long)bytesPerSecond * Math.Clamp(delayMilliseconds, 0, 2000) / 1000;
        requestedProtected -= requestedProtected % blockAlign;
        _protectedBytes = checked((int)Math.Min(requestedProtected, int.MaxValue - blockAlign));
        // Capacity is at least 500 ms beyond the clamped delay. Example: the defaults with 192000
        // bytes per second give 2000 ms, which is 384000 bytes.
        var requestedCapacity = Math.Max(
            Math.Clamp(capacityMilliseconds, 250, 5000),
            Math.Clamp(delayMilliseconds, 0, 2000) + 500);
        var capacity = (long)bytesPerSecond * requestedCapacity / 1000;
        capacity -= capacity % blockAlign;
        // Leaves room for at least four blocks beyond the protected amount, so writes can still
        // succeed once the delay is full.
        capacity = Math.Max(capacity, _protectedBytes + blockAlign * 4L);
        capacity = Math.Min(capacity, int.MaxValue - blockAlign);
        _buffer = new byte[checked((int)capacity)];
    }

    public int ProtectedBytes => _protectedBytes;
    public int BufferedBytes => Volatile.Read(ref _count);
    public int ExcessBytes => Math.Max(0, BufferedBytes - _protectedBytes);
    public int FreeBytes => Math.Max(0, _buffer.Length - BufferedBytes);
    public int CapacityBytes => _buffer.Length;

    public bool CanAccept(int count)
    {
        if (count <= 0)
            return true;
        count -= count % _blockAlign;
        return count > 0 && count <= FreeBytes;
    }

    public bool TryWrite(byte[] source, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (offset < 0 || count < 0 || offset > source.Length - count)
            throw new ArgumentOutOfRangeException(nameof(offset));
        // Partial blocks are dropped. A count below one block stores nothing yet returns true,
        // while a write that does not fit stores nothing and returns false.
        count -= count % _blockAlign;
        if (count <= 0)
            return true;
        if (count > FreeBytes)
            return false;
        CopyIntoRing(source, offset, count);
        // The count is published after the bytes are copied, so readers of BufferedBytes never
        // count bytes not yet in the ring.
        Volatile.Write(ref _count, _count + count);
        return true;
    }

    public int ReadExcess(byte[] destination, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (offset < 0 || count < 0 || offset > destination.Length - count)
            throw new ArgumentOutOfRangeException(nameof(offset));
        // Example: with 25000 bytes buffered and 19200 protected, at most 5800 bytes are readable,
        // trimmed to whole blocks.
        var readable = Math.Min(count, ExcessBytes);
        readable -= readable % _blockAlign;
        if (readable <= 0)
            return 0;
        CopyOutOfRing(destination, offset, readable);
        Volatile.Write(ref _count, _count - readable);
        return readable;
    }

    public void Reset()
    {
        _readIndex = 0;
        _writeIndex = 0;
        Volatile.Write(ref _count, 0);
    }

    private void CopyIntoRing(byte[] source, int offset, int count)
    {
        // Example: capacity 1000, write index 900 and 200 bytes puts 100 at the end and 100 at the
        // start, leaving the write index at 100.
        var first = Math.Min(count, _buffer.Length - _writeIndex);
        Buffer.BlockCopy(source, offset, _buffer, _writeIndex, first);
        var second = count - first;
        if (second > 0)
            Buffer.BlockCopy(source, offset + first, _buffer, 0, second);
        _writeIndex = (_writeIndex + count) % _buffer.Length;
    }

    private void CopyOutOfRing(byte[] destination, int offset, int count)
    {
        var first = Math.Min(count, _buffer.Length - _readIndex);
        Buffer.BlockCopy(_buffer, _readIndex, destination, offset, first);
        var second = count - first;
        if (second > 0)
            Buffer.BlockCopy(_buffer, 0, destination, offset + first, second);
        _readIndex = (_readIndex + count) % _buffer.Length;
    }
}
