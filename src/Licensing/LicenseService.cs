using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Talvotia.Core.Licensing;

/// <summary>
/// A local trial, and a licence key that the licence server activates for this device. The host
/// program hands in the HttpClient and sets its base address to the licence server.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const int TrialDays = 14;
    private const string PurchaseUrl = "https://talvotia.com/buy";
    private const string ActivatePath = "v1/licenses/activate";
    private const string DeactivatePath = "v1/licenses/deactivate";

    private readonly HttpClient _licenseServer;
    private readonly ILogger<LicenseService> _logger;
    private readonly LicenseVault _vault = new();
    private readonly TrialStateStore _trialStore = new();
    private TrialState? _trial;
    private LicenseState _state = LicenseState.Unknown;

    public LicenseService(HttpClient licenseServer, ILogger<LicenseService> logger)
    {
        _licenseServer = licenseServer;
        _logger = logger;
    }

    public LicenseState CurrentState => _state;
    public LicenseInfo? LicenseInfo { get; private set; }
    public event EventHandler<LicenseState>? StateChanged;

    public async Task InitializeAsync()
    {
        _trial = _trialStore.TryLoadExisting(DateTime.UtcNow);
        // A saved key counts only once the server has accepted it again for this device.
        if ((await RestoreLicenseAsync()).IsValid) return;
        SetState(GetTrialState());
    }

    public async Task<LicenseValidationResult> ValidateLicenseKeyAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return LicenseValidationResult.Refused("Enter a licence key.");
        return await ActivateAsync(licenseKey.Trim());
    }

    public async Task<LicenseValidationResult> RestoreLicenseAsync()
    {
        var saved = _vault.TryLoad();
        if (saved == null) return LicenseValidationResult.Refused("No licence is saved on this device.");
        return await ActivateAsync(saved.LicenseKey);
    }

    public async Task<LicenseValidationResult> DeactivateLicenseAsync()
    {
        var info = LicenseInfo;
        if (info == null) return LicenseValidationResult.Refused("No licence is active on this device.");
        var (result, _) = await AskServerAsync(DeactivatePath, info.LicenseKey, info.InstanceId);
        if (!result.IsValid) return result;
        _vault.Clear();
        LicenseInfo = null;
        _trial ??= _trialStore.TryLoadExisting(DateTime.UtcNow);
        SetState(GetTrialState());
        return result;
    }

    public Task StartTrialAsync()
    {
        // LoadOrCreate keeps an existing trial's start, so a trial is never restarted.
        _trial = _trialStore.LoadOrCreate(DateTime.UtcNow);
        if (_state != LicenseState.Licensed) SetState(GetTrialState());
        return Task.CompletedTask;
    }

    public bool IsTrialActive() => _state == LicenseState.Trial;

    public bool IsLicensed() => _state == LicenseState.Licensed;

    /// <summary>
    /// Counts to the stored last-seen time rather than to the clock, so setting the clock back
    /// gains nothing.
    /// </summary>
    public int? GetTrialDaysRemaining()
        => _trial is { } trial ? Math.Max(0, TrialDays - (int)(trial.LastSeenUtc - trial.TrialStartUtc).TotalDays) : null;

    public void OpenPurchasePage()
    {
        try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not open the purchase page"); }
    }

    private LicenseState GetTrialState() => GetTrialDaysRemaining() switch
    {
        null => LicenseState.Unlicensed,
        > 0 => LicenseState.Trial,
        _ => LicenseState.TrialExpired
    };

    private async Task<LicenseValidationResult> ActivateAsync(string licenseKey)
    {
        var (result, instanceId) = await AskServerAsync(ActivatePath, licenseKey, null);
        if (!result.IsValid) return result;
        _vault.Save(licenseKey, instanceId ?? string.Empty, DeviceHash);
        LicenseInfo = new LicenseInfo { LicenseKey = licenseKey, InstanceId = instanceId, SavedUtc = DateTime.UtcNow };
        SetState(LicenseState.Licensed);
        return result;
    }

    /// <summary>
    /// Any answer but a success carrying accepted=true is a refusal, and so is a server that
    /// cannot be reached.
    /// </summary>
    private async Task<(LicenseValidationResult Result, string? InstanceId)> AskServerAsync(string path, string licenseKey, string? instanceId)
    {
        try
        {
            using var response = await _licenseServer.PostAsJsonAsync(path, new LicenseServerRequest(licenseKey, DeviceHash, instanceId));
            var reply = await response.Content.ReadFromJsonAsync<LicenseServerReply>();
            if (response.IsSuccessStatusCode && reply?.Accepted == true)
                return (new LicenseValidationResult { IsValid = true }, reply.InstanceId);
            var why = reply?.Error ?? $"The licence server answered {(int)response.StatusCode}.";
            _logger.LogWarning("Licence server refused {Path}: {Why}", path, why);
            return (LicenseValidationResult.Refused(why), null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not reach the licence server");
            return (LicenseValidationResult.Refused("The licence server could not be reached."), null);
        }
    }

    /// <summary>
    /// Lower-case SHA-256 hex of the machine and user names.
    /// </summary>
    private static string DeviceHash
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}"))).ToLowerInvariant();

    private void SetState(LicenseState state)
    {
        if (_state == state) return;
        _state = state;
        _logger.LogInformation("Licence state: {State}", state);
        StateChanged?.Invoke(this, state);
    }

    private sealed record LicenseServerRequest(string LicenseKey, string DeviceHash, string? InstanceId);

    private sealed record LicenseServerReply(bool Accepted, string? InstanceId, string? Error);
}
