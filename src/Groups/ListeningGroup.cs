namespace Talvotia.Core.Groups;

/// <summary>
/// Represents a named group of audio output devices for synchronized playback.
/// </summary>
public sealed class ListeningGroup
{
    /// <summary>
    /// A new 32-character hex id without dashes is generated per instance. JSON loading overwrites
    /// it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
    
    public List<SavedDevice> Devices { get; set; } = new();
    
    /// <summary>
    /// Master volume applied to all devices in this group (0-1).
    /// </summary>
    public float MasterVolume { get; set; } = 1.0f;
}

/// <summary>
/// Represents a saved device configuration.
/// </summary>
public sealed class SavedDevice
{
    public string EndpointId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to full volume.
    /// </summary>
    public float Volume { get; set; } = 1.0f;
    public bool IsMuted { get; set; }
    
    /// <summary>
    /// Per-device latency compensation in milliseconds.
    /// </summary>
    public int LatencyCompensationMs { get; set; }
}
