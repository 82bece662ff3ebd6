/*
 * Checks that the device manager lists the three test endpoints in order, with their default, form
 * factor, connection, state and single format. It then checks that unplugging the headphones in
 * the profile raises DeviceChanged and updates the listing.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Talvotia.Core.Devices;
using Talvotia.Core.Devices.Models;

namespace Talvotia.Core.Tests;

public sealed class DeviceManagerTests
{
    [Fact]
    public async Task Lists_the_outputs_and_reports_one_that_is_unplugged()
    {
        using var profile = TestProfile.WithOutputs();
        using var manager = new WasapiDeviceManager(NullLogger<WasapiDeviceManager>.Instance);

        Assert.Equal(TestProfile.Pc, manager.GetDefaultRenderEndpointId());
        // Tuples let one assertion check the order and every field. Single requires each device to
        // have exactly one supported format.
        var described = manager.Devices.Select(d => (d.EndpointId, d.Name, d.IsDefault, d.FormFactor, d.ConnectionType, d.IsConnected,
            d.SupportedFormats.Single().SampleRate, d.SupportedFormats.Single().Channels));
        Assert.Equal(new[]
        {
            (TestProfile.Pc, "Speakers", true, DeviceFormFactor.Speakers, DeviceConnectionType.BuiltIn, true, 48000, 2),
            (TestProfile.Mono, "USB Speaker", false, DeviceFormFactor.Speakers, DeviceConnectionType.Usb, true, 44100, 1),
            (TestProfile.Headphones, "Headphones", false, DeviceFormFactor.Headphones, DeviceConnectionType.Bluetooth, true, 48000, 2)
        }, described);

        // Continuations run asynchronously, so the test does not resume on the thread that raised
        // the event.
        var changed = new TaskCompletionSource<DeviceChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.DeviceChanged += (_, e) => changed.TrySetResult(e);
        // Only the headphones' state changes between the two writes.
        profile.WriteEndpoints(TestProfile.PcEndpoint, TestProfile.MonoEndpoint(), TestProfile.HeadphonesEndpoint(state: "Unplugged"));

        // The change must arrive within 10 s, or the test fails.
        var change = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((TestProfile.Headphones, false), (change.Device.EndpointId, change.IsConnected));
        Assert.False(manager.GetDevice(TestProfile.Headphones)!.IsConnected);
    }
}
