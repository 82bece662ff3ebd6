/*
 * Plays audio from an IWaveProvider through a WASAPI shared-mode client that wakes on an event.
 * The constructor sets up the client on the device mix format. Init attaches a provider whose
 * format must match it exactly, and Play prefills the buffer, starts the client and starts a
 * background render thread. On each wake that thread takes the same lock the control methods use,
 * reads the padding, fills the free frames from the provider through a scratch array and releases
 * them to the device, putting silence in place of any shortfall. Pause stops the client but keeps
 * the thread, while Stop signals the thread and waits a bounded time for it. Counters and timing
 * maxima are updated atomically so other threads can poll them.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Talvotia.Core.Audio;

/// <summary>
/// Native WASAPI shared-mode, event-driven render endpoint.
/// Only the provider read and the COM buffer copy happen in the egress callback.
/// </summary>
internal sealed class DirectWasapiRenderEndpoint : IWavePlayer, IWavePosition
{
    /// <summary>
    /// WASAPI durations are in 100-nanosecond reference-time units, so one second is ten million of
    /// them; Initialize scales the requested latency with this.
    /// </summary>
    private const long ReferenceTimePerSecond = 10_000_000L;
    public RenderDeadlineEvidence DeadlineEvidence { get; } = new();

    private readonly string _deviceName;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes Init, Play, Pause, Stop, Dispose and each render callback, so a control call
    /// never runs in the middle of a buffer fill.
    /// </summary>
    private readonly object _stateLock = new();
    private AudioClient? _audioClient;
    private AudioRenderClient? _renderClient;
    private EventWaitHandle? _renderEvent;
    private ManualResetEvent? _stopEvent;
    private Thread? _renderThread;
    private IWaveProvider? _provider;
    private WaveFormat? _waveFormat;
    private int _bufferFrameCount;
    private int _bytesPerFrame;
    /// <summary>
    /// Staging array for provider reads, sized to the whole device buffer in Initialize so the
    /// render path does not normally allocate.
    /// </summary>
    private byte[] _scratch = Array.Empty<byte>();
    /// <summary>
    /// Volatile because the render thread's state reader and the property getter read it without
    /// taking the lock.
    /// </summary>
    private volatile PlaybackState _playbackState = PlaybackState.Stopped;
    private long _renderWakeCount;
    private long _renderEventWakeCount;
    private long _renderTimeoutWakeCount;
    private long _renderRefillCount;
    private long _renderShortReadCount;
    private long _renderShortReadBytes;
    private long _renderProviderEmptyCount;
    private long _renderLowPaddingWakeCount;
    private long _renderLastWakeTicks;
    private long _renderLastRefillTicks;
    private long _renderMaxWakeGapTicks;
    private long _renderMaxRefillGapTicks;
    /// <summary>
    /// long.MaxValue means no padding has been observed since the last reset;
    /// RenderMinPaddingMilliseconds reports 0 for it.
    /// </summary>
    private long _renderMinPaddingFrames = long.MaxValue;
    /// <summary>
    /// Optional hook that is told how many bytes of silence replaced a provider shortfall.
    /// </summary>
    private Action<long>? _onDirectSilenceFill;
    private float _volume = 1f;
    private bool _disposed;

    public DirectWasapiRenderEndpoint(
        MMDevice device,
        AudioClientShareMode shareMode,
        bool eventSync,
        int latencyMilliseconds,
        ILogger logger)
    {
        // Only shared mode with event-driven wakes is handled, and other combinations are rejected
        // before any device object is touched.
        if (shareMode != AudioClientShareMode.Shared)
            throw new NotSupportedException("DirectWasapiRenderEndpoint currently supports shared mode only.");
        if (!eventSync)
            throw new NotSupportedException("DirectWasapiRenderEndpoint requires event synchronization.");

        ArgumentNullException.ThrowIfNull(device);
        _deviceName = device.FriendlyName;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A zero or negative latency falls back to a 200 ms buffer request.
        if (latencyMilliseconds <= 0)
            latencyMilliseconds = 200;

        try
        {
            Initialize(device, latencyMilliseconds);
        }
        catch
        {
            // If initialization fails partway, Dispose releases the COM objects and events already
            // created before the exception propagates.
            Dispose();
            throw;
        }
    }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    public event EventHandler? DataNeeded;

    public PlaybackState PlaybackState => _playbackState;
    public WaveFormat OutputWaveFormat => _waveFormat ?? throw new InvalidOperationException("Renderer is not initialized.");

    public float Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0f, 1f);
    }

    public AudioClient AudioClient => _audioClient ?? throw new ObjectDisposedException(nameof(DirectWasapiRenderEndpoint));
    public int BufferFrameCount => Volatile.Read(ref _bufferFrameCount);
    /// <summary>
    /// Diagnostics are read with atomic loads because the render thread updates them while other
    /// threads poll.
    /// </summary>
    public long RenderWakeCount => Interlocked.Read(ref _renderWakeCount);
    public long RenderEventWakeCount => Interlocked.Read(ref _renderEventWakeCount);
    public long RenderTimeoutWakeCount => Interlocked.Read(ref _renderTimeoutWakeCount);
    public long RenderRefillCount => Interlocked.Read(ref _renderRefillCount);
    public long RenderShortReadCount => Interlocked.Read(ref _renderShortReadCount);
    public long RenderShortReadBytes => Interlocked.Read(ref _renderShortReadBytes);
    public long RenderProviderEmptyCount => Interlocked.Read(ref _renderProviderEmptyCount);
    public long RenderLowPaddingWakeCount => Interlocked.Read(ref _renderLowPaddingWakeCount);
    public double RenderMaxWakeGapMilliseconds => TicksToMilliseconds(Interlocked.Read(ref _renderMaxWakeGapTicks));
    public double RenderMaxRefillGapMilliseconds => TicksToMilliseconds(Interlocked.Read(ref _renderMaxRefillGapTicks));
    public double RenderLastWakeAgeMilliseconds => TicksAgeMilliseconds(Volatile.Read(ref _renderLastWakeTicks));
    public double RenderLastRefillAgeMilliseconds => TicksAgeMilliseconds(Volatile.Read(ref _renderLastRefillTicks));

    public double RenderMinPaddingMilliseconds
    {
        get
        {
            // Example: a minimum of 480 frames at 48000 Hz gives 480 * 1000 / 48000 = 10 ms. With
            // no observation yet, or no format, the result is 0.
            var frames = Volatile.Read(ref _renderMinPaddingFrames);
            return frames == long.MaxValue || _waveFormat?.SampleRate is not > 0
                ? 0
                : frames * 1000d / _waveFormat.SampleRate;
        }
    }

    public long CurrentPaddingFrames
    {
        get
        {
            // Returns 0 when the client is gone or the COM query throws, so callers polling
            // padding never see an exception.
            try { return _audioClient?.CurrentPadding ?? 0; }
            catch { return 0; }
        }
    }

    private void Initialize(MMDevice device, int latencyMilliseconds)
    {
        // The stream format is the device mix format, the format the shared-mode engine mixes in;
        // Init later requires providers to match it.
        _audioClient = device.AudioClient;
        _waveFormat = _audioClient.MixFormat.AsStandardWaveFormat();
        // Bytes per frame is the block alignment, kept at least 1 so frame-to-byte products and
        // scratch sizing never use zero.
        _bytesPerFrame = Math.Max(1, _waveFormat.BlockAlign);

        var streamFlags = AudioClientStreamFlags.EventCallback
                          | AudioClientStreamFlags.AutoConvertPcm
                          | AudioClientStreamFlags.SrcDefaultQuality;
        // Example: 200 ms gives 10,000,000 * 200 / 1000 = 2,000,000 units. The periodicity
        // argument is 0, as shared mode requires.
        long durationReferenceTimes = ReferenceTimePerSecond * latencyMilliseconds / 1000;
        _audioClient.Initialize(
            AudioClientShareMode.Shared,
            streamFlags,
            durationReferenceTimes,
            0,
            _waveFormat,
            Guid.Empty);

        // The engine may grant a buffer of a different size than requested, so the granted frame
        // count, not the latency, drives every fill size.
        _bufferFrameCount = _audioClient.BufferSize;
        // Auto-reset, so each engine signal wakes the render thread once. The stop event is
        // manual-reset, so it stays set until Play clears it.
        _renderEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        _stopEvent = new ManualResetEvent(false);
        // The handle is registered after Initialize, which is the order WASAPI requires for
        // event-callback streams.
        _audioClient.SetEventHandle(_renderEvent.SafeWaitHandle.DangerousGetHandle());
        _renderClient = _audioClient.AudioRenderClient;
        _scratch = new byte[Math.Max(_bytesPerFrame, _bufferFrameCount * _bytesPerFrame)];

        _logger.LogInformation(
            "Direct WASAPI renderer initialized for {Name}: format={Format}, buffer={Frames}fr ({Ms:F1}ms), streamLatency={Latency:F1}ms",
            _deviceName,
            _waveFormat,
            _bufferFrameCount,
            _bufferFrameCount * 1000d / _waveFormat.SampleRate,
            GetStreamLatencyMilliseconds());
    }

    public void Init(IWaveProvider waveProvider)
    {
        ArgumentNullException.ThrowIfNull(waveProvider);
        lock (_stateLock)
        {
            ThrowIfDisposed();
            if (_playbackState != PlaybackState.Stopped)
                throw new InvalidOperationException("Renderer must be stopped before Init.");
            // Only rate, channels, bit depth and encoding are compared. The endpoint never
            // converts, so a mismatch is rejected instead of being played in the wrong format.
            if (waveProvider.WaveFormat.SampleRate != OutputWaveFormat.SampleRate
                || waveProvider.WaveFormat.Channels != OutputWaveFormat.Channels
                || waveProvider.WaveFormat.BitsPerSample != OutputWaveFormat.BitsPerSample
                || waveProvider.WaveFormat.Encoding != OutputWaveFormat.Encoding)
                throw new InvalidOperationException(
                    $"Provider format {waveProvider.WaveFormat} does not match direct WASAPI format {OutputWaveFormat}. "
                    + "Talvotia must perform format conversion before the render boundary.");
            _provider = waveProvider;
        }
    }

    public void Play()
    {
        lock (_stateLock)
        {
            ThrowIfDisposed();
            if (_provider is null)
                throw new InvalidOperationException("Renderer has not been initialized with an IWaveProvider.");
            // Calling Play while already playing does nothing.
            if (_playbackState == PlaybackState.Playing)
                return;

            // Resuming from Pause reuses the render thread, which is still running. Pause reset
            // the client, so the buffer is prefilled again before Start.
            if (_playbackState == PlaybackState.Paused)
            {
                DeadlineEvidence.ResetEpoch();
                FillHardwareBuffer(_bufferFrameCount, allowShortRead: true);
                _audioClient!.Start();
                _playbackState = PlaybackState.Playing;
                return;
            }

            AudioWorkerRetirement.EnsureStopped(_renderThread);
            // The manual-reset stop event stays set after Stop; clearing it first keeps the new
            // loop from seeing a stale stop request.
            _stopEvent!.Reset();
            ResetRenderDiagnostics();
            DeadlineEvidence.ResetEpoch();
            // Prefilling the whole buffer before Start gives the device data for its first period
            // instead of an initial gap.
            FillHardwareBuffer(_bufferFrameCount, allowShortRead: true);
            _audioClient!.Start();
            _renderThread = new Thread(RenderLoop)
            {
                IsBackground = true,
                Name = $"DirectWASAPI_{_deviceName}",
                Priority = ThreadPriority.AboveNormal
            };
            // The state becomes Playing before the thread starts, so its first callback does not
            // return early on a stale Stopped state.
            _playbackState = PlaybackState.Playing;
            _renderThread.Start();
        }
    }

    public void Pause()
    {
        lock (_stateLock)
        {
            if (_playbackState != PlaybackState.Playing)
                return;
            try
            {
                // Stop halts the stream and Reset discards queued frames. The render thread stays
                // alive, and its callback skips work while the state is not Playing.
                _audioClient?.Stop();
                _audioClient?.Reset();
            }
            finally
            {
                // Set in finally so the state still becomes Paused if a COM call throws.
                _playbackState = PlaybackState.Paused;
            }
        }
    }

    public void Stop()
    {
        Thread? threadToJoin;
        lock (_stateLock)
        {
            // Returns early only when already stopped with no live render thread, so a repeated
            // Stop still waits for a lingering thread.
            if (_playbackState == PlaybackState.Stopped && _renderThread?.IsAlive != true)
                return;
            // Stopped is set first, so any callback that takes the lock afterwards returns without
            // filling.
            _playbackState = PlaybackState.Stopped;
            try { _stopEvent?.Set(); }
            catch { }
            try { _audioClient?.Stop(); }
            catch { }
            threadToJoin = _renderThread;
        }

        // A quantum is at most a few milliseconds, so a bounded join observes normal stopped state.
        // A render thread still alive after the join is never reset here; the native objects are
        // released once that thread exits.
        try
        {
            // The join is skipped when Stop runs on the render thread itself, because waiting for
            // the current thread could only time out.
            if (threadToJoin is not null && !ReferenceEquals(threadToJoin, Thread.CurrentThread))
                threadToJoin.Join(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
        if (threadToJoin?.IsAlive != true)
        {
            try { _audioClient?.Reset(); }
            catch { }
        }
    }

    private void RenderLoop()
    {
        using var proAudioScope = AudioThreadScheduler.TryEnter("Pro Audio");
        Exception? failure = null;
        try
        {
            if (_renderEvent is null || _stopEvent is null)
                throw new InvalidOperationException("Render events are not initialized.");
            // The callback's argument tells an event wake from a timeout wake, and the two are
            // counted separately below.
            RenderWorkerLoop.Run(
                _stopEvent,
                _renderEvent,
                () => _playbackState,
                eventWake =>
                {
                    lock (_stateLock)
                    {
                        // Checked under the lock so that a Pause or Stop that has already run
                        // prevents a fill into a stopped or reset client.
                        if (_playbackState != PlaybackState.Playing)
                            return;
                        var wakeTicks = Stopwatch.GetTimestamp();
                        Interlocked.Increment(ref _renderWakeCount);
                        if (eventWake)
                            Interlocked.Increment(ref _renderEventWakeCount);
                        else
                            Interlocked.Increment(ref _renderTimeoutWakeCount);
                        // Exchange stores this wake's time and returns the previous one. A
                        // previous value of 0 means this is the first wake since the reset, so no
                        // gap is recorded.
                        var wakePrevious = Interlocked.Exchange(ref _renderLastWakeTicks, wakeTicks);
                        if (wakePrevious > 0)
                            UpdateMax(ref _renderMaxWakeGapTicks, wakeTicks - wakePrevious);

                        // Padding is the number of frames still queued for the device, and the
                        // free space is the buffer size minus it.
                        var paddingFrames = _audioClient!.CurrentPadding;
                        DeadlineEvidence.Observe(paddingFrames, BufferFrameCount, OutputWaveFormat.SampleRate,
                            wakeTicks, Stopwatch.Frequency);
                        UpdateMin(ref _renderMinPaddingFrames, paddingFrames);
                        // Example: with a 960-frame buffer the threshold is 240, so a wake that
                        // finds 240 or fewer frames queued counts as a low-padding wake.
                        if (paddingFrames <= Math.Max(1, BufferFrameCount / 4))
                            Interlocked.Increment(ref _renderLowPaddingWakeCount);
                        // Example: padding of 720 in a 960-frame buffer leaves 240 frames to fill.
                        // Clamping keeps an out-of-range padding from giving a negative or
                        // oversized request.
                        var available = BufferFrameCount - Math.Clamp(
                            paddingFrames,
                            0,
                            BufferFrameCount);
                        if (available > 0)
                        {
                            FillHardwareBuffer(available, allowShortRead: true);
                            // DataNeeded is raised after each fill, on the render thread and
                            // inside the lock. Handler exceptions are swallowed so they cannot end
                            // the loop.
                            try { DataNeeded?.Invoke(this, EventArgs.Empty); }
                            catch { }
                        }
                    }
                });
        }
        catch (Exception ex)
        {
            failure = ex;
            _logger.LogWarning(ex, "Direct WASAPI render loop failed for {Name}", _deviceName);
        }
        finally
        {
            // The client is stopped on every exit path. Only a failure also forces the Stopped
            // state, and it raises PlaybackStopped outside the lock.
            lock (_stateLock)
            {
                try { _audioClient?.Stop(); }
                catch { }
                if (failure is not null && _playbackState != PlaybackState.Stopped)
                    _playbackState = PlaybackState.Stopped;
            }
            if (failure is not null)
                PlaybackStopped?.Invoke(this, new StoppedEventArgs(failure));
        }
    }

    public void SetDiagnosticsCallbacks(Action<long> onDirectSilenceFill)
        => _onDirectSilenceFill = onDirectSilenceFill;

    private void FillHardwareBuffer(int requestedFrames, bool allowShortRead)
    {
        if (_renderClient is null || _provider is null || requestedFrames <= 0)
            return;
        // Requests are capped at the device buffer size; the checked product throws instead of
        // wrapping on a huge frame count.
        requestedFrames = Math.Min(requestedFrames, BufferFrameCount);
        var requestedBytes = checked(requestedFrames * _bytesPerFrame);
        EnsureScratch(requestedBytes);
        var refillTicks = Stopwatch.GetTimestamp();
        // Refill gaps are measured the same way as wake gaps and include the prefills done by
        // Play.
        var refillPrevious = Interlocked.Exchange(ref _renderLastRefillTicks, refillTicks);
        if (refillPrevious > 0)
            UpdateMax(ref _renderMaxRefillGapTicks, refillTicks - refillPrevious);
        Interlocked.Increment(ref _renderRefillCount);
        // The provider may return fewer bytes than requested; a zero or negative result is treated
        // as no data.
        var read = _provider.Read(_scratch, 0, requestedBytes);
        if (read < requestedBytes)
        {
            // WASAPI render buffers must always be completely released. A provider deficit is
            // filled with silence here and counted in the render diagnostics.
            Interlocked.Increment(ref _renderShortReadCount);
            Interlocked.Add(ref _renderShortReadBytes, requestedBytes - Math.Max(0, read));
            if (read <= 0)
                Interlocked.Increment(ref _renderProviderEmptyCount);
            if (!allowShortRead && read <= 0)
                return;
            var validBytes = Math.Max(0, read);
            var fillBytes = requestedBytes - validBytes;
            // Only the part after the valid bytes is zeroed. Example: 7680 bytes requested and
            // 5000 read clears 2680 bytes and reports 2680 to the silence callback.
            Array.Clear(_scratch, validBytes, fillBytes);
            if (fillBytes > 0)
                _onDirectSilenceFill?.Invoke(fillBytes);
        }

        // Every path below releases exactly the frames mapped here, because WASAPI expects each
        // GetBuffer to be matched by a ReleaseBuffer before the next one.
        var buffer = _renderClient.GetBuffer(requestedFrames);
        try
        {
            // With no provider data the frames are released with the Silent flag, so the engine
            // plays silence and no copy is made.
            if (read <= 0)
            {
                _renderClient.ReleaseBuffer(requestedFrames, AudioClientBufferFlags.Silent);
                DeadlineEvidence.Submitted(requestedFrames);
                return;
            }

            Marshal.Copy(_scratch, 0, buffer, requestedBytes);
            _renderClient.ReleaseBuffer(requestedFrames, AudioClientBufferFlags.None);
            DeadlineEvidence.Submitted(requestedFrames);
        }
        catch
        {
            // If the copy or release fails, the buffer is released as silence so the mapping is
            // not left open, and the original exception is then rethrown.
            try { _renderClient.ReleaseBuffer(requestedFrames, AudioClientBufferFlags.Silent); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// A value of zero or less means no sample has been recorded yet and reads as 0 ms.
    /// </summary>
    private static double TicksToMilliseconds(long ticks)
        => ticks <= 0 ? 0 : ticks * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// A zero timestamp means no wake or refill has happened yet and yields infinity, which keeps
    /// "never" apart from "just now".
    /// </summary>
    private static double TicksAgeMilliseconds(long ticks)
        => ticks <= 0 ? double.PositiveInfinity : Math.Max(0, (Stopwatch.GetTimestamp() - ticks) * 1000d / Stopwatch.Frequency);

    /// <summary>
    /// Lock-free maximum that retries the compare-exchange until the stored value is already at
    /// least as large or this value is written. Example: stored 5 and value 8 writes 8; if another
    /// thread stored 9 first, the retry returns.
    /// </summary>
    private static void UpdateMax(ref long target, long value)
    {
        while (true)
        {
            var current = Volatile.Read(ref target);
            if (value <= current)
                return;
            if (Interlocked.CompareExchange(ref target, value, current) == current)
                return;
        }
    }

    /// <summary>
    /// Minimum counterpart of UpdateMax; the long.MaxValue sentinel lets the first observation
    /// always win.
    /// </summary>
    private static void UpdateMin(ref long target, long value)
    {
        while (true)
        {
            var current = Volatile.Read(ref target);
            if (value >= current)
                return;
            if (Interlocked.CompareExchange(ref target, value, current) == current)
                return;
        }
    }

    private void ResetRenderDiagnostics()
    {
        // Timestamps go back to 0 and the minimum back to its sentinel, so a new session does not
        // inherit gaps measured across the idle period.
        Volatile.Write(ref _renderLastWakeTicks, 0L);
        Volatile.Write(ref _renderLastRefillTicks, 0L);
        Volatile.Write(ref _renderMinPaddingFrames, long.MaxValue);
        Interlocked.Exchange(ref _renderWakeCount, 0L);
        Interlocked.Exchange(ref _renderEventWakeCount, 0L);
        Interlocked.Exchange(ref _renderTimeoutWakeCount, 0L);
        Interlocked.Exchange(ref _renderRefillCount, 0L);
        Interlocked.Exchange(ref _renderShortReadCount, 0L);
        Interlocked.Exchange(ref _renderShortReadBytes, 0L);
        Interlocked.Exchange(ref _renderProviderEmptyCount, 0L);
        Interlocked.Exchange(ref _renderLowPaddingWakeCount, 0L);
        Interlocked.Exchange(ref _renderMaxWakeGapTicks, 0L);
        Interlocked.Exchange(ref _renderMaxRefillGapTicks, 0L);
    }

    private void EnsureScratch(int requiredBytes)
    {
        if (_scratch.Length >= requiredBytes)
            return;
        // Grows to at least double the old size, so a series of slightly larger requests does not
        // reallocate each time.
        _scratch = new byte[Math.Max(requiredBytes, _scratch.Length * 2)];
    }

    public long GetPosition()
    {
        var client = _audioClient;
        if (client is null)
            return 0;
        try
        {
            var clock = client.AudioClockClient;
            if (clock.GetPosition(out var devicePos, out _))
            {
                var frequency = clock.Frequency;
                // Converts the device clock to a byte position. Example: position 48000 at clock
                // frequency 48000 with 384000 bytes per second gives 384000. An overflow in the
                // checked arithmetic is caught and returns 0.
                if (frequency > 0)
                    return checked((long)(devicePos * (ulong)Math.Max(1, OutputWaveFormat.AverageBytesPerSecond) / frequency));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read direct WASAPI clock for {Name}", _deviceName);
        }
        return 0;
    }

    public double GetStreamLatencyMilliseconds()
    {
        // StreamLatency is in 100-nanosecond units, so dividing by 10,000 gives milliseconds. Any
        // error, including a released client, reads as 0.
        try { return Math.Max(0, AudioClient.StreamLatency / 10000d); }
        catch { return 0; }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DirectWasapiRenderEndpoint));
    }

    public void Dispose()
    {
        bool wasDisposed;
        lock (_stateLock)
        {
            // The flag is swapped under the state lock, so Init and Play, which check it there,
            // throw afterwards, and a repeated Dispose returns at once.
            wasDisposed = _disposed;
            _disposed = true;
        }
        if (wasDisposed)
            return;

        try { Stop(); }
        catch { }
        AudioWorkerRetirement.ReleaseAfterExit(_renderThread, ReleaseNativeResources);
    }

    private void ReleaseNativeResources()
    {
        // Each release has its own try so one failure does not skip the rest. The fields are then
        // nulled, so AudioClient throws ObjectDisposedException and GetPosition returns 0.
        try { _renderClient?.Dispose(); }
        catch { }
        try { _audioClient?.Dispose(); }
        catch { }
        try { _renderEvent?.Dispose(); }
        catch { }
        try { _stopEvent?.Dispose(); }
        catch { }
        _renderClient = null;
        _audioClient = null;
        _renderEvent = null;
        _stopEvent = null;
        _provider = null;
    }
}
