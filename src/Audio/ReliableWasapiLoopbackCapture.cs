/*
 * Captures what a device is playing, through a shared-mode, event-driven WASAPI loopback client in
 * IEEE float at the device mix rate and channel count. StartRecording initializes the client on
 * its first call, then starts a background thread. That thread waits on the frame event and drains
 * every queued packet into DataAvailable, so handlers run on the capture thread. Poll and packet
 * counters and timestamps are written there and can be read from any thread. StopRecording signals
 * that thread and joins it for a bounded time; Dispose then hands event and client disposal to
 * AudioWorkerRetirement along with the thread.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Talvotia.Core.Audio;

internal sealed class ReliableWasapiLoopbackCapture : IDisposable
{
    /// <summary>
    /// WASAPI durations use 100 ns units, so a 500 ms buffer becomes 5,000,000.
    /// </summary>
    private const long ReferenceTimePerMillisecond = 10_000;

    private readonly AudioClient _audioClient;
    private readonly WaveFormat _waveFormat;
    private readonly EventWaitHandle _frameEvent;
    private readonly int _bufferMilliseconds;
    private WasapiCapturePacketSource? _packetSource;
    private readonly int _bytesPerFrame;
    private readonly CapturePositionTracker _positionTracker = new();
    private readonly object _stateLock = new();
    private Thread? _captureThread;
    private volatile CaptureState _captureState;
    private volatile bool _stopRequested;
    private bool _initialized;
    private bool _disposed;
    private long _pollCount;
    private long _emptyPollCount;
    private long _packetCount;
    private long _silentPacketCount;
    private long _lastPollTicks;
    private long _lastPacketTicks;
    private long _lastNonSilentPacketTicks;

    public ReliableWasapiLoopbackCapture(MMDevice captureDevice, int bufferMilliseconds)
    {
        _audioClient = captureDevice.AudioClient;
        try
        {
            var mix = _audioClient.MixFormat;
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels);
            // A request of 100 ms becomes 500; one of 8000 becomes 5000.
            _bufferMilliseconds = Math.Clamp(bufferMilliseconds, 500, 5000);
            _bytesPerFrame = Math.Max(1, _waveFormat.BlockAlign);
            _frameEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        }
        catch
        {
            // The audio client comes from the device and belongs to this object, so it is released
            // if setup fails.
            _audioClient.Dispose();
            throw;
        }
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public CaptureState CaptureState => _captureState;
    public long PollCount => Interlocked.Read(ref _pollCount);
    public long EmptyPollCount => Interlocked.Read(ref _emptyPollCount);
    public long PacketCount => Interlocked.Read(ref _packetCount);
    public long SilentPacketCount => Interlocked.Read(ref _silentPacketCount);
    public double LastPollAgeMilliseconds => TicksAgeMilliseconds(Volatile.Read(ref _lastPollTicks));
    public double LastPacketAgeMilliseconds => TicksAgeMilliseconds(Volatile.Read(ref _lastPacketTicks));
    public double LastNonSilentPacketAgeMilliseconds => TicksAgeMilliseconds(Volatile.Read(ref _lastNonSilentPacketTicks));

    public WaveFormat WaveFormat => _waveFormat.AsStandardWaveFormat();
    public TimeSpan CurrentLatency
    {
        get
        {
            if (!_initialized) return TimeSpan.FromMilliseconds(_bufferMilliseconds);
            // Padding frames divided by the rate: 480 frames at 48,000 Hz reports 10 ms.
            try { return TimeSpan.FromSeconds(_audioClient.CurrentPadding / (double)_waveFormat.SampleRate); }
            catch { return TimeSpan.FromMilliseconds(_bufferMilliseconds); }
        }
    }

    public void StartRecording()
    {
        lock (_stateLock)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ReliableWasapiLoopbackCapture));
            if (_captureState != CaptureState.Stopped) throw new InvalidOperationException("Previous recording is still in progress.");
            // The client is initialized on the first start only and kept for later sessions.
            if (!_initialized)
            {
                var flags = AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality;
                var reference = ReferenceTimePerMillisecond * _bufferMilliseconds;
                _audioClient.Initialize(AudioClientShareMode.Shared, flags, reference, 0, _waveFormat, Guid.Empty);
                // Required by the EventCallback flag; without a handle, capture cannot be
                // signalled.
                _audioClient.SetEventHandle(_frameEvent.SafeWaitHandle.DangerousGetHandle());
                _initialized = true;
            }
            // The previous capture thread is passed to AudioWorkerRetirement before a new thread
            // replaces it.
            AudioWorkerRetirement.EnsureStopped(_captureThread);
            _positionTracker.Reset();
            _stopRequested = false;
            // Set under the lock before the thread starts, so a second StartRecording call is
            // rejected.
            _captureState = CaptureState.Starting;
            _captureThread = new Thread(CaptureThread) { IsBackground = true, Name = "Talvotia Reliable WASAPI Loopback", Priority = ThreadPriority.AboveNormal };
            _captureThread.Start();
        }
    }

    private void CaptureThread()
    {
        using var threadScope = AudioThreadScheduler.TryEnter("Pro Audio");
        Exception? error = null;
        try
        {
            _audioClient.Start();
            _captureState = CaptureState.Capturing;
            while (!_stopRequested && _captureState == CaptureState.Capturing)
            {
                // The 20 ms timeout makes the loop poll for packets even if the event never fires.
                _frameEvent.WaitOne(20);
                if (_stopRequested) break;
                DrainAvailablePackets();
            }
        }
        catch (Exception ex) { error = ex; }
        finally
        {
            try { _audioClient.Stop(); } catch { }
            // Reset after Stop leaves the client ready for the next StartRecording.
            try { _audioClient.Reset(); } catch { }
            // Stopped is set before RecordingStopped is raised, so a handler can start recording
            // again.
            _captureState = CaptureState.Stopped;
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }

    private void DrainAvailablePackets()
    {
        var capture = _audioClient.AudioCaptureClient;
        Volatile.Write(ref _lastPollTicks, Stopwatch.GetTimestamp());
        Interlocked.Increment(ref _pollCount);
        var packetLength = capture.GetNextPacketSize();
        if (packetLength <= 0) Interlocked.Increment(ref _emptyPollCount);
        // Created on the first drain and reused for the object's whole life.
        var packetSource = _packetSource ??= new WasapiCapturePacketSource(capture);
        while (packetLength > 0 && !_stopRequested)
        {
            // The packet is disposed once DataAvailable returns, so handlers should copy what they
            // keep.
            using var packet = NativeCapturePacketReader.Read(packetSource, _bytesPerFrame);
            // Empty packets still reach the position tracker but are neither counted nor raised.
            _positionTracker.Observe(packet);
            if (packet.BytesRecorded > 0)
            {
                var now = Stopwatch.GetTimestamp();
                Volatile.Write(ref _lastPacketTicks, now);
                Interlocked.Increment(ref _packetCount);
                if ((packet.Flags & AudioClientBufferFlags.Silent) != 0) Interlocked.Increment(ref _silentPacketCount);
                else Volatile.Write(ref _lastNonSilentPacketTicks, now);
                DataAvailable?.Invoke(this, packet);
            }
            packetLength = capture.GetNextPacketSize();
        }
    }

    private static double TicksAgeMilliseconds(long ticks)
    {
        // Zero means the event has not happened yet, reported as infinitely old. Otherwise a gap
        // of Frequency / 2 ticks gives 500 ms.
        if (ticks <= 0) return double.PositiveInfinity;
        return Math.Max(0, (Stopwatch.GetTimestamp() - ticks) * 1000.0 / Stopwatch.Frequency);
    }

    public void StopRecording()
    {
        lock (_stateLock)
        {
            if (_captureState == CaptureState.Stopped) return;
            _stopRequested = true;
            _captureState = CaptureState.Stopping;
            // Wakes the thread now instead of after its 20 ms timeout.
            try { _frameEvent.Set(); } catch { }
        }
        // The join runs outside the lock, so the lock is not held for up to 2 s.
        try { _captureThread?.Join(TimeSpan.FromSeconds(2)); } catch { }
        // A thread still alive after the join stays referenced so StartRecording and Dispose can
        // pass it to AudioWorkerRetirement.
        if (_captureThread?.IsAlive != true) _captureThread = null;
    }

    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_disposed) return;
            // Set under the lock so a StartRecording racing with Dispose throws.
            _disposed = true;
        }
        StopRecording();
        // The event and client are disposed in the callback given with the thread, which may
        // outlive the 2 s join.
        AudioWorkerRetirement.ReleaseAfterExit(_captureThread, () =>
        {
            try { _frameEvent.Dispose(); }
            catch { }
            try { _audioClient.Dispose(); }
            catch { }
        });
    }
}
