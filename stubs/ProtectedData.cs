/*
 * Stand-in for a Windows-only host API on this platform: DPAPI (ProtectedData) throws
 * PlatformNotSupportedException off Windows, and so does its package. This replacement really
 * encrypts and authenticates, with AES-GCM under a random 256-bit secret kept in a file in the
 * user's own profile, made on first use. The optional entropy is bound in as associated data, so
 * a blob opens only with the entropy it was protected with, and tampered or foreign data throws
 * CryptographicException, as DPAPI does.
 */
namespace System.Security.Cryptography;

/// <summary>Whose secret protects the data. Only the current user's is kept here.</summary>
internal enum DataProtectionScope
{
    CurrentUser = 0,
}

internal static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private static readonly object Sync = new();

    /// <summary>The blob: version, nonce, tag, then the ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[1 + NonceBytes + TagBytes + userData.Length];
        blob[0] = FormatVersion;
        var nonce = blob.AsSpan(1, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Secret(), TagBytes);
        aes.Encrypt(nonce, userData, blob.AsSpan(1 + NonceBytes + TagBytes), blob.AsSpan(1 + NonceBytes, TagBytes),
            optionalEntropy ?? []);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceBytes + TagBytes || encryptedData[0] != FormatVersion)
        {
            throw new CryptographicException("The data is not protected data of this user.");
        }

        var plain = new byte[encryptedData.Length - 1 - NonceBytes - TagBytes];
        using var aes = new AesGcm(Secret(), TagBytes);
        // A changed byte anywhere, another user's secret or other entropy fails the tag check,
        // which throws AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(1, NonceBytes), encryptedData.AsSpan(1 + NonceBytes + TagBytes),
            encryptedData.AsSpan(1 + NonceBytes, TagBytes), plain, optionalEntropy ?? []);
        return plain;
    }

    // The user's secret, read from the profile or made there once. Two processes making it at
    // the same moment settle on whichever file landed first.
    private static byte[] Secret()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "protected-data");
        var path = Path.Combine(folder, "user.key");
        lock (Sync)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(folder);
                    var temporary = path + "." + Environment.ProcessId + ".tmp";
                    File.WriteAllBytes(temporary, RandomNumberGenerator.GetBytes(32));
                    if (!OperatingSystem.IsWindows())
                    {
                        File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }

                    try
                    {
                        File.Move(temporary, path, overwrite: false);
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                        File.Delete(temporary);
                    }
                }

                var secret = File.ReadAllBytes(path);
                return secret.Length == 32
                    ? secret
                    : throw new CryptographicException("The user's protection secret is damaged.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new CryptographicException("The user's protection secret cannot be read.", exception);
            }
        }
    }
}
