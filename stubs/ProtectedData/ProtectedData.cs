// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), which throws off
// Windows. It encrypts for the current user with AES-GCM under a random key kept in that user's
// profile; Unprotect with other entropy or under another key fails, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), result);
        return result;
    }

    /// <summary>
    /// The entropy is bound into the key, so only the same entropy under the same user key decrypts.
    /// </summary>
    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser) throw new PlatformNotSupportedException("The DPAPI stand-in protects for the current user only.");
        return HMACSHA256.HashData(LoadOrCreateUserKey(), entropy ?? Array.Empty<byte>());
    }

    private static byte[] LoadOrCreateUserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-stand-in");
        var path = Path.Combine(folder, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
