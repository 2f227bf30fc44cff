/*
 * Verifies a signed sunset declaration and rebuilds its canonical payload. Check refuses empty or
 * oversized input, parses the outer JSON, verifies the envelope with the type, domain and key
 * lookup from SunsetTrust, then reads the payload. Each stage reports its own SunsetRejection. A
 * payload is accepted only when PayloadFor, rebuilt from the parsed published_at, yields the same
 * bytes, so PayloadFor defines the one acceptable encoding. Times here are whole seconds, unlike
 * the millisecond form in WirePrimitives.
 */
using System.Globalization;
using System.Text;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Core.Licensing.Sunset;

/// <summary>The sunset declaration profile.</summary>
/// <remarks>
/// It answers nothing and changes no authority. The code below can check and output,
/// never sign.
/// </remarks>
public static class SunsetDeclaration
{
    public const string Profile = "selbeno-sunset-v1";
    public const string Product = "selbeno-proof";
    public const string Action = "licensing-service-terminated";
    /// <summary>
    /// This renders as 20 characters, with no fractional seconds.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Checks a packaged declaration against build trust — and against nothing else.
    /// </summary>
    public static SunsetCheck Check(ReadOnlySpan<byte> document, SunsetTrust trust)
    {
        ArgumentNullException.ThrowIfNull(trust);

        // Oversized input is quiet at the same place malformed input is. No clock is
        // consulted at all.
        if (document.IsEmpty
            || document.Length > SunsetTrust.MaxEnvelopeBytes
            || !StrictJson.TryParseObject(document, SunsetTrust.MaxEnvelopeBytes, out var outer))
        {
            return SunsetCheck.Refused(SunsetRejection.NotEnvelope);
        }

        // trust.Find is passed as a method group, so only the one key in that trust can verify the
        // signature.
        var envelope = SignedEnvelope.Verify(
            outer,
            SunsetTrust.DeclarationType,
            SunsetTrust.Domain,
            trust.Find,
            SunsetTrust.MaxPayloadBytes);

        if (!envelope.IsValid)
        {
            // The verifier's own reason travels with the Envelope stage so callers can tell which
            // envelope check failed.
            return SunsetCheck.Refused(SunsetRejection.Envelope, envelope.Rejection);
        }

        if (!TryReadPayload(envelope.Payload, out var publishedAt))
        {
            return SunsetCheck.Refused(SunsetRejection.Payload);
        }

        return SunsetCheck.Valid(publishedAt);
    }

    /// <summary>The canonical payload for a declaration about the given moment.</summary>
    /// <remarks>
    /// A received payload is accepted only when it equals this rebuild, byte for byte.
    /// </remarks>
    public static byte[] PayloadFor(DateTimeOffset publishedAt)
    {
        // Declared member order: profile, product, action, published_at.
        return Encoding.UTF8.GetBytes(
            "{\"profile\":\"" + Profile + "\""
            + ",\"product\":\"" + Product + "\""
            + ",\"action\":\"" + Action + "\""
            + ",\"published_at\":\"" + FormatTime(publishedAt) + "\"}");
    }

    private static bool TryReadPayload(byte[] payload, out DateTimeOffset publishedAt)
    {
        publishedAt = default;

        // The other members are never compared one by one. The byte comparison with the rebuilt
        // payload covers them, so reordered members, extra spaces or escaped characters all fail.
        if (!StrictJson.TryParseObject(payload, SunsetTrust.MaxPayloadBytes, out var parsed)
            || !parsed.HasExactKeys("profile", "product", "action", "published_at")
            || !parsed.TryGetString("published_at", out var lexeme)
            || !TryParseTime(lexeme, out var time))
        {
            return false;
        }

        // Only published_at may vary; profile, product, action, format and order must be the
        // canonical bytes.
        return payload.AsSpan().SequenceEqual(PayloadFor(time)) ? (publishedAt = time, true).Item2 : false;
    }

    private static string FormatTime(DateTimeOffset time)
    {
        // The format has no fraction, so a sub-second part is dropped rather than rounded.
        return time.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    private static bool TryParseTime(string value, out DateTimeOffset time)
    {
        time = default;
        // 20 is the length of TimeFormat. Other lengths are refused before parsing.
        if (value.Length != 20
            || !DateTime.TryParseExact(
                value,
                TimeFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return false;
        }

        // Strict lexemes: only a value that re-prints identically is accepted.
        var candidate = new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc));
        // A parsed time that does not re-print to the same text is refused, so each moment has one
        // spelling.
        return !string.Equals(FormatTime(candidate), value, StringComparison.Ordinal) ? false : (time = candidate, true).Item2;
    }
}
