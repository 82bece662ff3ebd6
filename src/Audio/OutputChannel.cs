using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Talvotia.Core.Audio.Models;

namespace Talvotia.Core.Audio;

/// <summary>
/// One output. The capture thread only queues each buffer; the channel's own thread converts it to
/// the output's rate and channels, applies volume, mute and the fixed delay, and hands it to the
/// direct WASAPI renderer, whose clock it follows to hold its buffered level.
/// </summary>
internal sealed class OutputChannel : IDisposable
{
    /// <summary>
    /// The device buffer that the renderer keeps full.
    /// </summary>
    private const int RenderLatencyMs = 50;
    /// <summary>
    /// What the renderer's provider must hold before playback leaves its silent hold.
    /// </summary>
    private const int TargetBufferedMs = 40;
    private const int ProviderBufferMs = 1000;
    private const int QueueMaxChunks = 64;
    private const long QueueMaxBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A wait this long for a buffer while playing counts as a queue starvation.
    /// </summary>
    private const int StarvationTimeoutMs = 100;
    /// <summary>
    /// The rate correction for each millisecond that the smoothed level stands off its baseline.
    /// Example: a level 2 ms under the baseline makes the output 2000 ppm faster.
    /// </summary>
    private const double CorrectionPpmPerMs = 1000;
    private const double MaxCorrectionPpm = 20_000;
    /// <summary>
    /// The weight of each new level reading; readings come once per buffer, about every 10 ms.
    /// </summary>
    private const double LevelSmoothing = 0.05;

    private readonly ILogger _logger;
    private readonly BoundedAudioQueue<QueuedChunk> _queue = new(QueueMaxChunks, QueueMaxBytes, chunk => chunk.ByteCount);
    private readonly StreamingSampleRateConverter _converter = new();
    private readonly AutoResetEvent _chunkReady = new(false);
    private AudioFormat _captureFormat = new();
    private MMDevice? _device;
    private DirectWasapiRenderEndpoint? _renderer;
    private BufferedWaveProvider? _provider;
    private TrackingWaveProvider? _tracking;
    private FixedAudioDelayBuffer? _delay;
    private Thread? _worker;
    private float[] _input = Array.Empty<float>();
    private byte[] _bytes = Array.Empty<byte>();
    private volatile OutputDeviceState _state = OutputDeviceState.Disconnected;
    private volatile float _volume;
    private volatile bool _isMuted;
    private volatile int _latencyCompensationMs;
    private volatile int _alignmentDelayMs;
    private volatile bool _delayChanged;
    private volatile bool _rehold;
    private volatile bool _stopping;
    private long _chunksEnqueued;
    private long _chunksWritten;
    private long _queueStarvations;
    private long _framesWritten;
    private double _queueWaitTotalMs;
    private long _clockReferenceTicks;
    private long _clockReferenceBytes;
    private double? _levelBaselineMs;
    private double _smoothedLevelMs;

    public OutputChannel(string endpointId, string deviceName, float volume, int latencyCompensationMs, ILogger logger)
    {
        EndpointId = endpointId;
        DeviceName = deviceName;
        _volume = volume;
        _latencyCompensationMs = latencyCompensationMs;
        _logger = logger;
    }

    public event EventHandler<OutputDeviceState>? StateChanged;
    public event EventHandler<OutputErrorEventArgs>? Error;

    public string EndpointId { get; }
    public string DeviceName { get; }
    public OutputDeviceState State => _state;
    public AudioFormat? CurrentFormat { get; private set; }
    public int ReportedHardwareLatencyMs { get; private set; }
    public OutputStats Stats { get; } = new();

    public float Volume
    {
        get => _volume;
        set => _volume = value;
    }

    public bool IsMuted
    {
        get => _isMuted;
        set => _isMuted = value;
    }

    public int LatencyCompensationMs
    {
        get => _latencyCompensationMs;
        set
        {
            if (_latencyCompensationMs == value) return;
            _latencyCompensationMs = value;
            _delayChanged = true;
        }
    }

    public double BufferedMilliseconds => _provider?.BufferedDuration.TotalMilliseconds ?? 0;
    public double PeakBufferedMilliseconds { get; private set; }
    public int QueueDepth => _queue.Count;
    public double AverageQueueWaitMilliseconds => ChunksWritten > 0 ? _queueWaitTotalMs / ChunksWritten : 0;
    public double PeakQueueWaitMilliseconds { get; private set; }
    public long ChunksEnqueued => Interlocked.Read(ref _chunksEnqueued);
    public long ChunksWritten => Interlocked.Read(ref _chunksWritten);
    public long QueueStarvations => Interlocked.Read(ref _queueStarvations);
    /// <summary>
    /// How far the output's clock runs from the system clock, read from the renderer's position.
    /// </summary>
    public double PlaybackClockPpm { get; private set; }
    /// <summary>
    /// How much faster than its nominal rate the output is fed to hold its buffered level; positive
    /// when the output's clock runs faster than the capture's.
    /// </summary>
    public double RateCorrectionPpm { get; private set; }

    public bool Initialize(AudioFormat captureFormat)
    {
        _captureFormat = captureFormat;
        SetState(OutputDeviceState.Connecting);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            _device = enumerator.GetDevice(EndpointId);
            _renderer = new DirectWasapiRenderEndpoint(_device, AudioClientShareMode.Shared, true, RenderLatencyMs, _logger);
            var format = _renderer.OutputWaveFormat;
            CurrentFormat = new AudioFormat { SampleRate = format.SampleRate, Channels = format.Channels, BitsPerSample = format.BitsPerSample };
            ReportedHardwareLatencyMs = (int)Math.Round(_renderer.GetStreamLatencyMilliseconds());
            _provider = new BufferedWaveProvider(format)
            {
                BufferDuration = TimeSpan.FromMilliseconds(ProviderBufferMs),
                DiscardOnBufferOverflow = true
            };
            _tracking = new TrackingWaveProvider(_provider, _ => Interlocked.Increment(ref Stats.Underruns));
            // The renderer primes the device with silence until the first buffers have arrived.
            _tracking.SetStartupHoldSilence(true);
            _delay = CreateDelayBuffer(format);
            _renderer.PlaybackStopped += OnPlaybackStopped;
            _renderer.Init(_tracking);
            _renderer.Play();
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = $"Talvotia output {DeviceName}" };
            _worker.Start();
            SetState(OutputDeviceState.Playing);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open output {Name} ({Id})", DeviceName, EndpointId);
            ReleaseDevice();
            Fail(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs on the capture thread, so it only queues the buffer. A buffer that does not fit is
    /// dropped and counted as a glitch.
    /// </summary>
    public void EnqueueAudio(byte[] frame, int byteCount, float masterVolume, bool masterMute, long captureTick)
    {
        if (!_queue.TryEnqueue(new QueuedChunk(frame, byteCount, masterVolume, masterMute, Stopwatch.GetTimestamp())))
        {
            Interlocked.Increment(ref Stats.BufferGlitches);
            return;
        }
        Interlocked.Increment(ref _chunksEnqueued);
        _chunkReady.Set();
    }

    public void SetAutomaticAlignmentDelay(int delayMs)
    {
        if (_alignmentDelayMs == delayMs) return;
        _alignmentDelayMs = delayMs;
        _delayChanged = true;
    }

    public void Pause()
    {
        if (_state != OutputDeviceState.Playing) return;
        _renderer?.Pause();
        SetState(OutputDeviceState.Paused);
    }

    public void Resume()
    {
        if (_state != OutputDeviceState.Paused || _tracking == null) return;
        // The rehold flag goes first, so the worker cannot release this hold on what was buffered
        // before the pause.
        _rehold = true;
        _tracking.SetStartupHoldSilence(true);
        _renderer?.Play();
        SetState(OutputDeviceState.Playing);
    }

    public void Stop()
    {
        _renderer?.Stop();
        SetState(OutputDeviceState.Disconnected);
    }

    private void WorkerLoop()
    {
        while (!_stopping)
        {
            if (!_chunkReady.WaitOne(StarvationTimeoutMs))
            {
                if (_state == OutputDeviceState.Playing) Interlocked.Increment(ref _queueStarvations);
                continue;
            }
            while (!_stopping && _queue.TryDequeue(out var chunk))
            {
                try { Process(chunk!); }
                catch (Exception ex) { _logger.LogWarning(ex, "Could not process audio for {Name}", DeviceName); }
            }
        }
    }

    private void Process(QueuedChunk chunk)
    {
        var waitedMs = Stopwatch.GetElapsedTime(chunk.EnqueuedTicks).TotalMilliseconds;
        _queueWaitTotalMs += waitedMs;
        PeakQueueWaitMilliseconds = Math.Max(PeakQueueWaitMilliseconds, waitedMs);
        var format = _renderer!.OutputWaveFormat;
        if (_rehold || _delayChanged) Rehold(format);

        var inputChannels = _captureFormat.Channels;
        var frames = chunk.ByteCount / (sizeof(float) * inputChannels);
        if (_input.Length < frames * inputChannels) _input = new float[frames * inputChannels];
        Buffer.BlockCopy(chunk.Frame, 0, _input, 0, frames * inputChannels * sizeof(float));
        var outputRate = (int)Math.Round(format.SampleRate * (1 + RateCorrectionPpm / 1e6));
        var output = _converter.Convert(_input, frames, _captureFormat.SampleRate, outputRate, inputChannels, format.Channels, out var outputFrames);
        var gain = _isMuted || chunk.MasterMute ? 0f : _volume * chunk.MasterVolume;
        var samples = outputFrames * format.Channels;
        for (var i = 0; i < samples; i++) output[i] *= gain;

        var bytes = samples * sizeof(float);
        if (_bytes.Length < bytes) _bytes = new byte[bytes];
        Buffer.BlockCopy(output, 0, _bytes, 0, bytes);
        if (!_delay!.TryWrite(_bytes, 0, bytes)) Interlocked.Increment(ref Stats.BufferGlitches);
        int released;
        while ((released = _delay.ReadExcess(_bytes, 0, _bytes.Length)) > 0)
        {
            if (_provider!.BufferedBytes + released > _provider.BufferLength)
            {
                Interlocked.Increment(ref Stats.BufferGlitches);
                continue;
            }
            _provider.AddSamples(_bytes, 0, released);
            _framesWritten += released / format.BlockAlign;
        }
        Interlocked.Increment(ref _chunksWritten);
        TrackLevel(format);
    }

    /// <summary>
    /// After a resume or a change of delay, what is buffered is dropped and the renderer plays
    /// silence until the provider holds its target again, so the change is one gap, not a string of
    /// underruns.
    /// </summary>
    private void Rehold(WaveFormat format)
    {
        _tracking!.SetStartupHoldSilence(true);
        if (_delayChanged)
        {
            _delayChanged = false;
            _delay = CreateDelayBuffer(format);
        }
        _provider!.ClearBuffer();
        _clockReferenceTicks = 0;
        _rehold = false;
    }

    /// <summary>
    /// Ends the hold once the provider holds its target, then follows the renderer's clock: the
    /// frames written less the frames played is the level, which the rate correction holds at
    /// what it was when playback began.
    /// </summary>
    private void TrackLevel(WaveFormat format)
    {
        var bufferedMs = _provider!.BufferedDuration.TotalMilliseconds;
        PeakBufferedMilliseconds = Math.Max(PeakBufferedMilliseconds, bufferedMs);
        if (_tracking!.StartupHoldSilence)
        {
            if (_rehold || bufferedMs < TargetBufferedMs) return;
            _tracking.SetStartupHoldSilence(false);
            _levelBaselineMs = null;
            return;
        }
        var now = Stopwatch.GetTimestamp();
        var playedBytes = _renderer!.GetPosition();
        if (_clockReferenceTicks == 0)
        {
            _clockReferenceTicks = now;
            _clockReferenceBytes = playedBytes;
        }
        else
        {
            var elapsedSeconds = (now - _clockReferenceTicks) / (double)Stopwatch.Frequency;
            var playedSeconds = (playedBytes - _clockReferenceBytes) / (double)format.AverageBytesPerSecond;
            PlaybackClockPpm = (playedSeconds / elapsedSeconds - 1) * 1e6;
        }
        var levelMs = (_framesWritten - playedBytes / format.BlockAlign) * 1000.0 / format.SampleRate;
        if (_levelBaselineMs is not { } baselineMs)
        {
            _levelBaselineMs = _smoothedLevelMs = levelMs;
            return;
        }
        _smoothedLevelMs += (levelMs - _smoothedLevelMs) * LevelSmoothing;
        RateCorrectionPpm = Math.Clamp((baselineMs - _smoothedLevelMs) * CorrectionPpmPerMs, -MaxCorrectionPpm, MaxCorrectionPpm);
    }

    private FixedAudioDelayBuffer CreateDelayBuffer(WaveFormat format)
        => new(format.AverageBytesPerSecond, format.BlockAlign, _latencyCompensationMs + _alignmentDelayMs);

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null) return;
        _logger.LogError(e.Exception, "Output {Name} stopped playing", DeviceName);
        Fail(e.Exception);
    }

    private void Fail(Exception ex)
    {
        SetState(OutputDeviceState.Error);
        Error?.Invoke(this, new OutputErrorEventArgs { EndpointId = EndpointId, Exception = ex });
    }

    private void SetState(OutputDeviceState state)
    {
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(this, state);
    }

    private void ReleaseDevice()
    {
        _renderer?.Dispose();
        _renderer = null;
        _device?.Dispose();
        _device = null;
    }

    public void Dispose()
    {
        _stopping = true;
        _queue.Close();
        _chunkReady.Set();
        _worker?.Join();
        ReleaseDevice();
        _chunkReady.Dispose();
    }

    private sealed record QueuedChunk(byte[] Frame, int ByteCount, float MasterVolume, bool MasterMute, long EnqueuedTicks);
}

/// <summary>
/// Underruns: times the renderer had to fill silence. BufferGlitches: buffers dropped.
/// </summary>
internal sealed class OutputStats
{
    public long Underruns;
    public long BufferGlitches;
}
