using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Talvotia.Core.Audio;
using Talvotia.Core.Audio.Models;
using Talvotia.Core.Devices;
using Talvotia.Core.Diagnostics;
using Talvotia.Core.Licensing;
using Talvotia.Core.Settings;
using Talvotia.Stubs;
using static Talvotia.Core.Tests.TestProfile;

namespace Talvotia.Core.Tests;

public sealed class DiagnosticsServiceTests
{
    [Fact]
    public async Task The_report_describes_capture_outputs_devices_theme_and_licence()
    {
        using var profile = WithOutputs();
        var saved = new JsonSettingsService(NullLogger<JsonSettingsService>.Instance);
        saved.Settings.Theme = ThemeMode.Light;
        // Save now, because CreateDiagnosticsAsync makes its own settings service and loads it
        // from disk, so the Light theme can only reach the report through the file.
        await saved.SaveAsync();
        using var devices = new WasapiDeviceManager(NullLogger<WasapiDeviceManager>.Instance);
        using var engine = new WasapiAudioEngine(NullLogger<WasapiAudioEngine>.Instance, devices);
        var diagnostics = await CreateDiagnosticsAsync(engine, devices);
        Assert.True(await engine.StartCaptureAsync());
        // The report prints this 0.5 volume with the P0 format, so the expected line below uses
        // the same format and its text follows the current culture.
        Assert.True(await engine.AddOutputAsync(Mono, 0.5f));
        // The pause lets capture and the output run before the reports are read, so the output's
        // state can show as Playing.
        await Task.Delay(300);

        var report = diagnostics.GetDiagnosticsReport();
        var compact = diagnostics.GetCompactDiagnostics();
        await engine.StopAsync();

        // Lines joins with Environment.NewLine, so each expected block has to appear as
        // consecutive lines with exactly this indentation.
        Assert.Contains(Lines("── CAPTURE ──", "State: Capturing", "Device: Speakers", "Format: 48000 Hz, 2ch, 32bit"), report);
        Assert.Contains(Lines("  USB Speaker", "    State: Playing", "    Format: 44100 Hz, 1ch, 32bit", $"    Volume: {0.5f:P0}, Muted: False"), report);
        // The headphones were never added as an output, yet they are still listed among the
        // devices.
        Assert.Contains(Lines("  Headphones", $"    ID: {Headphones}", "    Type: Bluetooth, Form: Headphones"), report);
        Assert.Contains(Lines("License: Unlicensed", "Theme: Light"), report);
        Assert.Contains("Outputs: 1/1", compact);
    }

    [Fact]
    public async Task Uptime_is_printed_in_whole_hours()
    {
        using var profile = WithOutputs();
        using var devices = new WasapiDeviceManager(NullLogger<WasapiDeviceManager>.Instance);
        // Any engine call other than GetDiagnostics throws, so building the service and its report
        // must touch nothing else on the engine.
        var engine = DispatchProxy.Create<IAudioEngine, FixedDiagnosticsEngine>();
        ((FixedDiagnosticsEngine)(object)engine).Diagnostics = new EngineDiagnostics { Uptime = new TimeSpan(1, 2, 3, 4) };

        var report = (await CreateDiagnosticsAsync(engine, devices)).GetDiagnosticsReport();

        // One day, 2 h, 3 min and 4 s comes out as 26:03:04, with the day folded into the hours.
        Assert.Contains("Uptime: 26:03:04", report);
    }

    private static async Task<DiagnosticsService> CreateDiagnosticsAsync(IAudioEngine engine, IDeviceManager devices)
    {
        var settings = new JsonSettingsService(NullLogger<JsonSettingsService>.Instance);
        await settings.LoadAsync();
        var license = new LicenseService(new HttpClient(new LicenseServerStandIn()) { BaseAddress = new Uri("http://localhost/") },
            NullLogger<LicenseService>.Instance);
        // The profile has no stored trial or key, so the licence stays Unlicensed, which the first
        // test expects.
        await license.InitializeAsync();
        return new DiagnosticsService(engine, devices, settings, license, NullLogger<DiagnosticsService>.Instance);
    }

    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    /// <summary>
    /// An engine that answers GetDiagnostics only.
    /// </summary>
    public class FixedDiagnosticsEngine : DispatchProxy
    {
        public EngineDiagnostics? Diagnostics { get; set; }

        /// <summary>
        /// The name check covers every member, including event accessors, and unknown calls throw
        /// NotSupportedException with the method name.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod?.Name == nameof(IAudioEngine.GetDiagnostics) ? Diagnostics : throw new NotSupportedException(targetMethod?.Name);
    }
}
