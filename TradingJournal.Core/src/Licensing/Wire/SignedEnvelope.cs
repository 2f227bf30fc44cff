/*
 * Verifies a signed envelope and yields its payload only when every check passes. The role
 * overload maps a role to its expected type, signing domain and key role, then calls the core
 * overload. The core walks the envelope's five fixed members in order and stops at the first
 * failure with a specific rejection. The signature is range- and low-S-checked as integers, then
 * verified with SHA-256 against the key's SEC1 point over length-prefixed domain, key id and
 * payload bytes.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>Why an envelope check did not produce a payload.</summary>
public enum EnvelopeRejection
{
    None,
    Shape,
    Version,
    Type,
    PayloadEncoding,
    PayloadTooLarge,
    UnknownKey,
    SignatureEncoding,
    /// <summary>r or s is zero or not below the group order.</summary>
    SignatureRange,
    /// <summary>s lies in the high half - the non-canonical twin of a valid signature.</summary>
    HighS,
    Signature,
}

/// <summary>
/// Built only through Valid and Rejected, so KeyId and Payload are set exactly when Rejection is
/// None.
/// </summary>
public sealed class EnvelopeCheck
{
    private EnvelopeCheck(EnvelopeRejection rejection, string? keyId, byte[]? payload)
    {
        this.Rejection = rejection;
        this.KeyId = keyId;
        this.Payload = payload;
    }

    public bool IsValid => this.Rejection == EnvelopeRejection.None;

    public EnvelopeRejection Rejection { get; }

    public string? KeyId { get; }

    /// <summary>The decoded payload bytes. Null unless the signature verified.</summary>
    public byte[]? Payload { get; }

    internal static EnvelopeCheck Valid(string keyId, byte[] payload)
        => new(EnvelopeRejection.None, keyId, payload);

    internal static EnvelopeCheck Rejected(EnvelopeRejection reason)
        => new(reason, null, null);
}

/// <summary>
/// Verification of a signed envelope for one expected role.
/// </summary>
public static class SignedEnvelope
{
    public const string ResponseType = "licensing_response";
    public const string ReceiptType = "activation_receipt";
    public const string ResponseDomain = "selbeno/licensing-response/v1";
    public const string ReceiptDomain = "selbeno/receipt/v1";
    /// <summary>
    /// The fixed r||s form is two 32-byte big-endian halves, split below and passed to VerifyData
    /// in that layout.
    /// </summary>
    public const int SignatureBytes = 64;

    /// <summary>The envelope <c>type</c> a response role carries.</summary>
    public static string TypeFor(EnvelopeRole role)
        => role == EnvelopeRole.ActivationReceipt ? ReceiptType : ResponseType;

    /// <summary>The domain string a response role signs over.</summary>
    public static string DomainFor(EnvelopeRole role)
        => role == EnvelopeRole.ActivationReceipt ? ReceiptDomain : ResponseDomain;

    /// <summary>
    /// The trust role a response role's key must belong to. Kept as the mapping from wire
    /// roles to key roles only - the envelope carries no key role of its own.
    /// </summary>
    public static LicensingKeyRole KeyRoleFor(EnvelopeRole role)
        => role == EnvelopeRole.ActivationReceipt
            ? LicensingKeyRole.ActivationReceipt
            : LicensingKeyRole.LicensingResponse;

    /// <summary>
    /// Verify <paramref name="envelope"/> for the expected role.
    /// Checks run in this order so that a signature failure never masks a shape,
    /// type or key failure: shape, version, type, key_id, payload, signature
    /// encoding, then s's range - and r's as well, which belongs to the same gate -
    /// then s itself, then the ECDSA signature.
    /// The payload is inspected only after the signature over its raw bytes verifies.
    /// </summary>
    public static EnvelopeCheck Verify(
        StrictJsonObject envelope,
        EnvelopeRole role,
        LicensingTrust trust,
        int maxPayloadBytes)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(trust);

        // The lookup passes the role's key role along with the id, so which key answers depends on
        // both the id and the expected role.
        return Verify(
            envelope,
            TypeFor(role),
            DomainFor(role),
            findKey: keyId => trust.Find(keyId, KeyRoleFor(role))?.Sec1Point.ToArray(),
            maxPayloadBytes);
    }

    /// <summary>
    /// The verification core, parameterised over the expected type, the domain and
    /// the key lookup. Knows no roles, no time and no trust structure.
    /// </summary>
    /// <param name="findKey">SEC1 point for a key id, or null when the id is unknown.</param>
    /// <param name="maxPayloadBytes">
    /// Bound on the decoded payload. Checked on the encoded length before decoding.
    /// </param>
    public static EnvelopeCheck Verify(
        StrictJsonObject envelope,
        string expectedType,
        string domain,
        Func<string, byte[]?> findKey,
        int maxPayloadBytes)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(findKey);

        // Shape is checked first and requires exactly these five members, so an extra or missing
        // field is refused before any value is read.
        if (!envelope.HasExactKeys("v", "type", "key_id", "payload_b64url", "sig_b64url"))
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.Shape);
        }

        // Only version 1 is accepted. A missing or non-number v fails the same way.
        if (!envelope.TryGetUint("v", out var version) || version != 1)
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.Version);
        }

        if (!envelope.TryGetString("type", out var type)
            || !string.Equals(type, expectedType, StringComparison.Ordinal))
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.Type);
        }

        // A key id that is not a string and an id with no key both count as UnknownKey, and both
        // stop before the payload is decoded.
        if (!envelope.TryGetString("key_id", out var keyId) || findKey(keyId) is not { } point)
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.UnknownKey);
        }

        if (!envelope.TryGetString("payload_b64url", out var payloadText))
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.PayloadEncoding);
        }

        // The bound is applied to the length implied by the encoded text, so an oversized payload
        // is refused before its bytes are allocated. Without padding, base64url carries 3 bytes in
        // every 4 characters.
        if (WirePrimitives.Base64UrlDecodedLength(payloadText.Length) > maxPayloadBytes)
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.PayloadTooLarge);
        }

        if (!WirePrimitives.TryDecodeBase64Url(payloadText, maxPayloadBytes, out var payload))
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.PayloadEncoding);
        }

        // The decode is capped at 64 bytes, and the length must then be exactly 64, so a short
        // signature also fails as SignatureEncoding.
        if (!envelope.TryGetString("sig_b64url", out var signatureText)
            || !WirePrimitives.TryDecodeBase64Url(signatureText, SignatureBytes, out var signature)
            || signature.Length != SignatureBytes)
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.SignatureEncoding);
        }

        // BigInteger's unsigned constructor takes a big-endian magnitude itself.
        var r = new System.Numerics.BigInteger(signature.AsSpan(0, 32), isUnsigned: true, isBigEndian: true);
        var s = new System.Numerics.BigInteger(signature.AsSpan(32, 32), isUnsigned: true, isBigEndian: true);

        // r and s must each lie between 1 and the order minus 1. A zero or out-of-range value is
        // refused before any curve work.
        if (r.IsZero || s.IsZero || r >= CurveOrder || s >= CurveOrder)
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.SignatureRange);
        }

        // For a valid (r, s), the pair (r, order − s) also verifies. Accepting only s up to
        // HalfOrder leaves one accepted encoding per signature: s equal to HalfOrder passes, and
        // HalfOrder + 1 is HighS.
        if (s > HalfOrder)
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.HighS);
        }

        // The domain and key id are inside the signed bytes, so changing either changes the input
        // the signature must match.
        var input = SigningInput(domain, keyId, payload.AsSpan());
        if (!VerifyP256(point, input, signature))
        {
            return EnvelopeCheck.Rejected(EnvelopeRejection.Signature);
        }

        return EnvelopeCheck.Valid(keyId, payload);
    }

    /// <summary>
    /// domain || key_id || payload with a 4-byte big-endian length before each part,
    /// so the concatenation is unambiguous without relying on any part's bytes.
    /// </summary>
    public static byte[] SigningInput(string domain, string keyId, ReadOnlySpan<byte> payload)
    {
        // Both strings are ASCII-encoded, so the signer must produce the same bytes for the domain
        // and the key id.
        var domainBytes = System.Text.Encoding.ASCII.GetBytes(domain);
        var keyIdBytes = System.Text.Encoding.ASCII.GetBytes(keyId);

        // Three 4-byte prefixes plus the parts. For example, a 5-byte domain, a 3-byte key id and
        // a 10-byte payload give 4+5+4+3+4+10 = 30 bytes.
        var total = 4 + domainBytes.Length + 4 + keyIdBytes.Length + 4 + payload.Length;
        var input = new byte[total];
        var offset = 0;

        Append(input, ref offset, domainBytes);
        Append(input, ref offset, keyIdBytes);
        Append(input, ref offset, payload);
        return input;
    }

    /// <summary>
    /// Writes the part's length as 4 big-endian bytes, then the part itself, and advances offset
    /// past both. A length of 300 is written as 00 00 01 2C.
    /// </summary>
    private static void Append(byte[] target, ref int offset, ReadOnlySpan<byte> part)
    {
        var length = (uint)part.Length;
        target[offset++] = (byte)(length >> 24);
        target[offset++] = (byte)(length >> 16);
        target[offset++] = (byte)(length >> 8);
        target[offset++] = (byte)length;
        // SigningInput sized the target exactly, so the part fills the span right after its
        // prefix.
        part.CopyTo(target.AsSpan(offset));
        offset += part.Length;
    }

    /// <summary>
    /// Point validity is enforced by importing the ECPoint: coordinates outside the
    /// field or off the curve make import throw.
    /// </summary>
    private static bool VerifyP256(byte[] sec1Point, byte[] input, byte[] signature)
    {
        try
        {
            // X and Y are the two 32-byte coordinates that follow the uncompressed-form prefix
            // byte at index 0.
            using var ecdsa = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters
            {
                Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                Q = new System.Security.Cryptography.ECPoint
                {
                    X = sec1Point[1..33],
                    Y = sec1Point[33..65],
                },
            });

            // VerifyData hashes the signing input with SHA-256, and the fixed-field format reads
            // the signature as the same 64-byte r||s checked above.
            return ecdsa.VerifyData(
                input,
                signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // An import failure for a bad point, or any other cryptographic error, counts as a
            // failed signature rather than escaping.
            return false;
        }
    }

    /// <summary>
    /// The leading 00 keeps the HexNumber parse positive. Without it, a set top bit would be read
    /// as a negative value.
    /// </summary>
    private static readonly System.Numerics.BigInteger CurveOrder =
        System.Numerics.BigInteger.Parse(
            "00FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551",
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Integer division rounds down, so HalfOrder is the largest s still treated as low.
    /// </summary>
    private static readonly System.Numerics.BigInteger HalfOrder = CurveOrder / 2;
}
