/*
 * Contract for loading, saving and resetting the application settings, and for editing per-device
 * preferences keyed by endpoint id.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Talvotia.Core.Settings;

public interface ISettingsService
{
    AppSettings Settings { get; }
    Task LoadAsync();
    Task SaveAsync();
    Task ResetAsync();
    void UpdateDevicePreference(string endpointId, DevicePreferences preferences);
    void RemoveDevicePreference(string endpointId);
}

/// <summary>
/// Theme choice, with System as a third option beside Dark and Light.
/// </summary>
public enum ThemeMode
{
    Dark,
    Light,
    System
}
