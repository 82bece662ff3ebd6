// Stand-in for Windows' audio endpoints: the device enumerator and its devices, read from the
// endpoints JSON (see StandInEndpoints.cs). All of its endpoints are render endpoints.
using System.Collections;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

public class MMDeviceEnumerator : IDisposable
{
    private readonly StandInSystem _system = StandInSystem.Current;

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        => new(_system.Endpoints
            .Where(e => dataFlow != DataFlow.Capture && (e.State & dwStateMask) != 0)
            .Select(e => new MMDevice(e))
            .ToList());

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        => HasDefaultAudioEndpoint(dataFlow, role)
            ? new MMDevice(_system.Default!)
            : throw HResults.Error("There is no default audio endpoint.", HResults.NotFound);

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => dataFlow != DataFlow.Capture && _system.Default != null;

    public MMDevice GetDevice(string id)
        => new(_system.Find(id) ?? throw HResults.Error($"Element not found: {id}", HResults.NotFound));

    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _system.Register(client);
        return 0;
    }

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _system.Unregister(client);
        return 0;
    }

    public void Dispose()
    {
    }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly IReadOnlyList<MMDevice> _devices;

    internal MMDeviceCollection(IReadOnlyList<MMDevice> devices) => _devices = devices;

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice : IDisposable
{
    internal MMDevice(StandInEndpoint endpoint) => Endpoint = endpoint;

    internal StandInEndpoint Endpoint { get; }
    public string ID => Endpoint.Id;
    public string FriendlyName => Endpoint.Name;
    public DeviceState State => Endpoint.State;

    /// <summary>
    /// A new client on each read, as IMMDevice::Activate gives; Windows activates none on an
    /// endpoint that is not active.
    /// </summary>
    public AudioClient AudioClient
        => State == DeviceState.Active
            ? new AudioClient(Endpoint)
            : throw HResults.Error($"The audio endpoint {ID} is {State}.", HResults.DeviceInvalidated);

    public AudioEndpointVolume AudioEndpointVolume => new(Endpoint);
    public PropertyStore Properties => new(Endpoint);

    public void Dispose()
    {
    }
}

/// <summary>
/// The endpoint's own volume and mute, kept for the whole process.
/// </summary>
public class AudioEndpointVolume
{
    private readonly StandInEndpoint _endpoint;

    internal AudioEndpointVolume(StandInEndpoint endpoint) => _endpoint = endpoint;

    public float MasterVolumeLevelScalar
    {
        get => _endpoint.Volume;
        set => _endpoint.Volume = value;
    }

    public bool Mute
    {
        get => _endpoint.Mute;
        set => _endpoint.Mute = value;
    }
}
