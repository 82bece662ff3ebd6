/*
 * Captures what the default render endpoint is playing through WASAPI loopback and copies each
 * captured buffer to a set of extra output channels, keyed by endpoint id. Start, stop, pause,
 * resume and output add/remove run one at a time under a single semaphore. Volume, mute and
 * latency setters and the capture callback do not take it. The capture endpoint itself cannot be
 * an output; its native playback is instead driven through its endpoint volume and mute, whose
 * first values are saved and later put back when capture stops. Callback timing is kept with
 * interlocked counters for diagnostics.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Talvotia.Core.Audio.Models;
using Talvotia.Core.Devices;
using CaptureState = NAudio.CoreAudioApi.CaptureState;

namespace Talvotia.Core.Audio;

public sealed class WasapiAudioEngine : IAudioEngine
{
    private readonly ILogger<WasapiAudioEngine> _logger;
    private readonly IDeviceManager _deviceManager;
    /// <summary>
    /// Output channels by endpoint id; read lock-free by the capture callback while the locked
    /// methods add and remove entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, OutputChannel> _outputs = new();
    private EngineState _state = EngineState.Idle;
    private float _masterVolume = 1.0f;
    private readonly SemaphoreSlim _engineLock = new(1, 1);
    private WasapiCapture? _capture;
    private MMDevice? _captureMMDevice;
    private AudioFormat? _captureFormat;
    private string? _captureDeviceEndpointId;
    /// <summary>
    /// Set to the same id as the capture endpoint at start; the volume and mute setters compare
    /// against this id to route calls to the endpoint instead of a channel.
    /// </summary>
    private string? _defaultDeviceEndpointId;
    private float _originalDefaultEndpointVolume = 1f;
    private bool _originalDefaultEndpointMute;
    /// <summary>
    /// True once the endpoint's volume and mute have been read, so only the first change after a
    /// start is saved and later changes don't overwrite it.
    /// </summary>
    private bool _defaultEndpointStateSaved;
    private bool _nativeCaptureEndpointPlaybackEnabled;
    private float _defaultOutputVolume = 1f;
    private bool _masterMuted;
    private bool _defaultOutputMuted;
    private DateTime? _startTime;
    private bool _disposed;
    /// <summary>
    /// Number of capture callbacks accepted while running; each new value is passed to the channels
    /// with its frame.
    /// </summary>
    private long _captureTicks;
    /// <summary>
    /// Stopwatch timestamp of the previous accepted callback, 0 meaning none yet, so the first
    /// callback after a start records no interval.
    /// </summary>
    private long _lastCaptureTimestampTicks;
    private long _captureIntervalTotalTicks;
    private long _captureIntervalMaxTicks;
    private long _captureIntervalSamples;

    public EngineState State => _state;
    public AudioFormat? CaptureFormat => _captureFormat;
    public event EventHandler<EngineState>? StateChanged;
    public event EventHandler<AudioFormat>? CaptureFormatChanged;
    public event EventHandler<OutputStateChangedEventArgs>? OutputStateChanged;
    public event EventHandler<OutputErrorEventArgs>? OutputError;

    public WasapiAudioEngine(ILogger<WasapiAudioEngine> logger, IDeviceManager deviceManager)
    {
        _logger = logger;
        _deviceManager = deviceManager;
    }

    public string? GetCaptureDeviceEndpointId() => _captureDeviceEndpointId;

    /// <summary>
    /// Returns false without change unless the engine is Idle or Error. Any exception during setup
    /// leaves the engine in Error, from which a new start is allowed.
    /// </summary>
    public async Task<bool> StartCaptureAsync()
    {
        await _engineLock.WaitAsync();
        try
        {
            if (_state is not (EngineState.Idle or EngineState.Error))
            {
                _logger.LogWarning("Cannot start capture in state {State}", _state);
                return false;
            }
            SetState(EngineState.Starting);
            try
            {
                // A capture left by a failed start or a capture error is released before it is
                // replaced.
                _capture?.Dispose();
                _captureMMDevice?.Dispose();
                // Capture always follows the current default render endpoint; when no id is known,
                // the parameterless loopback capture is used and the source is logged as unknown.
                _captureDeviceEndpointId = _deviceManager.GetDefaultRenderEndpointId();
                _defaultDeviceEndpointId = _captureDeviceEndpointId;
                if (!string.IsNullOrEmpty(_captureDeviceEndpointId))
                {
                    try
                    {
                        using var enumerator = new MMDeviceEnumerator();
                        _captureMMDevice = enumerator.GetDevice(_captureDeviceEndpointId);
                        _capture = new StableWasapiLoopbackCapture(_captureMMDevice);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not open default endpoint {Id}; falling back",
                            _captureDeviceEndpointId);
                        _captureMMDevice?.Dispose();
                        _captureMMDevice = null;
                        _capture = new WasapiLoopbackCapture();
                    }
                }
                else
                {
                    _capture = new WasapiLoopbackCapture();
                }
                // The reported format is the capture's own mix format, raised to listeners before
                // recording starts so they see it before any data.
                var captureWaveFormat = _capture.WaveFormat;
                _captureFormat = new AudioFormat
                {
                    SampleRate = captureWaveFormat.SampleRate,
                    Channels = captureWaveFormat.Channels,
                    BitsPerSample = captureWaveFormat.BitsPerSample
                };
                _logger.LogInformation("Capture started: {Format}, source={Source}", _captureFormat,
                    _captureDeviceEndpointId ?? "unknown");
                CaptureFormatChanged?.Invoke(this, _captureFormat);
                _capture.DataAvailable += OnCaptureDataAvailable;
                _capture.RecordingStopped += OnCaptureStopped;
                _capture.StartRecording();
                // Counters are reset after StartRecording, but callbacks that arrive before the
                // state becomes Running are dropped by the data handler, so none of them touch
                // these values.
                _startTime = DateTime.UtcNow;
                _captureTicks = 0;
                _lastCaptureTimestampTicks = 0;
                _captureIntervalTotalTicks = 0;
                _captureIntervalMaxTicks = 0;
                _captureIntervalSamples = 0;
                SetState(EngineState.Running);
                return true;
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to start audio capture"); SetState(EngineState.Error); return false; }
        }
        finally { _engineLock.Release(); }
    }

    /// <summary>
    /// Works only after a capture start has set the endpoint id. Returns false on a missing id or
    /// any device error.
    /// </summary>
    public bool SetNativeCaptureEndpointPlayback(bool enabled)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_captureDeviceEndpointId)) return false;
            if (!_defaultEndpointStateSaved) SaveDefaultEndpointState();
            // Set before ApplyDefaultOutputVolume, which does nothing while this flag is false, so
            // enabling applies the engine's volume at once.
            _nativeCaptureEndpointPlaybackEnabled = enabled;
            using var enumerator = new MMDeviceEnumerator();
            using var endpoint = enumerator.GetDevice(_captureDeviceEndpointId);
            var endpointVolume = endpoint.AudioEndpointVolume;
            if (enabled)
            {
                endpointVolume.Mute = false;
                ApplyDefaultOutputVolume();
            }
            else
            {
                endpointVolume.Mute = true;
            }
            _logger.LogInformation("Native playback for capture endpoint {Id}: {Enabled}", _captureDeviceEndpointId, enabled);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not change native playback state for capture endpoint {Id}", _captureDeviceEndpointId);
            return false;
        }
    }

    /// <summary>
    /// Errors here reach the caller's catch, so a failed save makes
    /// SetNativeCaptureEndpointPlayback return false before anything is changed.
    /// </summary>
    private void SaveDefaultEndpointState()
    {
        if (string.IsNullOrWhiteSpace(_captureDeviceEndpointId)) return;
        using var enumerator = new MMDeviceEnumerator();
        using var endpoint = enumerator.GetDevice(_captureDeviceEndpointId);
        var endpointVolume = endpoint.AudioEndpointVolume;
        _originalDefaultEndpointVolume = endpointVolume.MasterVolumeLevelScalar;
        _originalDefaultEndpointMute = endpointVolume.Mute;
        _defaultEndpointStateSaved = true;
    }

    private void ApplyDefaultOutputVolume()
    {
        // Outside native playback the endpoint's own volume is left alone, so volume and mute
        // changes only take effect on the endpoint while it is enabled.
        if (!_nativeCaptureEndpointPlaybackEnabled || string.IsNullOrWhiteSpace(_captureDeviceEndpointId)) return;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var endpoint = enumerator.GetDevice(_captureDeviceEndpointId);
            var endpointVolume = endpoint.AudioEndpointVolume;
            // The combined value is clamped to [0, 1]. Example: output 0.8 and master 0.5 give
            // 0.4. A muted master gives 0, which also sets the endpoint's mute, as does a muted
            // default output.
            var value = Math.Clamp(_defaultOutputVolume * (_masterMuted ? 0f : _masterVolume), 0f, 1f);
            endpointVolume.MasterVolumeLevelScalar = value;
            endpointVolume.Mute = _defaultOutputMuted || value <= 0.0001f;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not apply Talvotia volume to default endpoint"); }
    }

    /// <summary>
    /// Puts back the volume and mute saved by the first native playback change. Clearing both flags
    /// in finally means the next enable after a restart saves a fresh copy, even if restoring
    /// failed.
    /// </summary>
    private void RestoreDefaultEndpointState()
    {
        if (!_defaultEndpointStateSaved || string.IsNullOrWhiteSpace(_defaultDeviceEndpointId)) return;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var endpoint = enumerator.GetDevice(_defaultDeviceEndpointId);
            var endpointVolume = endpoint.AudioEndpointVolume;
            endpointVolume.MasterVolumeLevelScalar = _originalDefaultEndpointVolume;
            endpointVolume.Mute = _originalDefaultEndpointMute;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not restore default endpoint volume state"); }
        finally { _defaultEndpointStateSaved = false; _nativeCaptureEndpointPlaybackEnabled = false; }
    }

    /// <summary>
    /// Releases only the capture and its endpoint state; output channels and the engine state are
    /// left as they are.
    /// </summary>
    public async Task StopCaptureAsync()
    {
        await _engineLock.WaitAsync();
        try
        {
            if (_capture != null)
            {
                try
                {
                    // Handlers are removed before stopping, so the stop does not reach
                    // OnCaptureStopped and cannot move the engine to Error.
                    _capture.DataAvailable -= OnCaptureDataAvailable;
                    _capture.RecordingStopped -= OnCaptureStopped;
                    if (_capture.CaptureState == CaptureState.Capturing) _capture.StopRecording();
                    _capture.Dispose();
                    // Must run before the ids below are cleared, because it reads the default
                    // endpoint id.
                    RestoreDefaultEndpointState();
                    _capture = null;
                    try { _captureMMDevice?.Dispose(); } catch { }
                    _captureMMDevice = null;
                    _captureFormat = null;
                    _captureDeviceEndpointId = null;
                    _defaultDeviceEndpointId = null;
                    _startTime = null;
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Error stopping capture"); }
            }
        }
        finally { _engineLock.Release(); }
    }

    /// <summary>
    /// Returns false if the id is the capture endpoint, is already present, is unknown to the
    /// device manager, or its channel fails to initialize.
    /// </summary>
    public async Task<bool> AddOutputAsync(string endpointId, float volume = 1.0f, int latencyCompensationMs = 0)
    {
        await _engineLock.WaitAsync();
        try
        {
            // Playing into the endpoint being loopback-captured would put the copied audio back
            // into the capture.
            if (!string.IsNullOrEmpty(_captureDeviceEndpointId) && endpointId == _captureDeviceEndpointId)
            {
                _logger.LogWarning(
                    "REJECTED output {Id} — it is the loopback capture source",
                    endpointId);
                return false;
            }
            if (_outputs.ContainsKey(endpointId))
            {
                _logger.LogWarning("Output {Id} already exists", endpointId);
                return false;
            }
            var device = _deviceManager.GetDevice(endpointId);
            if (device == null) { _logger.LogError("Device {Id} not found in device manager", endpointId); return false; }
            // Without a running capture the channel is set up for 48000 Hz, 2 channels, 32 bits.
            var captureFmt = _captureFormat ?? new AudioFormat { SampleRate = 48000, Channels = 2, BitsPerSample = 32 };
            var channel = new OutputChannel(endpointId, device.Name, volume, latencyCompensationMs, _logger);
            if (!channel.Initialize(captureFmt)) { _logger.LogError("Failed to initialize output: {Name}", device.Name); return false; }
            channel.StateChanged += OnOutputChannelStateChanged;
            channel.Error += OnOutputChannelError;
            if (_outputs.TryAdd(endpointId, channel))
            {
                // Each successful add while running or starting recomputes delays across all
                // playing outputs, including those added earlier.
                if (_state == EngineState.Running || _state == EngineState.Starting) AlignInitialOutputLatencies();
                _logger.LogInformation("Added output: {Name} (format: {Fmt}, reportedLatency={Latency}ms)", device.Name, channel.CurrentFormat, channel.ReportedHardwareLatencyMs);
                return true;
            }
            channel.Dispose(); return false;
        }
        finally { _engineLock.Release(); }
    }

    /// <summary>
    /// Delays each playing output so all match the slowest reported hardware latency. Example:
    /// reported 20, 35 and 50 ms give a target of 50 and delays of 30, 15 and 0 ms. With fewer than
    /// two playing outputs nothing changes.
    /// </summary>
    private void AlignInitialOutputLatencies()
    {
        var channels = _outputs.Values
            .Where(ch => ch.State == OutputDeviceState.Playing)
            .ToArray();
        if (channels.Length < 2) return;
        var target = channels.Max(ch => ch.ReportedHardwareLatencyMs);
        foreach (var channel in channels)
        {
            var delay = Math.Max(0, target - channel.ReportedHardwareLatencyMs);
            channel.SetAutomaticAlignmentDelay(delay);
        }
        _logger.LogInformation("Initial output alignment target: {TargetLatency}ms across {Count} outputs",
            target, channels.Length);
    }

    public async Task RemoveOutputAsync(string endpointId)
    {
        await _engineLock.WaitAsync();
        try
        {
            if (_outputs.TryRemove(endpointId, out var channel))
            {
                channel.StateChanged -= OnOutputChannelStateChanged;
                channel.Error -= OnOutputChannelError;
                channel.Dispose();
            }
        }
        finally { _engineLock.Release(); }
    }

    /// <summary>
    /// The value is clamped to [0, 1]. The default endpoint id goes to the stored default volume;
    /// any other id unknown to the engine is ignored.
    /// </summary>
    public void SetOutputVolume(string endpointId, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        if (!string.IsNullOrEmpty(_defaultDeviceEndpointId) && endpointId == _defaultDeviceEndpointId)
        {
            _defaultOutputVolume = volume;
            ApplyDefaultOutputVolume();
        }
        else if (_outputs.TryGetValue(endpointId, out var ch)) ch.Volume = volume;
    }

    public void SetOutputMute(string endpointId, bool muted)
    {
        if (!string.IsNullOrEmpty(_defaultDeviceEndpointId) && endpointId == _defaultDeviceEndpointId)
        {
            // The default endpoint's mute is only touched while native playback is enabled;
            // otherwise the call has no effect and the stored flag stays as it was.
            if (!_nativeCaptureEndpointPlaybackEnabled) return;
            _defaultOutputMuted = muted;
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var endpoint = enumerator.GetDevice(_defaultDeviceEndpointId);
                endpoint.AudioEndpointVolume.Mute = muted;
                // Unmuting reapplies the combined volume, so a muted master or a zero product
                // mutes the endpoint again.
                if (!muted) ApplyDefaultOutputVolume();
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Could not set default endpoint mute state"); }
        }
        else if (_outputs.TryGetValue(endpointId, out var ch)) ch.IsMuted = muted;
    }

    public void SetMasterVolume(float volume)
    {
        _masterVolume = Math.Clamp(volume, 0f, 1f);
        ApplyDefaultOutputVolume();
    }

    public void SetMasterMute(bool muted)
    {
        _masterMuted = muted;
        ApplyDefaultOutputVolume();
    }

    public void SetLatencyCompensation(string endpointId, int ms)
    {
        // The value is passed to the channel as given, with no range check here.
        if (_outputs.TryGetValue(endpointId, out var ch)) ch.LatencyCompensationMs = ms;
    }

    public async Task PauseAsync()
    {
        await _engineLock.WaitAsync();
        // Only from Running. Stopping the recording without an error does not move the engine to
        // Error, because OnCaptureStopped acts only on an exception.
        try { if (_state == EngineState.Running) { _capture?.StopRecording(); foreach (var ch in _outputs.Values) ch.Pause(); SetState(EngineState.Paused); } }
        finally { _engineLock.Release(); }
    }

    public async Task ResumeAsync()
    {
        await _engineLock.WaitAsync();
        // Outputs resume before capture restarts, so the first new buffers find the channels
        // ready.
        try { if (_state == EngineState.Paused) { foreach (var ch in _outputs.Values) ch.Resume(); _capture?.StartRecording(); SetState(EngineState.Running); } }
        finally { _engineLock.Release(); }
    }

    /// <summary>
    /// Full teardown: capture and every output are stopped and disposed, the endpoint state is
    /// restored, and the engine returns to Idle. Each step's errors are swallowed so the remaining
    /// steps still run.
    /// </summary>
    public async Task StopAsync()
    {
        await _engineLock.WaitAsync();
        try
        {
            SetState(EngineState.Stopping);
            try { _capture?.StopRecording(); } catch { }
            foreach (var ch in _outputs.Values)
            {
                try
                {
                    ch.Stop();
                    ch.StateChanged -= OnOutputChannelStateChanged;
                    ch.Error -= OnOutputChannelError;
                    ch.Dispose();
                }
                catch { }
            }
            _outputs.Clear();
            try { _capture?.Dispose(); } catch { }
            RestoreDefaultEndpointState();
            _capture = null;
            try { _captureMMDevice?.Dispose(); } catch { }
            _captureMMDevice = null;
            _captureFormat = null;
            _captureDeviceEndpointId = null;
            _defaultDeviceEndpointId = null;
            _startTime = null;
            SetState(EngineState.Idle);
        }
        finally { _engineLock.Release(); }
    }

    /// <summary>
    /// Builds a snapshot without the lock, reading fields that other threads may be changing, so
    /// the figures are approximate.
    /// </summary>
    public EngineDiagnostics GetDiagnostics()
    {
        var outputDiags = _outputs.Values.Select(ch => new OutputDiagnostics
        {
            DeviceId = ch.EndpointId, DeviceName = ch.DeviceName, State = ch.State,
            Format = ch.CurrentFormat, Volume = ch.Volume, IsMuted = ch.IsMuted,
            LatencyMs = ch.LatencyCompensationMs,
            Underruns = ch.Stats.Underruns, BufferGlitches = ch.Stats.BufferGlitches,
            BufferedMs = ch.BufferedMilliseconds,
            QueueDepth = ch.QueueDepth,
            AverageQueueWaitMs = ch.AverageQueueWaitMilliseconds,
            PeakQueueWaitMs = ch.PeakQueueWaitMilliseconds,
            PeakBufferedMs = ch.PeakBufferedMilliseconds,
            ChunksEnqueued = ch.ChunksEnqueued,
            ChunksWritten = ch.ChunksWritten,
            QueueStarvations = ch.QueueStarvations,
            PlaybackClockPpm = ch.PlaybackClockPpm,
            RateCorrectionPpm = ch.RateCorrectionPpm
        }).ToList();
        return new EngineDiagnostics
        {
            State = _state,
            CaptureState = _capture?.CaptureState == CaptureState.Capturing ? Models.CaptureState.Capturing : Models.CaptureState.Stopped,
            CaptureFormat = _captureFormat,
            CaptureDeviceId = _captureDeviceEndpointId,
            CaptureDeviceName = _captureDeviceEndpointId == null ? null : _deviceManager.GetDevice(_captureDeviceEndpointId)?.Name ?? "Default",
            ActiveOutputCount = outputDiags.Count(o => o.State == OutputDeviceState.Playing),
            CaptureCallbacks = Interlocked.Read(ref _captureTicks),
            AverageCaptureIntervalMs = GetCaptureIntervalMs(),
            MaxCaptureIntervalMs = _captureIntervalMaxTicks > 0
                ? _captureIntervalMaxTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency
                : 0,
            Outputs = outputDiags,
            Uptime = _startTime.HasValue ? DateTime.UtcNow - _startTime.Value : TimeSpan.Zero,
        };
    }

    /// <summary>
    /// Mean interval between accepted callbacks, 0 before two have arrived. Example: 300,000 ticks
    /// over 3 samples at 10,000,000 per second gives 30 ms total and 10 ms average.
    /// </summary>
    private double GetCaptureIntervalMs()
    {
        var samples = Interlocked.Read(ref _captureIntervalSamples);
        if (samples <= 0) return 0;
        var totalTicks = Interlocked.Read(ref _captureIntervalTotalTicks);
        return totalTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency / samples;
    }

    /// <summary>
    /// Product of the output's volume and the master volume, or 0 when master is muted. An unknown
    /// id counts as 1, so the result is just the master level.
    /// </summary>
    public float GetEffectiveVolume(string endpointId)
    {
        var outputVol = (!string.IsNullOrEmpty(_defaultDeviceEndpointId)
                && endpointId == _defaultDeviceEndpointId)
            ? _defaultOutputVolume
            : _outputs.TryGetValue(endpointId, out var ch) ? ch.Volume : 1f;
        var masterVol = _masterMuted ? 0f : _masterVolume;
        return outputVol * masterVol;
    }

    /// <summary>
    /// Runs on the capture thread. Empty buffers and any buffer received while not Running are
    /// dropped and not counted.
    /// </summary>
    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_state != EngineState.Running || e.BytesRecorded == 0) return;
        var captureTick = Interlocked.Increment(ref _captureTicks);
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var previous = Interlocked.Exchange(ref _lastCaptureTimestampTicks, now);
        if (previous != 0)
        {
            var interval = now - previous;
            Interlocked.Add(ref _captureIntervalTotalTicks, interval);
            Interlocked.Increment(ref _captureIntervalSamples);
            long observedMax;
            // Lock-free maximum: retries only when another thread changed the stored maximum
            // between the read and the swap, and stops once the stored value is at least this
            // interval.
            do
            {
                observedMax = Volatile.Read(ref _captureIntervalMaxTicks);
                if (interval <= observedMax) break;
            }
            while (Interlocked.CompareExchange(ref _captureIntervalMaxTicks, interval, observedMax) != observedMax);
        }
        // Master volume and mute are read once, so every channel gets the same values for this
        // buffer.
        var masterVol = _masterVolume;
        var masterMute = _masterMuted;
        var byteCount = e.BytesRecorded;
        // One copy is shared by all channels, letting them keep the data after the callback
        // returns and the capture reuses its buffer.
        var frame = new byte[byteCount];
        Buffer.BlockCopy(e.Buffer, 0, frame, 0, byteCount);
        foreach (var ch in _outputs.Values)
        {
            if (ch.State == OutputDeviceState.Playing)
            {
                try
                {
                    ch.EnqueueAudio(
                        frame, byteCount, masterVol, masterMute, captureTick);
                }
                catch (Exception ex) { _logger.LogWarning(ex, "Enqueue error to {Id}", ch.EndpointId); ch.Stats.Underruns++; }
            }
        }
    }

    private void OnCaptureStopped(object? sender, StoppedEventArgs e)
    {
        // Only a stop carrying an exception moves the engine to Error; a requested stop leaves the
        // state to the caller.
        if (e.Exception != null) { _logger.LogError(e.Exception, "Capture stopped with error"); SetState(EngineState.Error); }
    }

    private void OnOutputChannelStateChanged(object? sender, OutputDeviceState state)
    {
        if (sender is OutputChannel ch)
            OutputStateChanged?.Invoke(this, new OutputStateChangedEventArgs { EndpointId = ch.EndpointId, CurrentState = state });
    }

    private void OnOutputChannelError(object? sender, OutputErrorEventArgs e) { OutputError?.Invoke(this, e); }

    private void SetState(EngineState newState)
    {
        // Setting the current state again raises no event.
        if (_state == newState) return;
        _state = newState;
        StateChanged?.Invoke(this, newState);
    }

    /// <summary>
    /// Only the first call stops the engine; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Waits for the stop, which runs on the thread pool so it does not need the caller's
        // context, and so for any operation that holds the lock, before the lock is disposed.
        Task.Run(StopAsync).GetAwaiter().GetResult();
        _engineLock.Dispose();
    }
}
