using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Talvotia.Core.Settings;

/// <summary>
/// JSON-based implementation of settings persistence.
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private readonly object _lock = new();
    private readonly ILogger<JsonSettingsService> _logger;
    private readonly string _settingsPath;
    private AppSettings _settings = new();

    public AppSettings Settings
    {
        get
        {
            lock (_lock)
            {
                return _settings;
            }
        }
    }

    public JsonSettingsService(ILogger<JsonSettingsService> logger)
    {
        _logger = logger;
        Directory.CreateDirectory(RuntimeStorage.Root);
        _settingsPath = Path.Combine(RuntimeStorage.Root, "settings.json");
    }

    public async Task LoadAsync()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = await File.ReadAllTextAsync(_settingsPath);
                // A JSON null literal gives the defaults.
                var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new();
                lock (_lock)
                {
                    _settings = settings;
                }
                _logger.LogInformation("Loaded settings with {Count} device preferences", settings.DevicePreferences.Count);
            }
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable file gives the defaults; the next save overwrites it.
            _logger.LogWarning(ex, "Failed to load settings, using defaults");
            lock (_lock)
            {
                _settings = new();
            }
        }
    }

    public async Task SaveAsync()
    {
        try
        {
            string json;
            lock (_lock)
            {
                json = JsonSerializer.Serialize(_settings, JsonOptions);
            }
            await File.WriteAllTextAsync(_settingsPath, json);
            _logger.LogDebug("Saved settings");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
        }
    }

    public async Task ResetAsync()
    {
        lock (_lock)
        {
            _settings = new();
        }
        await SaveAsync();
        _logger.LogInformation("Settings reset to defaults");
    }

    public void UpdateDevicePreference(string endpointId, DevicePreferences preferences)
    {
        lock (_lock)
        {
            _settings.DevicePreferences[endpointId] = preferences;
        }
    }

    public void RemoveDevicePreference(string endpointId)
    {
        lock (_lock)
        {
            _settings.DevicePreferences.Remove(endpointId);
        }
    }

    /// <summary>
    /// The same options as groups.json, so both files read alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
