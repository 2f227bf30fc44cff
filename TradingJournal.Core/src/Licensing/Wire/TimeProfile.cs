/*
 * Builds a time request around a caller-chosen nonce and reads the server's signed answer into a
 * TimeReply. Request writes the nonce as a one-member JSON object. Interpret then checks, in
 * order, the HTTP status, the size and shape of the outer JSON, the signed envelope under trust
 * narrowed for time bootstrap, and the exact payload members. The same nonce must be passed to
 * both calls, so an answer can only match the request it was made for. Every failure becomes
 * NotTime, and only a signer that is not eligible at the reported time is marked as not worth
 * retrying.
 */
using System.Buffers;
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// <c>selbeno-time-1</c>. A timestamp the server stands behind, for a machine whose own
/// clock may not be trusted yet. It carries no licence, needs none, and changes nothing.
/// </summary>
public static class TimeProfile
{
    public const string Profile = "selbeno-time-1";
    public const string Path = "/v1/time";

    /// <summary>
    /// One cap for each stage: the request body written here, the raw response Interpret accepts,
    /// and the payload the envelope may carry.
    /// </summary>
    public const int MaxRequestBytes = 256;
    public const int MaxResponseBytes = 48 * 1024;
    public const int MaxPayloadBytes = 32 * 1024;

    /// <summary>
    /// Compact output keeps the request to the bytes the nonce needs.
    /// </summary>
    private static readonly JsonWriterOptions Options = new() { Indented = false };

    /// <summary>The request body, as the distribution sends it.</summary>
    public static byte[] Request(string nonce)
    {
        if (!WirePrimitives.IsSecret(nonce))
        {
            // Authoring from a malformed nonce would build a request the next check refuses.
            throw new ArgumentException("A nonce is a 32-byte secret.", nameof(nonce));
        }
        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer, Options))
        {
            json.WriteStartObject();
            json.WriteString("nonce", nonce);
            json.WriteEndObject();
        }
        // A valid nonce is 43 ASCII characters, so the written object is 55 bytes, well inside the
        // 256-byte cap.
        if (buffer.WrittenCount > MaxRequestBytes)
        {
            throw new InvalidOperationException("A time request is larger than the profile allows.");
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Reads a service's answer to <paramref name="nonce"/> against the root's trust.
    /// </summary>
    /// <param name="trust">
    /// The root's declared keys. A key is eligible here only once its
    /// <see cref="TrustedLicensingKey.AllowsBootstrapTime"/> is set — and only over a statement
    /// that names the request's own nonce, which is what stops a time answer from being joined
    /// with a licence answer.
    /// </param>
    public static TimeReply Interpret(int httpStatus, ReadOnlySpan<byte> body, string nonce, LicensingTrust trust)
    {
        ArgumentNullException.ThrowIfNull(nonce);
        ArgumentNullException.ThrowIfNull(trust);

        // A status the time profile did not name is not understood; an unintelligible answer
        // must not be able to revert a guard, so the caller stays put.
        if (httpStatus != 200)
        {
            // Only 503 invites asking again; any other status besides 200 is a settled refusal.
            return new TimeReply.NotTime(Retry: httpStatus == 503);
        }
        // Length is checked before parsing so an oversized body is refused without being parsed;
        // malformed JSON, like a bad envelope, is treated as worth retrying.
        if (body.Length > MaxResponseBytes || !StrictJson.TryParseObject(body, MaxResponseBytes, out var outer))
        {
            return new TimeReply.NotTime(Retry: true);
        }

        // The envelope is verified against the trust as narrowed by ForTimeBootstrap, not against
        // the full root trust.
        trust = trust.ForTimeBootstrap();
        var envelope = SignedEnvelope.Verify(outer, EnvelopeRole.LicensingResponse, trust, MaxPayloadBytes);
        if (!envelope.IsValid)
        {
            return new TimeReply.NotTime(Retry: true);
        }

        // Exactly these four members must be present. An extra or missing member, a version other
        // than 1, another profile, or a nonce other than the one sent discards the whole answer.
        if (!StrictJson.TryParseObject(envelope.Payload, MaxPayloadBytes, out var payload)
            || !payload.HasExactKeys("v", "profile", "nonce", "server_time")
            || !payload.TryGetUint("v", out var version) || version != 1
            || !payload.TryGetString("profile", out var profile)
            || !string.Equals(profile, Profile, StringComparison.Ordinal)
            || !payload.TryGetString("nonce", out var answered)
            || !string.Equals(answered, nonce, StringComparison.Ordinal)
            || !payload.TryGetTime("server_time", out var serverTime))
        {
            return new TimeReply.NotTime(Retry: true);
        }

        // The signer is looked up after the payload is read because its eligibility is judged at
        // the server time the payload reports. A key that is missing, not marked for bootstrap
        // time, or not a signer at that moment gives a NotTime that says asking again will not
        // help.
        var key = trust.Find(envelope.KeyId, LicensingKeyRole.LicensingResponse);
        return key is not null && key.AllowsBootstrapTime && key.IsSignerAt(serverTime) ? new TimeReply.Verified(serverTime) : new TimeReply.NotTime(Retry: false);
    }
}
