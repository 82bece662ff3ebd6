/*
 * Produces signed proofs tied to one device profile. A P-256 ECDSA key is stored under the runtime
 * storage root, encrypted with DPAPI for the current user, and reused across calls. CreateProof
 * loads or creates that key, then builds a pipe-joined message from the version, a normalized
 * device hash, the installation ID, a random nonce, the current Unix time and the public key. It
 * signs that message with SHA-256, and the returned record carries what is needed to rebuild the
 * message through BuildCanonicalMessage.
 */
using System.Security.Cryptography;
using System.Text;
using Talvotia.Core.Settings;

namespace Talvotia.Core.Licensing;

/// <summary>
/// Maintains a non-portable P-256 private key inside the profile state file.
/// </summary>
internal sealed class DeviceProofStore
{
    private const string StateFileName = ".trial-proof";
    private const int ProofVersion = 1;
    private const string Algorithm = "ES256";

    private readonly string _statePath;

    public DeviceProofStore(string? stateDirectory = null)
    {
        // A null directory falls back to RuntimeStorage.Root, and it is created here so the later
        // key write never hits a missing folder.
        var directory = stateDirectory ?? RuntimeStorage.Root;
        Directory.CreateDirectory(directory);
        _statePath = Path.Combine(directory, StateFileName);
    }

    public TrialDeviceProof CreateProof(string deviceHash, string installationId)
    {
        if (string.IsNullOrWhiteSpace(deviceHash)) throw new ArgumentException("Device hash is required.", nameof(deviceHash));
        if (string.IsNullOrWhiteSpace(installationId)) throw new ArgumentException("Installation ID is required.", nameof(installationId));

        using var key = LoadOrCreateKey();
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var nonce = CreateNonce();
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var canonical = BuildCanonicalMessage(
            ProofVersion,
            deviceHash.Trim().ToLowerInvariant(),
            installationId.Trim(),
            nonce,
            timestamp,
            publicKey);
        var signature = key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256);
        return new TrialDeviceProof(
            ProofVersion,
            Algorithm,
            publicKey,
            nonce,
            timestamp,
            Convert.ToBase64String(signature));
    }

    private ECDsa LoadOrCreateKey()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var protectedBytes = File.ReadAllBytes(_statePath);
                // CurrentUser scope means another Windows user cannot decrypt the file, and that
                // failure falls through to a new key.
                var privateKey = ProtectedData.Unprotect(
                    protectedBytes, null, DataProtectionScope.CurrentUser);
                var ecdsa = ECDsa.Create();
                ecdsa.ImportPkcs8PrivateKey(privateKey, out _);
                return ecdsa;
            }
        }
        catch
        {
            // Fall through and replace an unreadable private-state artifact.
        }

        // This runs when the file is missing, undecryptable or unparseable, and the new key
        // changes the public key in later proofs.
        var generated = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var protectedBytes = ProtectedData.Protect(
                generated.ExportPkcs8PrivateKey(), null, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it keeps a partial write from replacing
            // the stored key.
            var temporaryPath = _statePath + ".tmp";
            File.WriteAllBytes(temporaryPath, protectedBytes);
            File.Move(temporaryPath, _statePath, overwrite: true);
            return generated;
        }
        catch
        {
            // The caller never receives this key on failure, so it is disposed here.
            generated.Dispose();
            throw;
        }
    }

    private static string CreateNonce()
    {
        // 24 bytes encode to exactly 32 Base64 characters with no padding, and the replacements
        // make the nonce URL-safe.
        var bytes = RandomNumberGenerator.GetBytes(24);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// For example, version 1 with hash "ab", ID "x", nonce "n", time 1000 and key "K" gives
    /// "1|ab|x|n|1000|K".
    /// </summary>
    internal static string BuildCanonicalMessage(
        int version,
        string deviceHash,
        string installationId,
        string nonce,
        long timestamp,
        string publicKey)
        => $"{version}|{deviceHash}|{installationId}|{nonce}|{timestamp}|{publicKey}";
}

/// <summary>
/// The device hash and installation ID are signed but not carried in the record.
/// </summary>
internal sealed record TrialDeviceProof(
    int Version,
    string Algorithm,
    string PublicKey,
    string Nonce,
    long TimestampUnixSeconds,
    string Signature);
