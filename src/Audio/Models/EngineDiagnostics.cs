namespace Talvotia.Core.Audio.Models;

/// <summary>
/// A snapshot of the engine for the diagnostics report.
/// </summary>
public sealed class EngineDiagnostics
{
    public EngineState State { get; init; }
    public CaptureState CaptureState { get; init; }
    public AudioFormat? CaptureFormat { get; init; }
    public string? CaptureDeviceId { get; init; }
    public string? CaptureDeviceName { get; init; }
    public int ActiveOutputCount { get; init; }
    public long CaptureCallbacks { get; init; }
    public double AverageCaptureIntervalMs { get; init; }
    public double MaxCaptureIntervalMs { get; init; }
    public IReadOnlyList<OutputDiagnostics> Outputs { get; init; } = Array.Empty<OutputDiagnostics>();
    public TimeSpan Uptime { get; init; }
}

/// <summary>
/// A snapshot of one output channel.
/// </summary>
public sealed class OutputDiagnostics
{
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public OutputDeviceState State { get; init; }
    public AudioFormat? Format { get; init; }
    public float Volume { get; init; }
    public bool IsMuted { get; init; }
    public int LatencyMs { get; init; }
    public long Underruns { get; init; }
    public long BufferGlitches { get; init; }
    public double BufferedMs { get; init; }
    public int QueueDepth { get; init; }
    public double AverageQueueWaitMs { get; init; }
    public double PeakQueueWaitMs { get; init; }
    public double PeakBufferedMs { get; init; }
    public long ChunksEnqueued { get; init; }
    public long ChunksWritten { get; init; }
    public long QueueStarvations { get; init; }
    public double PlaybackClockPpm { get; init; }
    public double RateCorrectionPpm { get; init; }
}
