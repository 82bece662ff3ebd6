/*
 * Contract for licensing: initialization, key validation, restore, deactivation and trial start,
 * with changes to the license state raised through an event.
 */
namespace Talvotia.Core.Licensing;

public interface ILicenseService
{
    LicenseState CurrentState { get; }
    LicenseInfo? LicenseInfo { get; }
    
    /// <summary>
    /// Raised with the new license state.
    /// </summary>
    event EventHandler<LicenseState>? StateChanged;
    
    Task InitializeAsync();
    Task<LicenseValidationResult> ValidateLicenseKeyAsync(string licenseKey);
    Task<LicenseValidationResult> RestoreLicenseAsync();
    Task<LicenseValidationResult> DeactivateLicenseAsync();
    Task StartTrialAsync();
    bool IsTrialActive();
    bool IsLicensed();
    /// <summary>
    /// Nullable, so callers must handle having no day count.
    /// </summary>
    int? GetTrialDaysRemaining();
    void OpenPurchasePage();
}
