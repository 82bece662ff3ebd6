// Does the host program's part, and no more: shares the PC's sound to every other connected
// output for the given number of seconds, then prints the diagnostics report.
using Microsoft.Extensions.Logging;
using Talvotia.Core.Audio;
using Talvotia.Core.Devices;
using Talvotia.Core.Diagnostics;
using Talvotia.Core.Licensing;
using Talvotia.Core.Settings;
using Talvotia.Stubs;

var seconds = args.Length > 0 ? double.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 3;
using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole(options => options.SingleLine = true));

using var devices = new WasapiDeviceManager(loggerFactory.CreateLogger<WasapiDeviceManager>());
var settings = new JsonSettingsService(loggerFactory.CreateLogger<JsonSettingsService>());
await settings.LoadAsync();
// The licence server stand-in refuses every key; the address is never dialled.
var license = new LicenseService(new HttpClient(new LicenseServerStandIn()) { BaseAddress = new Uri("http://localhost/") },
    loggerFactory.CreateLogger<LicenseService>());
await license.InitializeAsync();
using var engine = new WasapiAudioEngine(loggerFactory.CreateLogger<WasapiAudioEngine>(), devices);
var diagnostics = new DiagnosticsService(engine, devices, settings, license, loggerFactory.CreateLogger<DiagnosticsService>());

if (!await engine.StartCaptureAsync()) return 1;
foreach (var device in devices.Devices.Where(d => d.IsConnected && d.EndpointId != engine.GetCaptureDeviceEndpointId()))
    await engine.AddOutputAsync(device.EndpointId, 1.0f);
await Task.Delay(TimeSpan.FromSeconds(seconds));
Console.WriteLine(diagnostics.GetDiagnosticsReport());
await engine.StopAsync();
return 0;
