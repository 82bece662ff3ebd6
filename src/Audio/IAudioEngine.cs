using Talvotia.Core.Audio.Models;

namespace Talvotia.Core.Audio;

/// <summary>
/// Captures what the PC plays and shares it to several outputs, each with its own volume, mute
/// and latency.
/// </summary>
public interface IAudioEngine : IDisposable
{
    EngineState State { get; }
    AudioFormat? CaptureFormat { get; }
    event EventHandler<EngineState>? StateChanged;
    event EventHandler<AudioFormat>? CaptureFormatChanged;
    event EventHandler<OutputStateChangedEventArgs>? OutputStateChanged;
    event EventHandler<OutputErrorEventArgs>? OutputError;
    string? GetCaptureDeviceEndpointId();
    Task<bool> StartCaptureAsync();
    bool SetNativeCaptureEndpointPlayback(bool enabled);
    Task StopCaptureAsync();
    Task<bool> AddOutputAsync(string endpointId, float volume = 1.0f, int latencyCompensationMs = 0);
    Task RemoveOutputAsync(string endpointId);
    void SetOutputVolume(string endpointId, float volume);
    void SetOutputMute(string endpointId, bool muted);
    void SetMasterVolume(float volume);
    void SetMasterMute(bool muted);
    void SetLatencyCompensation(string endpointId, int ms);
    Task PauseAsync();
    Task ResumeAsync();
    Task StopAsync();
    EngineDiagnostics GetDiagnostics();
    /// <summary>
    /// The output's volume times the master volume; zero while the master is muted.
    /// </summary>
    float GetEffectiveVolume(string endpointId);
}
