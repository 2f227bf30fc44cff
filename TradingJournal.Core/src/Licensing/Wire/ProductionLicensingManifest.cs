/*
 * Loads the production trust data once from an embedded JSON resource. The raw bytes are hashed
 * and compared with a pinned SHA-256 before any parsing. The parsed document must then name
 * contract version 1, the pinned contract digest and the production environment. Only after both
 * gates are keys, operations, the activation-receipt document and the denial lists mapped into a
 * LicensingManifest. Any deviation throws, and because the load sits behind a Lazy, every later
 * read sees that same failure.
 */
namespace TradingJournal.Core.Licensing.Wire;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The keys and denials a build trusts, given to it by the install manifest it was generated
/// from rather than written into it by hand.
///
/// <para>The embedded bytes are exactly what the script emitted, and their SHA-256 is pinned off
/// the machine that ran it, through the channel that shipped the repository. Any other value
/// fails closed: a manifest differing only in what no key confers is still a manifest this build
/// regenerated and was not pinned to. Because the bytes are fixed, the contract digest,
/// manifest version, denied key ids and denied point hashes they carry are fixed too.</para>
///
/// <para>Nothing here is trusted as a setting. Both digests below are checked on every load:
/// one against the embedded bytes, the other against the contract digest the document carries.</para>
/// </summary>
public static class ProductionLicensingManifest
{
    /// <summary>Pinned from the installed contract, off this machine.</summary>
    public const string ContractSha256 = "101ed84ffc76f01d109ea76f17a971e6af3be3ba087b07c67b9c74c31e3a19d8";

    /// <summary>Pinned from the generated file, off this machine.</summary>
    public const string ManifestSha256 = "95ae8b7c08b6cb033f41b5a1e0fa72f7b082192022514f17b4265da3b4169e77";

    /// <summary>
    /// nameof yields the namespace's first segment, so the resource looked up is
    /// TradingJournal.Core.Licensing.Wire.production-licensing-manifest-v2.json.
    /// </summary>
    private const string ResourceName = $"{nameof(TradingJournal)}.Core.Licensing.Wire.production-licensing-manifest-v2.json";

    /// <summary>
    /// Built on first access in the default thread-safe Lazy mode, which also caches an exception
    /// thrown by Build, so a failed load is not retried within the process.
    /// </summary>
    private static readonly Lazy<LicensingManifest> Manifest = new(Build);

    /// <exception cref="InvalidOperationException">The manifest is missing, modified, or inconsistent. Every caller fails closed.</exception>
    public static LicensingManifest Value => Manifest.Value;

    private static LicensingManifest Build()
    {
        using var resource = typeof(ProductionLicensingManifest).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The production licensing manifest is missing from the build.");
        // Buffers the whole resource, so the bytes that are hashed are the very bytes that are
        // parsed below.
        using var copy = new MemoryStream();
        resource.CopyTo(copy);
        var bytes = copy.ToArray();

        // Byte equality over the entire file, so any single changed byte, whitespace included,
        // fails the load.
        if (!SHA256.HashData(bytes).AsSpan().SequenceEqual(Convert.FromHexString(ManifestSha256)))
        {
            throw new InvalidOperationException("The production licensing manifest differs from the pinned bytes.");
        }

        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        // Read from the parsed document, so the pinned contract constant and the document's own
        // claim must agree.
        if (root.GetProperty("contract_version").GetInt32() != 1
            || root.GetProperty("contract_digest").GetString() != ContractSha256
            || root.GetProperty("environment").GetString() != "production")
        {
            throw new InvalidOperationException("The production licensing manifest has the wrong contract or environment.");
        }

        // Each ToArray forces the mapping to run while the JsonDocument is still alive, before it
        // is disposed at the end of the method. sign_from is mandatory: a JSON null there makes
        // Time return null and .Value throws, while the other four times may be null.
        var keys = root.GetProperty("keys").EnumerateArray().Select(key => new TrustedLicensingKey(
            key.GetProperty("key_id").GetString()!,
            Role(key.GetProperty("role").GetString()!),
            DecodePoint(key.GetProperty("point_b64url").GetString()!),
            Convert.FromHexString(key.GetProperty("point_sha256").GetString()!),
            new LicensingKeyLifecycle(
                State(key.GetProperty("state").GetString()!),
                Time(key.GetProperty("sign_from"))!.Value,
                Time(key.GetProperty("sign_until")),
                Time(key.GetProperty("online_verify_from")),
                Time(key.GetProperty("online_verify_until")),
                key.GetProperty("historical_receipt_verify").GetBoolean(),
                key.GetProperty("bootstrap_time_allowed").GetBoolean())))
            .ToArray();

        var operations = root.GetProperty("operations").EnumerateArray()
            .Select(operation => new LicensingOperation(
                operation.GetProperty("path").GetString()!,
                operation.GetProperty("profile").GetString()!,
                Ids(operation.GetProperty("allowed_key_ids"))))
            .ToArray();

        var receipt = root.GetProperty("documents").GetProperty("activation_receipt");

        return new LicensingManifest(
            root.GetProperty("manifest_version").GetInt64(),
            root.GetProperty("contract_digest").GetString()!,
            LicensingEnvironment.Production,
            new Uri(root.GetProperty("origin").GetString()!),
            operations,
            new LicensingDocument(receipt.GetProperty("profile").GetString()!, Ids(receipt.GetProperty("allowed_key_ids"))),
            keys,
            Ids(root.GetProperty("denied_key_ids")),
            root.GetProperty("denied_point_hashes").EnumerateArray().Select(hash => Convert.FromHexString(hash.GetString()!)).ToArray(),
            Time(root.GetProperty("online_accept_until")));
    }

    /// <summary>
    /// Role names must match exactly and case-sensitively; any other value stops the load instead
    /// of falling back to a default.
    /// </summary>
    private static LicensingKeyRole Role(string value) => value switch
    {
        "LicensingResponse" => LicensingKeyRole.LicensingResponse,
        "ActivationReceipt" => LicensingKeyRole.ActivationReceipt,
        _ => throw new InvalidOperationException("Unknown production licensing key role."),
    };

    private static LicensingKeyState State(string value) => value switch
    {
        "current" => LicensingKeyState.Current,
        "next" => LicensingKeyState.Next,
        "retired" => LicensingKeyState.Retired,
        _ => throw new InvalidOperationException("Unknown production licensing key state."),
    };

    /// <summary>
    /// JSON null maps to null; a string must parse in the canonical form WirePrimitives accepts, or
    /// the load fails.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return WirePrimitives.TryParseTime(value.GetString(), out var time)
            ? time
            : throw new InvalidOperationException("The production licensing manifest has a noncanonical time.");
    }

    private static string[] Ids(JsonElement value) => value.EnumerateArray().Select(id => id.GetString()!).ToArray();

    /// <summary>
    /// Turns base64url into standard base64 and restores the padding base64url omits. Example: 43
    /// characters gives 43 % 4 = 3, then (4 - 3) % 4 = 1, so one '=' is added; 44 characters gives
    /// (4 - 0) % 4 = 0, so none is added.
    /// </summary>
    private static byte[] DecodePoint(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
