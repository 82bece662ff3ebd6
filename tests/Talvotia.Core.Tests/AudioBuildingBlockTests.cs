/*
 * Checks the pieces that output channels and the capture path are built from, one fact per piece,
 * using small inputs whose expected numbers follow from the sizes passed in. No device is opened.
 * The packet test feeds the native reader from PacketSource, an unmanaged copy of two four-byte
 * frames that reports whatever position and flags the test set last.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Talvotia.Core.Audio;

namespace Talvotia.Core.Tests;

/// <summary>
/// The rules that an output channel and the capture path rest on.
/// </summary>
public sealed class AudioBuildingBlockTests
{
    [Fact]
    public void Delay_buffer_holds_back_its_delay_and_stores_whole_writes_only()
    {
        // 8000 bytes a second with 8-byte frames: 100 ms is 800 bytes, capacity 2 s is 16000.
        var delay = new FixedAudioDelayBuffer(8000, 8, 100);
        var data = new byte[16_000];

        // 1004 is not a multiple of the 8-byte frame, and 1000 buffered bytes show that the write
        // is cut down to 125 whole frames.
        Assert.True(delay.TryWrite(data, 0, 1004));
        Assert.Equal(1000, delay.BufferedBytes);
        // Only what lies past the 800-byte delay comes out: 1000 - 800 = 200.
        Assert.Equal(200, delay.ReadExcess(data, 0, data.Length));
        // After the excess is read, exactly the delay is left, so nothing more counts as excess.
        Assert.Equal(0, delay.ReadExcess(data, 0, data.Length));
        // A write one frame larger than the free space is refused whole, and the 800 bytes already
        // buffered stay as they were.
        Assert.False(delay.TryWrite(data, 0, delay.FreeBytes + 8));
        Assert.Equal(800, delay.BufferedBytes);
    }

    [Fact]
    public void Converter_joins_blocks_without_a_seam_and_maps_channels()
    {
        var converter = new StreamingSampleRateConverter();
        var ramp = new List<float>();
        for (var block = 0; block < 10; block++)
        {
            // Each block continues the ramp where the last one ended, so the ten blocks together
            // carry the values 0 to 4799 without a break.
            var input = Enumerable.Range(block * 480, 480).Select(i => (float)i).ToArray();
            var output = converter.Convert(input, 480, 48000, 44100, 1, 1, out var frames);
            ramp.AddRange(output.Take(frames));
        }
        // 4800 input frames at 48000 Hz become 4800 * 44100 / 48000 = 4410 frames, with one frame
        // of slack either way.
        Assert.InRange(ramp.Count, 4409, 4411);
        var step = 48000 / 44100d;
        // On a linear ramp, every pair of neighbouring output samples should differ by about
        // 1.088, including pairs that span a block join. A seam would show up as a different step.
        Assert.All(ramp.Zip(ramp.Skip(1), (a, b) => b - a), d => Assert.Equal(step, d, 2));

        // Two stereo frames of (0.2, 0.6) fold to mono as their average, 0.4.
        var mono = converter.Convert(new[] { 0.2f, 0.6f, 0.2f, 0.6f }, 2, 48000, 48000, 2, 1, out _);
        Assert.Equal(0.4f, mono[0], 5);
        // One mono sample is copied to both stereo channels.
        var stereo = converter.Convert(new[] { 0.3f, 0.3f }, 2, 48000, 48000, 1, 2, out _);
        Assert.Equal((0.3f, 0.3f), (stereo[0], stereo[1]));
    }

    [Fact]
    public void Queue_refuses_past_its_count_bytes_or_close()
    {
        // The queue is limited to 2 items and 100 bytes, and each item's size is its array length.
        var queue = new BoundedAudioQueue<byte[]>(2, 100, item => item.Length);
        Assert.True(queue.TryEnqueue(new byte[60]));
        // 60 + 41 = 101 bytes is over the limit, so the item is refused.
        Assert.False(queue.TryEnqueue(new byte[41]));
        // 60 + 40 = 100 bytes is exactly at the limit and is accepted.
        Assert.True(queue.TryEnqueue(new byte[40]));
        // An empty item adds no bytes but is still refused, because the count of 2 is already
        // reached.
        Assert.False(queue.TryEnqueue(new byte[0]));
        Assert.True(queue.TryDequeue(out _));
        // The first item out is the 60-byte one, so the byte total drops to 40.
        Assert.Equal(40, queue.Bytes);
        queue.Close();
        // After Close, an item is refused even though there is room by both count and bytes.
        Assert.False(queue.TryEnqueue(new byte[1]));
    }

    [Fact]
    public void Tracking_provider_fills_short_reads_with_counted_silence_and_holds_at_startup()
    {
        // Mono 32-bit float uses 4 bytes per frame, so the 8 bytes added are two samples.
        var inner = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
        long reported = 0;
        var tracking = new TrackingWaveProvider(inner, missing => reported += missing);
        inner.AddSamples(Enumerable.Repeat((byte)1, 8).ToArray(), 0, 8);

        tracking.SetStartupHoldSilence(true);
        var buffer = Enumerable.Repeat((byte)9, 16).ToArray();
        // The startup hold returns a full read of zeros, leaves the inner 8 bytes unread and does
        // not count this as silence fill.
        Assert.Equal(16, tracking.Read(buffer, 0, 16));
        Assert.All(buffer, b => Assert.Equal(0, b));
        Assert.Equal((8, 0L), (inner.BufferedBytes, tracking.SilenceFillBytes));

        tracking.SetStartupHoldSilence(false);
        Assert.Equal(16, tracking.Read(buffer, 0, 16));
        // The 8 real bytes come first, and the 8-byte shortfall is zero-filled, counted once and
        // passed to the callback.
        Assert.Equal(new byte[] { 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, buffer);
        Assert.Equal((8L, 1L, 8L), (tracking.SilenceFillBytes, tracking.SilenceFillEvents, reported));
    }

    [Fact]
    public void Capture_packets_are_copied_released_zeroed_when_silent_and_tracked_for_gaps()
    {
        // With 4 bytes per frame, the 8 bytes are the two frames that GetBuffer always reports.
        var source = new PacketSource(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        var tracker = new CapturePositionTracker();

        using var first = NativeCapturePacketReader.Read(source.Next(0, AudioClientBufferFlags.None), 4);
        tracker.Observe(first);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, first.Buffer.Take(first.BytesRecorded));
        // ReleaseBuffer receives the frame count, 2, once the packet has been copied.
        Assert.Equal(2, source.Released);

        using var silent = NativeCapturePacketReader.Read(source.Next(5, AudioClientBufferFlags.Silent), 4);
        tracker.Observe(silent);
        Assert.True(silent.IsDigitalZero);
        // After 2 frames at position 0, the next packet is expected at 2. Arriving at 5 means 3
        // frames are missing.
        Assert.Equal((3L, false), (silent.MissingFrames, silent.PositionRegressed));

        using var late = NativeCapturePacketReader.Read(source.Next(1, AudioClientBufferFlags.None), 4);
        tracker.Observe(late);
        // Position 1 is behind the expected 7 (5 + 2), so the position went backwards.
        Assert.True(late.PositionRegressed);
    }

    /// <summary>
    /// Hands out the same two frames at the positions it is given.
    /// </summary>
    private sealed class PacketSource : ICapturePacketSource
    {
        private readonly IntPtr _data;
        private long _position;
        private AudioClientBufferFlags _flags;

        public PacketSource(byte[] data)
        {
            _data = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, _data, data.Length);
        }

        public int Released { get; private set; }

        /// <summary>
        /// Returns itself, so the next packet's position and flags can be set inside the Read call.
        /// </summary>
        public PacketSource Next(long position, AudioClientBufferFlags flags)
        {
            (_position, _flags) = (position, flags);
            return this;
        }

        public IntPtr GetBuffer(out int frames, out AudioClientBufferFlags flags, out long position, out long qpc)
        {
            (frames, flags, position, qpc) = (2, _flags, _position, 0);
            return _data;
        }

        public void ReleaseBuffer(int frames) => Released = frames;
    }
}
