using Talvotia.Core.Audio.Models;

namespace Talvotia.Core.Devices.Models;

/// <summary>
/// One audio output endpoint as Windows lists it.
/// </summary>
public sealed class AudioDevice
{
    public string EndpointId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public DeviceConnectionType ConnectionType { get; init; }
    public DeviceFormFactor FormFactor { get; init; }
    public bool IsDefault { get; init; }
    public bool IsConnected { get; init; }
    /// <summary>
    /// The endpoint's shared-mode mix format; empty when it cannot be read.
    /// </summary>
    public IReadOnlyList<AudioFormat> SupportedFormats { get; init; } = Array.Empty<AudioFormat>();
}
