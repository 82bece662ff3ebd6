using Talvotia.Core.Devices.Models;

namespace Talvotia.Core.Devices;

/// <summary>
/// The PC's audio outputs, kept current as they are plugged, unplugged or made default.
/// </summary>
public interface IDeviceManager
{
    IReadOnlyList<AudioDevice> Devices { get; }
    /// <summary>
    /// Returns null when no listed output has the given endpoint id.
    /// </summary>
    AudioDevice? GetDevice(string endpointId);
    /// <summary>
    /// Returns null when Windows has no default output.
    /// </summary>
    string? GetDefaultRenderEndpointId();
    event EventHandler<DeviceChangedEventArgs>? DeviceChanged;
}
