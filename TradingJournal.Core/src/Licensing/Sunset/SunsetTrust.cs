/*
 * Holds the single public key a sunset declaration must be signed with, along with the signature
 * type, domain and size limits that SunsetDeclaration.Check passes to the envelope verifier.
 * Production builds the shipped key from a constant point. Other instances can be made for any
 * uncompressed P-256 point. Find is handed to the verifier as its key lookup.
 */
using System.Security.Cryptography;
using TradingJournal.Core.Licensing.Sunset;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Core.Licensing.Sunset;

/// <summary>The key a sunset declaration must be signed under.</summary>
public sealed class SunsetTrust
{
    /// <summary>The signature type and domain the declaration carries.</summary>
    public const string DeclarationType = "sunset_declaration";
    public const string Domain = "selbeno/sunset/v1";

    /// <summary>
    /// The identifier of the distribution's publication key, baked into the application
    /// together with its fixed P-256 value.
    /// </summary>
    public const string ProductionKeyId = "selbeno-sunset-signer";

    /// <summary>
    /// The envelope cap is checked against the raw document, and the payload cap is passed to the
    /// verifier.
    /// </summary>
    public const int MaxEnvelopeBytes = 16384;
    public const int MaxPayloadBytes = 4096;

    /// <summary>The production point, as uncompressed SEC1 in base64.</summary>
    private const string ProductionPointBase64 = "BBG71DXd4xPoHUsQwjxANomHsWJSNL3Nlf66oOYMdGAV/VqnmjZQeHjar0fg66I27Q2aotdmJLrSlzg12ddQ9IQ=";

    /// <summary>The trust this build ships with.</summary>
    public static SunsetTrust Production { get; } = new(ProductionKeyId, Convert.FromBase64String(ProductionPointBase64));

    private readonly string _keyId;
    private readonly byte[] _point;

    /// <param name="keyId">The identifier the key carries (<see cref="ProductionKeyId"/> for the production key).</param>
    /// <param name="sec1Point">One uncompressed SEC1 point; copied, and never shared.</param>
    public SunsetTrust(string keyId, byte[] sec1Point)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        ArgumentNullException.ThrowIfNull(sec1Point);
        // 65 bytes is the 0x04 prefix followed by the 32-byte X and Y coordinates.
        if (sec1Point.Length != 65 || sec1Point[0] != 4)
        {
            throw new ArgumentException("A P-256 point in uncompressed SEC1 form.", nameof(sec1Point));
        }

        _keyId = keyId;
        // The copy keeps later changes to the caller's array out of the trusted key.
        _point = sec1Point.ToArray();
    }

    /// <summary>The trusted key's point.</summary>
    public ReadOnlySpan<byte> Point => _point;

    /// <summary>
    /// The match is ordinal, so a key identifier that differs only in case returns null.
    /// </summary>
    internal byte[]? Find(string keyId)
    {
        // One key, no expiry, no lineage rule.
        return string.Equals(keyId, _keyId, StringComparison.Ordinal) ? _point : null;
    }
}
