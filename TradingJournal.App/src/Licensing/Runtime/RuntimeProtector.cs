/*
 * Seals and opens runtime records with DPAPI in the current user's scope. A record that will not
 * seal gives null, and one that will not open says so, keeping its bytes for the reading.
 */
using System.Security.Cryptography;

namespace TradingJournal.App.Licensing.Runtime;

/// <summary>Whether a stored copy opened.</summary>
internal enum UnprotectStatus
{
    Ok,
    DpapiFailed,
}

/// <summary>What opening one copy gave.</summary>
internal readonly record struct Unprotected(UnprotectStatus Status, byte[]? Plaintext);

/// <summary>The protection runtime records are stored under.</summary>
internal interface IRuntimeProtector
{
    /// <summary>The sealed bytes, or null when sealing failed.</summary>
    byte[]? Protect(byte[] payload);

    Unprotected Unprotect(byte[] content);
}

internal sealed class RuntimeProtector : IRuntimeProtector
{
    private readonly byte[]? _entropy;

    /// <param name="entropy">Bound into every sealed copy; none when null.</param>
    public RuntimeProtector(byte[]? entropy) => _entropy = entropy;

    public byte[]? Protect(byte[] payload)
    {
        try
        {
            return ProtectedData.Protect(payload, _entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public Unprotected Unprotect(byte[] content)
    {
        try
        {
            return new Unprotected(UnprotectStatus.Ok, ProtectedData.Unprotect(content, _entropy, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return new Unprotected(UnprotectStatus.DpapiFailed, null);
        }
    }
}
