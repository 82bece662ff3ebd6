using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Talvotia.Core.Settings;

/// <summary>
/// Resolves the physical storage scope. Candidate scope changes directories and
/// registry keys together, so production state remains untouched.
/// </summary>
public static class RuntimeStorage
{
    /// <summary>
    /// Hard-wired to false, so the candidate branches below never run and Root is always the
    /// production LocalApplicationData folder.
    /// </summary>
    public static bool IsCandidate => false;

    public static string Root
    {
        get
        {
            if (IsCandidate)
            {
                var overrideRoot = Environment.GetEnvironmentVariable("TALVOTIA_RC_DATA_ROOT");
                if (!string.IsNullOrEmpty(overrideRoot))
                {
                    // A relative override would resolve against the current directory, so the same
                    // variable could point at different folders between launches.
                    if (!Path.IsPathFullyQualified(overrideRoot))
                        throw new InvalidOperationException("The candidate profile directory must be absolute.");
                    var resolvedOverride = Path.TrimEndingDirectorySeparator(Path.GetFullPath(overrideRoot));
                    var production = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Talvotia");
                    // Rejects the production folder itself and anything beneath it; the separator
                    // suffix stops a sibling such as "Talvotia2" from matching.
                    if (string.Equals(resolvedOverride, production, StringComparison.OrdinalIgnoreCase)
                        || resolvedOverride.StartsWith(production + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("A candidate cannot use the production profile directory.");
                    }
                    return resolvedOverride;
                }
            }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                IsCandidate ? "Talvotia-Candidate" : "Talvotia");
        }
    }

    public static string LicensingRegistryPath => IsCandidate
        ? GetCandidateRegistryPath(Root)
        : @"Software\Talvotia\Licensing";

    /// <summary>
    /// Builds a key from the canonical profile directory so the same candidate
    /// root receives the same registry path on every Windows account. Different
    /// roots remain independent without storing or exposing the raw path.
    /// </summary>
    public static string GetCandidateRegistryPath(string root)
    {
        // Upper-casing makes paths differing only in case share one key, matching the
        // case-insensitive comparison used for Root.
        var canonical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();
        // Keeps the first 16 hex characters, i.e. 8 bytes of the SHA-256 digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant()[..16];
        return $@"Software\Talvotia\Candidates\{hash}\Licensing";
    }
}
