/*
 * Holds the licence state of one installation generation as immutable records: the chain of
 * transaction ids, the subject, the stored activation receipt, the marker and several sub-states.
 * NewInstallation seeds generation 0 with a fresh id and only a current marker.
 * RetiredMarkerDigest turns a marker into a hex digest that does not reveal the marker.
 * RuntimeReceipt.From stores a verified receipt's envelope together with a copy of its identity
 * fields, and Check later re-verifies that envelope and accepts it only if every stored field
 * still matches.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
/// The licensing state for one installation generation.
/// </summary>
public sealed record RuntimeRecord
{
    public const int MaxAncestors = 64;
    public const int MaxRegistryLag = 16;
    public const int MaxRetiredMarkers = 256;
    public const int MaxFailureEvents = 14;
    public const int MaxRecoveryStep = 5;

    /// <summary>
    /// NewInstallation sets this to 0; nothing here advances it.
    /// </summary>
    public required long Generation { get; init; }

    public required string TransactionId { get; init; }

    public string PreviousTransactionId { get; init; }

    /// <summary>
    /// Both lists default to empty arrays, so a record built without them, as NewInstallation does,
    /// exposes empty lists rather than null.
    /// </summary>
    public IReadOnlyList<string> AncestorTransactionIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RetiredMarkers { get; init; } = Array.Empty<string>();

    public RuntimeSubject Subject { get; init; } = RuntimeSubject.None;

    public RuntimeReceipt Receipt { get; init; }

    /// <summary>
    /// NewInstallation fills only Current, which leaves Unconfirmed false and RotationId and
    /// Generation null.
    /// </summary>
    public required RuntimeMarker Marker { get; init; }

    public RuntimeIntent Intent { get; init; } = RuntimeIntent.None;

    public RuntimeAuthorization Authorization { get; init; } = RuntimeAuthorization.Inactive;

    public RuntimeTime Time { get; init; } = RuntimeTime.None;

    public RuntimeEmailGate EmailGate { get; init; }

    public EmailProcedureBlock EmailProcedure { get; init; }

    /// <summary>Creates the first local generation.</summary>
    public static RuntimeRecord NewInstallation(string marker) => new()
    {
        Generation = 0,
        TransactionId = Wire.WirePrimitives.NewId(),
        Marker = new RuntimeMarker { Current = marker },
    };

    /// <summary>Domain-separated, irreversible hex digest of a retired marker.</summary>
    public static string RetiredMarkerDigest(string marker)
    {
        // A marker that does not decode returns null instead of a digest, so callers must handle
        // null.
        if (!Wire.WirePrimitives.TryDecodeSecret(marker, out var bytes))
            return null;

        // The fixed label, ending in a NUL byte, is prepended so that this digest cannot collide
        // with a SHA-256 of the same marker bytes taken for another purpose.
        ReadOnlySpan<byte> preimage = [.."selbeno/retired-marker/v1\0"u8, .. bytes];
        return Wire.WirePrimitives.Sha256Hex(preimage);
    }
}

/// <summary>License and activation subject of a record.</summary>
public sealed record RuntimeSubject
{
    /// <summary>
    /// This is a shared instance whose ids are both null. Because it is a record, a freshly built
    /// empty subject also compares equal to it.
    /// </summary>
    public static RuntimeSubject None { get; } = new();

    public string LicenseId { get; init; }

    public string ActivationId { get; init; }
}

/// <summary>Activation receipt envelope with its identity snapshot.</summary>
public sealed record RuntimeReceipt
{
    /// <summary>
    /// 24 * 1024 = 24,576 bytes.
    /// </summary>
    public const int MaxEnvelopeBytes = 24 * 1024;

    public required byte[] Envelope { get; init; }

    public required RuntimeVerifiedIdentity Identity { get; init; }

    /// <summary>
    /// The snapshot is copied from the same verified receipt whose envelope is stored, so Check can
    /// later compare them field by field.
    /// </summary>
    public static RuntimeReceipt From(Wire.VerifiedReceipt receipt) => new()
    {
        Envelope = receipt.EnvelopeBytes.ToArray(),
        Identity = new RuntimeVerifiedIdentity
        {
            Profile = receipt.Profile,
            KeyId = receipt.KeyId,
            LicenseId = receipt.LicenseId,
            ActivationId = receipt.ActivationId,
            ActivationCode = receipt.ActivationCode,
            ActivatedAt = receipt.ActivatedAt,
            IssuedAt = receipt.IssuedAt,
            BuyerName = receipt.BuyerName,
            BuyerEmail = receipt.BuyerEmail,
        },
    };

    /// <summary>
    /// Re-verifies the envelope against the given trust and rejects
    /// any stored identity snapshot that no longer matches the verified receipt.
    /// </summary>
    public Wire.VerifiedReceipt Check(Wire.LicensingTrust trust)
    {
        ArgumentNullException.ThrowIfNull(trust);
        // The envelope is fully verified again against the supplied trust each time. A failure
        // yields null, not an exception.
        var check = Wire.ActivationReceipt.Verify(Envelope, trust);
        if (!check.IsValid)
            return null;

        var verified = check.Receipt;
        var identity = Identity;
        // All nine fields must match. Strings compare ordinally, so a stored BuyerEmail "A@x"
        // against a verified "a@x" rejects. DateTimeOffset equality compares instants, so the same
        // moment written with a different offset still matches.
        return string.Equals(verified.Profile, identity.Profile, StringComparison.Ordinal)
            && string.Equals(verified.KeyId, identity.KeyId, StringComparison.Ordinal)
            && string.Equals(verified.LicenseId, identity.LicenseId, StringComparison.Ordinal)
            && string.Equals(verified.ActivationId, identity.ActivationId, StringComparison.Ordinal)
            && string.Equals(verified.ActivationCode, identity.ActivationCode, StringComparison.Ordinal)
            && verified.ActivatedAt == identity.ActivatedAt
            && verified.IssuedAt == identity.IssuedAt
            && string.Equals(verified.BuyerName, identity.BuyerName, StringComparison.Ordinal)
            && string.Equals(verified.BuyerEmail, identity.BuyerEmail, StringComparison.Ordinal)
                ? verified
                : null;
    }
}

/// <summary>Identity snapshot taken from a verified receipt.</summary>
public sealed record RuntimeVerifiedIdentity
{
    public required string Profile { get; init; }

    public required string KeyId { get; init; }

    public required string LicenseId { get; init; }

    public required string ActivationId { get; init; }

    public required string ActivationCode { get; init; }

    public required DateTimeOffset ActivatedAt { get; init; }

    public required DateTimeOffset IssuedAt { get; init; }

    public required string BuyerName { get; init; }

    public required string BuyerEmail { get; init; }
}

/// <summary>The current marker plus rotation state.</summary>
public sealed record RuntimeMarker
{
    /// <summary>
    /// This is the live marker value, and NewInstallation puts its argument here.
    /// </summary>
    public string Current { get; init; }

    public bool Unconfirmed { get; init; }

    public string RotationId { get; init; }

    public long? Generation { get; init; }
}
