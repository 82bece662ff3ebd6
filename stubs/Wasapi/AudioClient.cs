// Stand-in for Windows' audio endpoints: a shared-mode audio client on one endpoint. A render
// stream queues what it is given and the endpoint plays it as its clock runs, so the padding falls
// as time passes; a loopback stream (the Loopback flag) reads the endpoint's source in packets of
// 10 ms.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class AudioClient : IDisposable
{
    private const long ReferenceTimePerSecond = 10_000_000;
    private const int PeriodMilliseconds = 10;
    private readonly StandInEndpoint _endpoint;
    private bool _initialized;
    private bool _loopback;
    private bool _started;
    private bool _disposed;
    private int _channels;
    private int _bufferFrames;
    private IntPtr _mapped;
    private float[] _queue = Array.Empty<float>();
    private float[] _packet = Array.Empty<float>();
    private int _queueHead;
    private int _queuedFrames;
    private long _streamFrames;
    private long _nextCaptureFrame;
    private EventWaitHandle? _event;
    private Timer? _periodTimer;

    internal AudioClient(StandInEndpoint endpoint) => _endpoint = endpoint;

    /// <summary>
    /// 32-bit float, as Windows' shared mode gives.
    /// </summary>
    public WaveFormat MixFormat => WaveFormat.CreateIeeeFloatWaveFormat(_endpoint.SampleRate, _endpoint.Channels);

    public int BufferSize => _bufferFrames;

    public int CurrentPadding
    {
        get
        {
            lock (_endpoint.Gate)
            {
                var due = CheckActive();
                return _loopback ? (int)Math.Max(0, due - _nextCaptureFrame) : _queuedFrames;
            }
        }
    }

    public long StreamLatency => ReferenceTimePerSecond * _endpoint.LatencyMs / 1000;

    private int PeriodFrames => _endpoint.SampleRate * PeriodMilliseconds / 1000;

    public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration, long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
    {
        lock (_endpoint.Gate)
        {
            if (_initialized) throw HResults.Error("The audio client is already initialized.", HResults.AlreadyInitialized);
            CheckActive();
            _loopback = (streamFlags & AudioClientStreamFlags.Loopback) != 0;
            _channels = _endpoint.Channels;
            _bufferFrames = Math.Max(PeriodFrames, (int)Math.Ceiling(bufferDuration * (double)_endpoint.SampleRate / ReferenceTimePerSecond));
            _mapped = Marshal.AllocHGlobal(_bufferFrames * _channels * sizeof(float));
            _initialized = true;
            if (!_loopback)
            {
                _queue = new float[_bufferFrames * _channels];
                _endpoint.AddStream(this);
            }
        }
    }

    /// <summary>
    /// The event is signalled once a period while the stream runs.
    /// </summary>
    public void SetEventHandle(IntPtr eventWaitHandle)
        => _event = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(eventWaitHandle, false) };

    public void Start()
    {
        lock (_endpoint.Gate)
        {
            var due = CheckActive();
            // Loopback captures what plays from now on; nothing is kept from while it was stopped.
            if (!_started) _nextCaptureFrame = due;
            _started = true;
            _periodTimer ??= _event == null ? null : new Timer(_ => Signal(), null, PeriodMilliseconds, PeriodMilliseconds);
        }
    }

    public void Stop()
    {
        lock (_endpoint.Gate)
        {
            _endpoint.Advance();
            _started = false;
            _periodTimer?.Dispose();
            _periodTimer = null;
        }
    }

    /// <summary>
    /// Drops what is queued and sets the stream position back to zero.
    /// </summary>
    public void Reset()
    {
        lock (_endpoint.Gate)
        {
            _queueHead = 0;
            _queuedFrames = 0;
            _streamFrames = 0;
        }
    }

    public AudioRenderClient AudioRenderClient
        => _initialized && !_loopback
            ? new AudioRenderClient(this)
            : throw HResults.Error("No render stream is initialized.", _initialized ? HResults.WrongEndpointType : HResults.NotInitialized);

    /// <summary>
    /// Capture on a render endpoint needs the Loopback flag, as on Windows.
    /// </summary>
    public AudioCaptureClient AudioCaptureClient
        => _initialized && _loopback
            ? new AudioCaptureClient(this)
            : throw HResults.Error("No capture stream is initialized.", _initialized ? HResults.WrongEndpointType : HResults.NotInitialized);

    public AudioClockClient AudioClockClient => new(this);

    internal IntPtr GetRenderBuffer(int frames)
    {
        lock (_endpoint.Gate)
        {
            CheckActive();
            if (frames > _bufferFrames - _queuedFrames) throw HResults.Error("The buffer request is larger than the free space.", HResults.BufferTooLarge);
            return _mapped;
        }
    }

    internal void ReleaseRenderBuffer(int frames, AudioClientBufferFlags flags)
    {
        lock (_endpoint.Gate)
        {
            var samples = frames * _channels;
            var tail = (_queueHead + _queuedFrames * _channels) % _queue.Length;
            var first = Math.Min(samples, _queue.Length - tail);
            if ((flags & AudioClientBufferFlags.Silent) != 0)
            {
                Array.Clear(_queue, tail, first);
                Array.Clear(_queue, 0, samples - first);
            }
            else
            {
                Marshal.Copy(_mapped, _queue, tail, first);
                Marshal.Copy(_mapped + first * sizeof(float), _queue, 0, samples - first);
            }
            _queuedFrames += frames;
        }
    }

    /// <summary>
    /// Called by the endpoint, under its lock, as frames come due: a running stream adds what it
    /// has queued, and its position moves on whether it had enough or not.
    /// </summary>
    internal void Play(float[] mix, int frames)
    {
        if (!_started) return;
        _streamFrames += frames;
        var played = Math.Min(frames, _queuedFrames);
        for (var i = 0; i < played * _channels; i++)
        {
            mix[i] += _queue[_queueHead];
            _queueHead = (_queueHead + 1) % _queue.Length;
        }
        _queuedFrames -= played;
    }

    internal int GetNextPacketFrames()
    {
        lock (_endpoint.Gate)
        {
            var due = CheckActive();
            return _started && due - _nextCaptureFrame >= PeriodFrames ? PeriodFrames : 0;
        }
    }

    internal IntPtr GetCaptureBuffer(out int frames, out AudioClientBufferFlags flags, out long devicePosition, out long qpcPosition)
    {
        lock (_endpoint.Gate)
        {
            frames = GetNextPacketFrames();
            var samples = frames * _channels;
            if (_packet.Length < samples) _packet = new float[samples];
            Array.Clear(_packet, 0, samples);
            flags = _endpoint.ReadSource(_nextCaptureFrame, _packet, frames) ? AudioClientBufferFlags.None : AudioClientBufferFlags.Silent;
            Marshal.Copy(_packet, 0, _mapped, samples);
            devicePosition = _nextCaptureFrame;
            qpcPosition = QpcPosition();
            return _mapped;
        }
    }

    internal void ReleaseCaptureBuffer(int frames)
    {
        lock (_endpoint.Gate) _nextCaptureFrame += frames;
    }

    internal bool GetPosition(out ulong position, out ulong qpcPosition)
    {
        lock (_endpoint.Gate)
        {
            _endpoint.Advance();
            position = (ulong)_streamFrames;
            qpcPosition = (ulong)QpcPosition();
            return true;
        }
    }

    private static long QpcPosition() => (long)(Stopwatch.GetTimestamp() * (ReferenceTimePerSecond / (double)Stopwatch.Frequency));

    /// <summary>
    /// Brings the endpoint's clock up to now and returns its position; an endpoint that was
    /// unplugged or removed invalidates its clients, as on Windows.
    /// </summary>
    private long CheckActive()
    {
        if (_endpoint.State != DeviceState.Active)
            throw HResults.Error($"The audio endpoint {_endpoint.Id} is {_endpoint.State}.", HResults.DeviceInvalidated);
        return _endpoint.Advance();
    }

    private void Signal()
    {
        try { _event?.Set(); }
        catch { }
    }

    public void Dispose()
    {
        lock (_endpoint.Gate)
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            if (_initialized && !_loopback) _endpoint.RemoveStream(this);
            if (_mapped != IntPtr.Zero) Marshal.FreeHGlobal(_mapped);
            _mapped = IntPtr.Zero;
        }
    }
}

public class AudioRenderClient : IDisposable
{
    private readonly AudioClient _client;

    internal AudioRenderClient(AudioClient client) => _client = client;

    public IntPtr GetBuffer(int numFramesRequested) => _client.GetRenderBuffer(numFramesRequested);

    public void ReleaseBuffer(int numFramesWritten, AudioClientBufferFlags bufferFlags) => _client.ReleaseRenderBuffer(numFramesWritten, bufferFlags);

    public void Dispose()
    {
    }
}

public class AudioCaptureClient
{
    private readonly AudioClient _client;

    internal AudioCaptureClient(AudioClient client) => _client = client;

    public int GetNextPacketSize() => _client.GetNextPacketFrames();

    public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition)
        => _client.GetCaptureBuffer(out numFramesToRead, out bufferFlags, out devicePosition, out qpcPosition);

    public void ReleaseBuffer(int numFramesRead) => _client.ReleaseCaptureBuffer(numFramesRead);
}

/// <summary>
/// The stream's position in frames (Frequency is the sample rate) while it runs.
/// </summary>
public class AudioClockClient
{
    private readonly AudioClient _client;

    internal AudioClockClient(AudioClient client) => _client = client;

    public ulong Frequency => (ulong)_client.MixFormat.SampleRate;

    public bool GetPosition(out ulong position, out ulong qpcPosition) => _client.GetPosition(out position, out qpcPosition);
}
