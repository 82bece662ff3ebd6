/*
 * Builds human-readable troubleshooting text from the audio engine, device manager, settings and
 * license services. GetDiagnosticsReport writes a multi-section report, and GetCompactDiagnostics
 * writes a one-line summary. Each call asks the engine for a fresh diagnostics snapshot and reads
 * the device list again, so the two methods keep no state between calls and can be called in any
 * order.
 */
using System;
using System.Linq;
using System.Text;
using Talvotia.Core.Audio;
using Talvotia.Core.Devices;
using Talvotia.Core.Licensing;
using Microsoft.Extensions.Logging;
using Talvotia.Core.Settings;

namespace Talvotia.Core.Diagnostics;

/// <summary>
/// Collects and formats diagnostic information for troubleshooting.
/// </summary>
public sealed class DiagnosticsService
{
    /// <summary>
    /// These five services are set once by the constructor and are only read afterwards.
    /// </summary>
    private readonly IAudioEngine _audioEngine;
    private readonly IDeviceManager _deviceManager;
    private readonly ISettingsService _settings;
    private readonly ILicenseService _license;
    private readonly ILogger<DiagnosticsService> _logger;

    /// <summary>
    /// Stores the injected services as given, without checking them; they are first used when a
    /// report method runs.
    /// </summary>
    public DiagnosticsService(
        IAudioEngine audioEngine,
        IDeviceManager deviceManager,
        ISettingsService settings,
        ILicenseService license,
        ILogger<DiagnosticsService> logger)
    {
        _audioEngine = audioEngine;
        _deviceManager = deviceManager;
        _settings = settings;
        _license = license;
        _logger = logger;
    }

    /// <summary>
    /// Generates a comprehensive diagnostics report.
    /// </summary>
    public string GetDiagnosticsReport()
    {
        // Sections are appended in a fixed order: header, system, application, audio engine,
        // capture, outputs, detected devices, then footer.
        var sb = new StringBuilder();
        sb.AppendLine("═══════════════════════════════════════");
        sb.AppendLine("  TALVOTIA DIAGNOSTICS");
        // Uses local time, not UTC, so reports from different machines may not line up directly.
        sb.AppendLine($"  {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("═══════════════════════════════════════");
        sb.AppendLine();

        // System info
        sb.AppendLine("── SYSTEM ──");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        var arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        sb.AppendLine($"Architecture: {Environment.ProcessorCount} cores, {arch}");
        sb.AppendLine($"Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        // The working set is in bytes, and integer division by 1024 twice truncates to whole
        // megabytes, for example 157,810,688 bytes becomes 150 MB.
        sb.AppendLine($"Memory: {System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024} MB");
        sb.AppendLine();

        // Application info
        sb.AppendLine("── APPLICATION ──");
        // Falls back to 1.0.0 when there is no entry assembly or its name carries no version.
        sb.AppendLine($"Version: {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)}");
        sb.AppendLine($"License: {_license.CurrentState}");
        sb.AppendLine($"Theme: {_settings.Settings.Theme}");
        sb.AppendLine();

        // Audio engine diagnostics
        var engineDiag = _audioEngine.GetDiagnostics();
        sb.AppendLine("── AUDIO ENGINE ──");
        sb.AppendLine($"State: {engineDiag.State}");
        // Whole hours are printed in full, so an uptime of 26 hours shows as 26:00:00.
        sb.AppendLine($"Uptime: {(int)engineDiag.Uptime.TotalHours:00}:{engineDiag.Uptime:mm\\:ss}");
        sb.AppendLine();

        // Capture
        sb.AppendLine("── CAPTURE ──");
        sb.AppendLine($"State: {engineDiag.CaptureState}");
        sb.AppendLine($"Device: {engineDiag.CaptureDeviceName ?? "None"}");
        sb.AppendLine($"Format: {engineDiag.CaptureFormat?.ToString() ?? "N/A"}");
        sb.AppendLine($"Device ID: {engineDiag.CaptureDeviceId ?? "N/A"}");
        sb.AppendLine();

        // Outputs
        sb.AppendLine($"── OUTPUTS ({engineDiag.Outputs.Count}) ──");
        foreach (var output in engineDiag.Outputs)
        {
            sb.AppendLine($"  {output.DeviceName}");
            sb.AppendLine($"    State: {output.State}");
            sb.AppendLine($"    Format: {output.Format?.ToString() ?? "N/A"}");
            // P0 prints the volume as a whole percentage, so 0.75 becomes 75% (spacing depends on
            // the current culture).
            sb.AppendLine($"    Volume: {output.Volume:P0}, Muted: {output.IsMuted}");
            sb.AppendLine($"    Latency: {output.LatencyMs}ms");
            sb.AppendLine($"    Underruns: {output.Underruns}, Glitches: {output.BufferGlitches}");
        }
        sb.AppendLine();

        // Device details
        var devices = _deviceManager.Devices;
        sb.AppendLine($"── DETECTED DEVICES ({devices.Count}) ──");
        foreach (var dev in devices)
        {
            sb.AppendLine($"  {dev.Name}");
            sb.AppendLine($"    ID: {dev.EndpointId}");
            sb.AppendLine($"    Type: {dev.ConnectionType}, Form: {dev.FormFactor}");
            sb.AppendLine($"    Default: {dev.IsDefault}, Connected: {dev.IsConnected}");
            // Only the first supported format is shown, and a device with none gets no format
            // line.
            if (dev.SupportedFormats.Any())
            {
                var fmt = dev.SupportedFormats.First();
                sb.AppendLine($"    Format: {fmt.SampleRate}Hz, {fmt.Channels}ch, {fmt.BitsPerSample}bit");
            }
        }
        sb.AppendLine();

        sb.AppendLine("═══════════════════════════════════════");
        sb.AppendLine("  End of diagnostics report");
        sb.AppendLine("═══════════════════════════════════════");

        return sb.ToString();
    }

    /// <summary>
    /// Gets a compact one-line diagnostics summary.
    /// </summary>
    public string GetCompactDiagnostics()
    {
        var diag = _audioEngine.GetDiagnostics();
        return $"Talvotia {System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0"} | " +
               $"Engine: {diag.State} | Capture: {diag.CaptureState} ({diag.CaptureFormat}) | " +
               $"Outputs: {diag.ActiveOutputCount}/{diag.Outputs.Count} | " +
               $"Devices: {_deviceManager.Devices.Count} | License: {_license.CurrentState}";
    }
}
