/*
 * Checks that JsonSettingsService saves the theme and each device's preferences, reads them back
 * and resets them to the AppSettings defaults. It also checks that an unreadable settings.json
 * loads as defaults. TestProfile points storage at a temporary folder, so each test starts with no
 * files.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Talvotia.Core.Settings;

namespace Talvotia.Core.Tests;

public sealed class SettingsServiceTests
{
    private static JsonSettingsService NewService() => new(NullLogger<JsonSettingsService>.Instance);

    [Fact]
    public async Task Settings_are_saved_read_back_and_reset_to_defaults()
    {
        using var profile = new TestProfile();
        var service = NewService();
        service.Settings.Theme = ThemeMode.Light;
        service.UpdateDevicePreference("kept", new DevicePreferences { Volume = 0.4f, IsMuted = true, LatencyCompensationMs = 120 });
        service.UpdateDevicePreference("removed", new DevicePreferences());
        // Removing after adding leaves only "kept", which the single entry asserted below
        // confirms.
        service.RemoveDevicePreference("removed");
        await service.SaveAsync();

        var reloaded = NewService();
        await reloaded.LoadAsync();
        Assert.Equal(ThemeMode.Light, reloaded.Settings.Theme);
        var preferences = Assert.Single(reloaded.Settings.DevicePreferences);
        Assert.Equal(("kept", 0.4f, true, 120), (preferences.Key, preferences.Value.Volume, preferences.Value.IsMuted, preferences.Value.LatencyCompensationMs));

        // A separate service loads after the reset, which shows the defaults were written to the
        // file and not only set in memory.
        await reloaded.ResetAsync();
        var afterReset = NewService();
        await afterReset.LoadAsync();
        // The test compares with a new AppSettings, so it follows whatever the default theme is.
        Assert.Equal(new AppSettings().Theme, afterReset.Settings.Theme);
        Assert.Empty(afterReset.Settings.DevicePreferences);
    }

    [Fact]
    public async Task A_corrupt_settings_file_loads_as_defaults()
    {
        using var profile = new TestProfile();
        var service = NewService();
        service.Settings.Theme = ThemeMode.Light;
        // Light is set in memory first, so the assertion shows LoadAsync replaces it with defaults
        // instead of keeping it when the file cannot be parsed.
        File.WriteAllText(Path.Combine(RuntimeStorage.Root, "settings.json"), "{ not json");

        await service.LoadAsync();

        Assert.Equal(new AppSettings().Theme, service.Settings.Theme);
        Assert.Empty(service.Settings.DevicePreferences);
    }
}
