/*
 * Stores a license key, its instance id and a device hash as JSON encrypted with Windows DPAPI for
 * the current user, in a file in the application's local data folder. TryLoad reverses Save and
 * returns null for a missing, undecryptable or keyless file. Save writes to a temporary file and
 * moves it over the old one, and Clear deletes the file. Every method swallows its exceptions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talvotia.Core.Licensing;

internal sealed class LicenseVault
{
    private const string StateFileName = ".license-state";
    private readonly string _statePath;

    public LicenseVault()
    {
        string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string folder = Path.Combine(appDataFolder, "Talvotia");
        Directory.CreateDirectory(folder);
        _statePath = Path.Combine(folder, StateFileName);
    }

    public LicenseVaultState? TryLoad()
    {
        try
        {
            if (!File.Exists(_statePath)) return null;
            byte[] encrypted = File.ReadAllBytes(_statePath);
            // The entropy bytes must equal those passed to Protect in Save, and only the same
            // Windows user can decrypt the data.
            byte[] decrypted = ProtectedData.Unprotect(
                encrypted,
                Encoding.UTF8.GetBytes("Talvotia-License-v1"),
                DataProtectionScope.CurrentUser);
            var state = JsonSerializer.Deserialize<LicenseVaultState>(decrypted);
            // A state whose key is empty or whitespace counts as no state at all.
            if (state == null || string.IsNullOrWhiteSpace(state.LicenseKey)) return null;
            return state;
        }
        catch { return null; }
    }

    public void Save(string licenseKey, string instanceId, string deviceHash)
    {
        try
        {
            var state = new LicenseVaultState
            {
                LicenseKey = licenseKey,
                LicenseKeyInstanceId = instanceId,
                DeviceHash = deviceHash,
                SavedUtc = DateTime.UtcNow,
                Marker = "TalvotiaLicense"
            };
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(state);
            byte[] encrypted = ProtectedData.Protect(
                data,
                Encoding.UTF8.GetBytes("Talvotia-License-v1"),
                DataProtectionScope.CurrentUser);
            // Writing a temporary file first means a failed write leaves the previous state file
            // untouched.
            string tmp = _statePath + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            // The move overwrites any existing state file.
            File.Move(tmp, _statePath, true);
        }
        catch { }
    }

    public void Clear()
    {
        // A missing file or a failed delete leaves nothing to report; errors are ignored.
        try { if (File.Exists(_statePath)) File.Delete(_statePath); }
        catch { }
    }
}

internal sealed class LicenseVaultState
{
    public string LicenseKey { get; set; } = string.Empty;
    public string? LicenseKeyInstanceId { get; set; }
    public string DeviceHash { get; set; } = string.Empty;
    public DateTime SavedUtc { get; set; }
    public string Marker { get; set; } = string.Empty;
}
