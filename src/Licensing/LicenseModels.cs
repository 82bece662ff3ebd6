namespace Talvotia.Core.Licensing;

public enum LicenseState
{
    /// <summary>Before InitializeAsync.</summary>
    Unknown,
    Unlicensed,
    Trial,
    TrialExpired,
    Licensed
}

/// <summary>
/// What LicenseVault keeps of a licence that the licence server accepted.
/// </summary>
public sealed class LicenseInfo
{
    public string LicenseKey { get; init; } = string.Empty;
    public string? InstanceId { get; init; }
    public DateTime SavedUtc { get; init; }
}

public sealed class LicenseValidationResult
{
    public bool IsValid { get; init; }
    /// <summary>
    /// Why the key was not accepted; null when it was.
    /// </summary>
    public string? ErrorMessage { get; init; }

    internal static LicenseValidationResult Refused(string why) => new() { ErrorMessage = why };
}
