/*
 * Holds the activation record and turns it into one line of text and back. `From` cleans every
 * text field and masks the e-mail, so no stored field can contain the `|` separator. `Format`
 * writes five fields, version first, and `TryParse` accepts only exactly five with version 1. A
 * missing field is written as an empty string and read back as null. Times are stored in UTC to
 * whole seconds, so any sub-second part is lost on a round trip.
 */
using System.Globalization;

namespace TradingJournal.Core.Licensing;

/// <summary>
/// The licence record this machine registered with.
/// </summary>
public sealed record LicenseState
{
    /// <summary>The layout written today.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// The longest value any text field may hold once recorded.
    /// </summary>
    public const int MaxFieldLength = 120;

    /// <summary>Separates fields within one formatted record.</summary>
    private const char Separator = '|';

    /// <summary>
    /// The persisted form of an instant.
    /// </summary>
    /// <remarks>
    /// A whole number of seconds is plainly enough for a licence record, and it keeps the format
    /// deterministic on every platform where the default representation may or may not carry
    /// sub-second precision.
    /// </remarks>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>How many leading characters of an email address survive masking.</summary>
    private const int VisiblePrefixLength = 1;

    /// <summary>The mask drawn between the visible prefix and the domain of an address.</summary>
    private const string MaskGlyphs = "•••";

    /// <summary>
    /// When the server admitted this installation, in universal time.
    /// </summary>
    public required DateTimeOffset ActivatedAt { get; init; }

    /// <summary>
    /// The name the service recorded against the codeword, or <c>null</c> when none was recorded.
    /// </summary>
    public string? LicensedTo { get; init; }

    /// <summary>
    /// The recorded email address in masked form, or <c>null</c> when none was recorded.
    /// </summary>
    public string? MaskedEmail { get; init; }

    /// <summary>
    /// The non-secret product activation code returned by a successful confirmation, or
    /// <c>null</c> where the active service has not supplied one.
    /// </summary>
    public string? ActivationCode { get; init; }

    /// <summary>
    /// Builds a record from server-supplied evidence, applying the same bounds every path
    /// observes.
    /// </summary>
    public static LicenseState From(
        DateTimeOffset activatedAt,
        string? licensedTo,
        string? email,
        string? activationCode) => new()
    {
        ActivatedAt = activatedAt,
        LicensedTo = Clean(licensedTo),
        MaskedEmail = Clean(Mask(email)),
        ActivationCode = Clean(activationCode),
    };

    /// <summary>Serialises the record with the invariant-culture time format.</summary>
    public string Format() => string.Join(
        Separator,
        CurrentFormatVersion.ToString(CultureInfo.InvariantCulture),
        Text(ActivatedAt),
        LicensedTo ?? string.Empty,
        MaskedEmail ?? string.Empty,
        ActivationCode ?? string.Empty);

    /// <summary>Restores a record, rejecting anything it cannot read.</summary>
    public static LicenseState? TryParse(string? text)
    {
        // Null, empty or whitespace-only text yields no record rather than an exception.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // This split is sound only because `Clean` has already turned every `|` inside a field
        // into a space.
        var parts = text.Split(Separator);
        // `NumberStyles.None` rejects signs and surrounding whitespace, so " 1" or "+1" fail as a
        // version even though they read as one.
        if (parts.Length != 5
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || version is not CurrentFormatVersion)
        {
            return null;
        }
        // The time must match `TimeFormat` exactly. The style flags read the trailing Z as UTC and
        // give an offset of zero.
        if (Time(parts[1]) is not { } activatedAt)
        {
            return null;
        }
        // Text fields are taken as written, without passing through `Clean` again; only empty ones
        // become null.
        return new LicenseState
        {
            ActivatedAt = activatedAt,
            LicensedTo = Empty(parts[2]),
            MaskedEmail = Empty(parts[3]),
            ActivationCode = Empty(parts[4]),
        };
    }

    /// <summary>
    /// Hides the middle of an email address, or returns <c>null</c> when there is no address to
    /// hide.
    /// </summary>
    public static string? Mask(string? email)
    {
        // A blank address yields null, and `From` then stores no e-mail at all.
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var normalised = email.Trim();

        // The last separator is the one that delimits the domain: an address may carry more
        // than one, and splitting on the first would put part of it inside the visible prefix.
        var domainStart = normalised.LastIndexOf('@');
        // `LastIndexOf` returns -1 when there is no '@' and 0 when '@' comes first; both leave no
        // local part. An '@' in the last position leaves no domain.
        if (domainStart <= 0 || domainStart == normalised.Length - 1)
        {
            // No usable address: nothing worth presenting, and nothing to compare against later.
            return null;
        }

        var local = normalised[..domainStart];
        var visible = Math.Min(VisiblePrefixLength, local.Length - 1);
        return local[..visible] + MaskGlyphs + normalised[domainStart..];
    }

    /// <summary>Normalises an optional recorded value, or <c>null</c> when there is none.</summary>
    /// <remarks>
    /// Separators, control characters and whitespace become single spaces, leading and trailing
    /// spaces are dropped, and the result is held to <see cref="MaxFieldLength"/>.
    /// </remarks>
    public static string? Clean(string? value)
    {
        if (value is null)
        {
            return null;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Separators, control characters and whitespace all become a plain space, so a tab or
            // line break cannot split a stored field.
            var cleaned = character is '|' || char.IsControl(character) || char.IsWhiteSpace(character) ? ' ' : character;
            // A space is added only after a non-space character, which drops leading spaces and
            // collapses runs. For example, "  Jane \t Doe" becomes "Jane Doe".
            if (cleaned is not ' ' || (builder.Length > 0 && builder[^1] is not ' '))
            {
                builder.Append(cleaned);
            }
        }

        // The limit counts UTF-16 code units, not visible characters.
        if (builder.Length > MaxFieldLength)
        {
            builder.Length = MaxFieldLength;
        }

        // Cutting at the bound can otherwise leave half a character behind, which does not
        // round-trip as text. Removing only a high surrogate never splits a character in two.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
        {
            builder.Length--;
        }
        // Trailing spaces are trimmed after the cut, because truncating can leave one at the end.
        // Input made only of spaces and control characters ends up empty.
        while (builder.Length > 0 && builder[^1] is ' ')
        {
            builder.Length--;
        }
        // Returning null for an empty result keeps `Format` and `TryParse` consistent, since both
        // treat an empty field as null.
        return builder.Length > 0 ? builder.ToString() : null;
    }

    /// <summary>
    /// The inverse of `Format` writing null as an empty string.
    /// </summary>
    private static string? Empty(string value) => value.Length == 0 ? null : value;

    /// <summary>
    /// Converting to UTC first makes the literal Z in the format true. Any sub-second part is
    /// dropped here.
    /// </summary>
    private static string Text(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parsing fails for any other layout, including values with fractional seconds, and yields
    /// null.
    /// </summary>
    private static DateTimeOffset? Time(string text) =>
        DateTimeOffset.TryParseExact(
            text,
            TimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var value) ? value : null;
}
