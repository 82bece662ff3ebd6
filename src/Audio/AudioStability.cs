/*
 * Keeps a render stream fed and shapes audio on its way to the device. A worker loop calls a
 * refill callback when a stop handle, a ready handle or a poll timeout wakes it. A streaming
 * converter changes sample rate and channel count by linear interpolation, carrying a fractional
 * position and the last input frame from one call to the next. A wrapper around a buffered
 * provider pads short reads with silence and counts each shortfall.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Talvotia.Core.Audio;

internal static class RenderWorkerLoop
{
    /// <summary>
    /// Handle index 0 (stop) ends the loop at once; for index 1 (ready) or a timeout, refill runs
    /// only while Playing, and gets true only when the ready handle fired. Any other state, such as
    /// Paused, loops and waits again.
    /// </summary>
    public static void Run(WaitHandle stop, WaitHandle ready, Func<PlaybackState> state, Action<bool> refill, int pollMilliseconds = 25)
    {
        var wakeups = new[] { stop, ready };
        while (state() != PlaybackState.Stopped)
        {
            var index = WaitHandle.WaitAny(wakeups, pollMilliseconds);
            if (index == 0 || state() == PlaybackState.Stopped) return;
            if (state() == PlaybackState.Playing && (index == 1 || index == WaitHandle.WaitTimeout))
                refill(index == 1);
        }
    }
}

internal sealed class StreamingSampleRateConverter
{
    /// <summary>
    /// Last mapped input frame of the previous call; it is read only when the carried position is
    /// negative.
    /// </summary>
    private float[] _previous = Array.Empty<float>();
    /// <summary>
    /// Fractional read position carried into the next call, measured from that call's first input
    /// frame; it lies in (-1, ratio - 1].
    /// </summary>
    private double _position;
    private float[] _output = Array.Empty<float>();
    private bool _initialized;
    private int _inputRate, _inputChannels, _outputChannels;

    public void Reset()
    {
        _position = 0;
        _initialized = false;
    }

    /// <summary>
    /// Returns a shared buffer that the next call overwrites; only the first outputFrames *
    /// outputChannels values are valid. With ratio 0.5 and 4 frames, indexes 0, 0.5 … 3.0 give 7
    /// frames and the position carried forward is 3.5 - 4 = -0.5. The next call then blends
    /// _previous and its first frame at fraction 0.5.
    /// </summary>
    public float[] Convert(float[] input, int frames, int inputRate, int outputRate, int inputChannels, int outputChannels, out int outputFrames)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (frames < 0 || inputRate <= 0 || outputRate <= 0 || inputChannels <= 0 || outputChannels <= 0) throw new ArgumentOutOfRangeException(nameof(frames));
        if ((long)frames * inputChannels > input.Length) throw new ArgumentException("Incomplete interleaved frames.", nameof(input));
        outputFrames = 0;
        // Zero frames leaves the position and carried frame untouched.
        if (frames == 0) return _output;
        // A change of input rate or channels restarts interpolation at position zero, so the carried
        // frame is not blended across formats; a new output rate, such as a rate correction, keeps
        // the carried position and only changes the step.
        if (!_initialized || inputRate != _inputRate || inputChannels != _inputChannels || outputChannels != _outputChannels)
        {
            _position = 0; _inputRate = inputRate; _inputChannels = inputChannels; _outputChannels = outputChannels;
            if (_previous.Length != outputChannels) _previous = new float[outputChannels];
            _initialized = true;
        }
        var ratio = inputRate / (double)outputRate;
        // Holds every output frame the loop can write: at ratio 0.5 and 4 frames, ceil(5 / 0.5) +
        // 2 = 12 frames, against 7 written.
        var maxFrames = checked(((int)Math.Ceiling((frames + 1d) / ratio) + 2) * outputChannels);
        if (_output.Length < maxFrames) _output = new float[maxFrames];
        var index = _position;
        while (index <= frames - 1)
        {
            var left = (int)Math.Floor(index);
            var fraction = index - left;
            for (var channel = 0; channel < outputChannels; channel++)
            {
                var a = left < 0 ? _previous[channel] : Map(input, left, channel, inputChannels, outputChannels);
                // For left = -1 this reads frame 0; the Min keeps the last index in range when
                // index equals frames - 1.
                var b = Map(input, Math.Min(left + 1, frames - 1), channel, inputChannels, outputChannels);
                _output[outputFrames * outputChannels + channel] = (float)(a + (b - a) * fraction);
            }
            outputFrames++;
            index += ratio;
        }
        for (var channel = 0; channel < outputChannels; channel++) _previous[channel] = Map(input, frames - 1, channel, inputChannels, outputChannels);
        _position = index - frames;
        return _output;
    }

    /// <summary>
    /// Mono output from two or more channels averages the first two; a target channel the source
    /// lacks reads channel 0, so mono to stereo duplicates it. Other cases, such as 6 to 2, take
    /// channels 0 and 1 as they are.
    /// </summary>
    private static float Map(float[] input, int frame, int channel, int sourceChannels, int targetChannels)
    {
        var offset = frame * sourceChannels;
        if (targetChannels == 1 && sourceChannels >= 2) return (input[offset] + input[offset + 1]) * 0.5f;
        return input[offset + (channel < sourceChannels ? channel : 0)];
    }
}

internal sealed class TrackingWaveProvider : IWaveProvider
{
    private readonly BufferedWaveProvider _inner;
    private readonly Action<long> _onSilenceFill;
    private int _startupHoldSilence;
    private long _silenceFillBytes;
    private long _silenceFillEvents;

    public TrackingWaveProvider(BufferedWaveProvider inner, Action<long>? onSilenceFill = null)
    {
        _inner = inner;
        // With ReadFully off, the inner provider returns only the bytes it holds, so the shortfall
        // below can be measured.
        _inner.ReadFully = false;
        _onSilenceFill = onSilenceFill ?? (_ => { });
    }

    public WaveFormat WaveFormat => _inner.WaveFormat;
    public bool StartupHoldSilence => Volatile.Read(ref _startupHoldSilence) != 0;
    public void SetStartupHoldSilence(bool enabled) => Volatile.Write(ref _startupHoldSilence, enabled ? 1 : 0);
    public long SilenceFillBytes => Interlocked.Read(ref _silenceFillBytes);
    public long SilenceFillEvents => Interlocked.Read(ref _silenceFillEvents);

    /// <summary>
    /// Always reports count bytes, so playback never sees the end of the stream. During the startup
    /// hold, the inner buffer is not read and nothing is counted.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        if (StartupHoldSilence)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
        var read = _inner.Read(buffer, offset, count);
        if (read < count)
        {
            var missing = count - read;
            Array.Clear(buffer, offset + read, missing);
            Interlocked.Add(ref _silenceFillBytes, missing);
            Interlocked.Increment(ref _silenceFillEvents);
            // The callback runs on whatever thread called Read.
            _onSilenceFill(missing);
        }
        return count;
    }
}
