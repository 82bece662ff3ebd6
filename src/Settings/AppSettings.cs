namespace Talvotia.Core.Settings;

/// <summary>
/// The user's settings, saved as settings.json in the profile folder.
/// </summary>
public sealed class AppSettings
{
    public ThemeMode Theme { get; set; } = ThemeMode.System;

    /// <summary>
    /// Keyed by endpoint id.
    /// </summary>
    public Dictionary<string, DevicePreferences> DevicePreferences { get; set; } = new();
}

/// <summary>
/// What the engine takes for one output, as SavedDevice holds it.
/// </summary>
public sealed class DevicePreferences
{
    public float Volume { get; set; } = 1.0f;
    public bool IsMuted { get; set; }
    public int LatencyCompensationMs { get; set; }
}
