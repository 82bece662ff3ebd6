/*
 * Keeps a trial start time and a last-seen time in two stores, a current-user registry key and a
 * DPAPI-encrypted JSON file, and merges them on every load. The earliest start found wins, and
 * last-seen becomes the later of the stored values and the current time, never earlier than the
 * start. TryLoadExisting returns null when neither store has a start, while LoadOrCreate starts a
 * trial at the given time. Both write the merged state back to both stores, as SaveTrustedTrial
 * does. Failures in either store are ignored, so one readable store is enough.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Win32;
using Talvotia.Core.Licensing;
using System.Text.Json;

namespace Talvotia.Core.Licensing;

internal sealed class TrialStateStore
{
    private const string RegistryPath = @"Software\Talvotia\Licensing";
    private const string TrialStartValue = "TrialStartUtc";
    private const string LastSeenValue = "LastSeenUtc";
    private const string StateFileName = ".trial-state";

    private readonly string _statePath;

    public TrialStateStore()
    {
        string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string folder = Path.Combine(appDataFolder, "Talvotia");
        Directory.CreateDirectory(folder);
        _statePath = Path.Combine(folder, StateFileName);
    }

    /// <summary>
    /// Loads stored trial state without creating a new one. Returns null if no trial state exists.
    /// </summary>
    public TrialState? TryLoadExisting(DateTime utcNow)
    {
        (DateTime? RegistryTrialStart, DateTime? RegistryLastSeen) = ReadRegistry();
        (DateTime? FileTrialStart, DateTime? FileLastSeen) = ReadProtectedFile();

        // Only values that were read successfully remain; a failed or missing read contributes
        // nothing.
        var starts = new[] { RegistryTrialStart, FileTrialStart }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        if (!starts.Any())
            return null;

        // Taking the earliest start means one store alone cannot move the start later while the
        // other still holds an earlier one.
        DateTime trialStart = starts.Min();
        var seenValues = new[] { RegistryLastSeen, FileLastSeen }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        DateTime lastSeen = seenValues.Count == 0 ? utcNow : seenValues.Max();
        // Example: stored last-seen 10:00 and utcNow 09:00 give 10:00, so a clock set back never
        // lowers last-seen; utcNow 11:00 gives 11:00.
        DateTime normalizedLastSeen = utcNow < lastSeen ? lastSeen : utcNow;
        // Example: stored start 12:00, stored last-seen 09:00 and utcNow 10:00 give 10:00, which
        // is raised to 12:00.
        if (normalizedLastSeen < trialStart) normalizedLastSeen = trialStart;

        var state = new TrialState(trialStart, normalizedLastSeen);
        // Writing back restores a deleted or unreadable store from the other one.
        Persist(state);
        return state;
    }

    /// <summary>
    /// Persists the given trial state without generating a new timestamp.
    /// </summary>
    public void SaveTrustedTrial(DateTime trialStartUtc, DateTime lastSeenUtc)
    {
        // The values are written exactly as given, with no merging against what is already stored.
        Persist(new TrialState(trialStartUtc, lastSeenUtc));
    }

    public TrialState LoadOrCreate(DateTime utcNow)
    {
        (DateTime? RegistryTrialStart, DateTime? RegistryLastSeen) = ReadRegistry();
        (DateTime? FileTrialStart, DateTime? FileLastSeen) = ReadProtectedFile();

        var starts = new[] { RegistryTrialStart, FileTrialStart }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        DateTime trialStart;

        if (starts.Count == 0)
        {
            // With no stored start the trial begins now, and last-seen then also resolves to
            // utcNow.
            trialStart = utcNow;
        }
        else
        {
            trialStart = starts.Min();
        }

        // From here the merge is the same as in TryLoadExisting.
        var seenValues = new[] { RegistryLastSeen, FileLastSeen }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        DateTime lastSeen = seenValues.Count == 0 ? utcNow : seenValues.Max();
        DateTime normalizedLastSeen = utcNow < lastSeen ? lastSeen : utcNow;
        if (normalizedLastSeen < trialStart) normalizedLastSeen = trialStart;

        var state = new TrialState(trialStart, normalizedLastSeen);
        Persist(state);
        return state;
    }

    private void Persist(TrialState state)
    {
        // Each write is attempted independently, so a registry failure does not stop the file
        // write.
        TryWriteRegistry(state);
        TryWriteProtectedFile(state);
    }

    private (DateTime? TrialStartUtc, DateTime? LastSeenUtc) ReadRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
            return (ReadUtc(key, TrialStartValue), ReadUtc(key, LastSeenValue));
        }
        catch
        {
            return (null, null);
        }
    }

    private static DateTime? ReadUtc(RegistryKey? key, string valueName)
    {
        string? valueText = key?.GetValue(valueName) as string;
        // RoundtripKind keeps the UTC kind of the "O" strings written below. A missing key,
        // missing value or non-string value parses as null.
        return !DateTime.TryParse(valueText, null, DateTimeStyles.RoundtripKind, out DateTime parsed) ? (DateTime?)null : parsed.ToUniversalTime();
    }

    private static void TryWriteRegistry(TrialState state)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
            // The round-trip "O" format keeps full precision and the UTC marker, so ReadUtc
            // restores the same instant.
            key?.SetValue(TrialStartValue, state.TrialStartUtc.ToString("O"), RegistryValueKind.String);
            key?.SetValue(LastSeenValue, state.LastSeenUtc.ToString("O"), RegistryValueKind.String);
        }
        catch
        {
            // Ignore write failures; trial logic still uses other fallbacks.
        }
    }

    private (DateTime? TrialStartUtc, DateTime? LastSeenUtc) ReadProtectedFile()
    {
        try
        {
            if (!File.Exists(_statePath))
                return (null, null);

            byte[] encrypted = File.ReadAllBytes(_statePath);
            // Only the Windows user who wrote the file can decrypt it; any failure, including bad
            // JSON, yields no values.
            byte[] decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);
            ProtectedTrialModel? model = JsonSerializer.Deserialize<ProtectedTrialModel>(decrypted);
            return model is null
                ? ((DateTime? TrialStartUtc, DateTime? LastSeenUtc))(null, null)
                : ((DateTime? TrialStartUtc, DateTime? LastSeenUtc))(model.TrialStartUtc, model.LastSeenUtc);
        }
        catch
        {
            return (null, null);
        }
    }

    private void TryWriteProtectedFile(TrialState state)
    {
        try
        {
            var model = new ProtectedTrialModel
            {
                TrialStartUtc = state.TrialStartUtc,
                LastSeenUtc = state.LastSeenUtc,
                Marker = "TalvotiaTrial"
            };

            byte[] data = JsonSerializer.SerializeToUtf8Bytes(model);
            byte[] encrypted = ProtectedData.Protect(data, optionalEntropy: null, DataProtectionScope.CurrentUser);

            // The temporary file is moved over the real one, so a failed write keeps the previous
            // state.
            string tempPath = _statePath + ".tmp";
            File.WriteAllBytes(tempPath, encrypted);
            File.Move(tempPath, _statePath, overwrite: true);
        }
        catch
        {
            // Ignore file write failures.
        }
    }

    /// <summary>
    /// Shape of the encrypted JSON; Marker is written but never checked when reading.
    /// </summary>
    private sealed class ProtectedTrialModel
    {
        public DateTime TrialStartUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string Marker { get; set; } = string.Empty;
    }
}
