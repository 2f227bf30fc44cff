/*
 * Keeps the trial start, the last time the clock was seen and an optional warning time as one line
 * of pipe-separated text, and reads that line back. Format writes the current version followed by
 * three UTC times. TryParse accepts only text with exactly that shape and version, and on any
 * mismatch it returns null rather than a partial state. The private Text and Time helpers share
 * one exact pattern, so whatever Format writes, TryParse can read.
 */
using System.Globalization;

namespace TradingJournal.Core.Licensing;

/// <summary>The trial data, kept as text.</summary>
public sealed record TrialState
{
    /// <summary>Version stamped on trial data written in this form.</summary>
    public const int CurrentFormatVersion = 1;

    // The pipe keeps the time field unambiguous because it cannot appear in a time.
    private const char Separator = '|';
    /// <summary>
    /// Values are converted to UTC before writing and parsed as UTC, so the trailing Z is always
    /// written as fixed text, and the pattern stops at whole seconds.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>When the trial began.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>The last time the trial clock was seen.</summary>
    public required DateTimeOffset LastSeenAt { get; init; }

    /// <summary>When the last countdown was shown, if it was shown.</summary>
    public DateTimeOffset? WarnedAt { get; init; }

    /// <summary>Writes the trial state as ordinary text.</summary>
    public string Format()
    {
        // There are always four fields, version, start, last seen and warning, and the last is
        // left empty when WarnedAt is null so the field count never changes.
        return string.Join(
            Separator,
            CurrentFormatVersion.ToString(CultureInfo.InvariantCulture),
            Text(StartedAt),
            Text(LastSeenAt),
            WarnedAt is { } warnedAt ? Text(warnedAt) : string.Empty);
    }

    /// <summary>Reads the text form, or returns nothing when it is not usable.</summary>
    public static TrialState? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var fields = text.Split(Separator);
        // NumberStyles.None rejects signs and spaces, so " 1" or "+1" fails, and an extra pipe
        // anywhere gives more than four fields, which is rejected as well.
        if (fields.Length != 4 ||
            !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var version) ||
            version != CurrentFormatVersion)
        {
            // An unknown form is not the trial, so nothing about it is believed.
            return null;
        }

        if (Time(fields[1]) is not { } startedAt || Time(fields[2]) is not { } lastSeenAt)
        {
            return null;
        }

        DateTimeOffset? warnedAt = null;
        // An empty fourth field means no countdown was shown; a non-empty one must be a valid
        // time, or the whole text is rejected.
        if (fields[3].Length > 0)
        {
            if (Time(fields[3]) is not { } warned)
            {
                return null;
            }

            warnedAt = warned;
        }

        return new TrialState { StartedAt = startedAt, LastSeenAt = lastSeenAt, WarnedAt = warnedAt };
    }

    /// <summary>
    /// Fractional seconds are dropped, so a value read back can be up to a second earlier than the
    /// one that was formatted.
    /// </summary>
    private static string Text(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);

    private static DateTimeOffset? Time(string text) =>
        DateTimeOffset.TryParseExact(
            text,
            TimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;
}
