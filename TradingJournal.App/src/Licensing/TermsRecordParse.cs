/*
 * Turns one stored JSON copy into a TermsRecord, or null for anything unusable. Four string
 * properties are required, the file name must be a bare name, and the acceptance time must be a
 * whole-second UTC stamp ending in Z. Malformed JSON yields null instead of an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace TradingJournal.App.Licensing;

public sealed partial record TermsRecord
{

    // A field that is missing or empty, a date not in the written form and a file name that names a folder are refused, because a copy that can name neither the text seen nor where to find it proves no acceptance.
    public static TermsRecord? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) { return null; }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A top-level array or scalar is refused before any property is looked up.
            if (root.ValueKind != JsonValueKind.Object) { return null; }
            var version = Text(root, "agreement_version");
            var language = Text(root, "language");
            var saved = Text(root, "accepted_at_utc");
            var file = Text(root, "text_file");
            if (version is null || language is null || saved is null || file is null) { return null; }
            // For example, "../x.html" reduces to "x.html" under GetFileName, so the mismatch
            // refuses it.
            if (file != Path.GetFileName(file) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { return null; }
            // The exact pattern rejects fractional seconds and numeric offsets such as +02:00.
            if (!DateTimeOffset.TryParseExact(saved, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var acceptedAt)) { return null; }
            return new TermsRecord(version, language, acceptedAt, file);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A non-string or empty property gives null; a whitespace-only string still passes.
    /// </summary>
    private static string? Text(JsonElement root, string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text ? text : null;
}
