/*
 * One signing key a build trusts, as its manifest declares it: an id, the role it signs for, its
 * P-256 point with that point's SHA-256, and a lifecycle of signing and online-verification
 * windows. LicensingTrust asks the key whether it fits a role and answers online now; the time and
 * receipt profiles ask whether it signed at a given instant. Every window opens at its start and
 * closes at its end, the end itself excluded, as LicensingTrust's own cutoff does.
 */
using System.Security.Cryptography;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>What a signed envelope is: a licensing response or an activation receipt.</summary>
public enum EnvelopeRole
{
    LicensingResponse,
    ActivationReceipt,
}

/// <summary>What a trusted key may sign.</summary>
public enum LicensingKeyRole
{
    LicensingResponse,
    ActivationReceipt,
}

/// <summary>A key's place in its rotation, as the manifest names it.</summary>
public enum LicensingKeyState
{
    Current,
    Next,
    Retired,
}

/// <summary>When a key signs and when it is verified online, as the manifest pins it.</summary>
/// <param name="SignFrom">The first instant the key signs.</param>
/// <param name="SignUntil">The end of signing; null while the key still signs.</param>
/// <param name="OnlineVerifyFrom">The first instant a response it signed is verified online; null for never.</param>
/// <param name="OnlineVerifyUntil">The end of online verification; null for no end.</param>
/// <param name="HistoricalReceiptVerify">Whether receipts it issued are still verified.</param>
/// <param name="BootstrapTimeAllowed">Whether its time statements may bootstrap a clock.</param>
public sealed record LicensingKeyLifecycle(
    LicensingKeyState State,
    DateTimeOffset SignFrom,
    DateTimeOffset? SignUntil,
    DateTimeOffset? OnlineVerifyFrom,
    DateTimeOffset? OnlineVerifyUntil,
    bool HistoricalReceiptVerify,
    bool BootstrapTimeAllowed);

/// <summary>A key the build trusts for one role.</summary>
public sealed class TrustedLicensingKey
{
    private const int MaxKeyIdLength = 128;

    private readonly byte[] _point;

    /// <param name="sec1Point">One uncompressed SEC1 P-256 point; copied.</param>
    /// <param name="pointSha256">The SHA-256 of <paramref name="sec1Point"/>, as the manifest carries it.</param>
    public TrustedLicensingKey(
        string keyId, LicensingKeyRole role, byte[] sec1Point, byte[] pointSha256, LicensingKeyLifecycle lifecycle)
    {
        ArgumentNullException.ThrowIfNull(sec1Point);
        ArgumentNullException.ThrowIfNull(pointSha256);
        ArgumentNullException.ThrowIfNull(lifecycle);
        if (!IsKeyId(keyId))
        {
            throw new ArgumentException("Not a key id.", nameof(keyId));
        }

        // 65 bytes is the 0x04 prefix followed by the 32-byte X and Y coordinates, as in SunsetTrust.
        if (sec1Point.Length != 65 || sec1Point[0] != 4)
        {
            throw new ArgumentException("A P-256 point in uncompressed SEC1 form.", nameof(sec1Point));
        }

        // Denial by point hash compares this value, so it must be the hash of the point itself.
        if (!SHA256.HashData(sec1Point).AsSpan().SequenceEqual(pointSha256))
        {
            throw new ArgumentException("The point hash is not the SHA-256 of the point.", nameof(pointSha256));
        }

        KeyId = keyId;
        Role = role;
        _point = sec1Point.ToArray();
        PointSha256 = pointSha256.ToArray();
        Lifecycle = lifecycle;
    }

    public string KeyId { get; }

    public LicensingKeyRole Role { get; }

    /// <summary>The key's point in uncompressed SEC1 form.</summary>
    public ReadOnlyMemory<byte> Sec1Point => _point;

    /// <summary>The SHA-256 of <see cref="Sec1Point"/>, which denials by point hash compare.</summary>
    public byte[] PointSha256 { get; }

    public LicensingKeyLifecycle Lifecycle { get; }

    /// <summary>A test key that answers with no time check. A key declared by a manifest never is.</summary>
    public bool IsSynthetic => false;

    /// <summary>Whether its time statements may bootstrap a clock.</summary>
    public bool AllowsBootstrapTime => Lifecycle.BootstrapTimeAllowed;

    /// <summary>A key id: 1 to 128 ASCII letters, digits, '-', '_' or '.'.</summary>
    public static bool IsKeyId(string? value) =>
        value is { Length: > 0 and <= MaxKeyIdLength }
        && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.');

    /// <summary>Whether the key signs for <paramref name="role"/>.</summary>
    public bool Allows(LicensingKeyRole role) => Role == role;

    /// <summary>Whether a response it signed is verified online at <paramref name="now"/>.</summary>
    public bool IsOnlineAt(DateTimeOffset now) =>
        Lifecycle.OnlineVerifyFrom is { } from && now >= from
        && (Lifecycle.OnlineVerifyUntil is not { } until || now < until);

    /// <summary>Whether the key was signing at <paramref name="at"/>.</summary>
    public bool IsSignerAt(DateTimeOffset at) =>
        at >= Lifecycle.SignFrom && (Lifecycle.SignUntil is not { } until || at < until);

    /// <summary>Whether a receipt it issued at <paramref name="issuedAt"/> is still verified.</summary>
    public bool IsHistoricalIssuerAt(DateTimeOffset issuedAt) =>
        Lifecycle.HistoricalReceiptVerify && IsSignerAt(issuedAt);
}
