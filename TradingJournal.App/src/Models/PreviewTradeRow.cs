/*
 * Wraps a parsed preview trade with a chosen time zone, and prints its open and close times in
 * that zone to the minute with invariant formatting. ResolveDisplayZone turns a configured zone id
 * into the zone and the notice the page shows, falling back to UTC when the id is blank, not found
 * or invalid.
 */
using System;
using System.Globalization;
using TradingJournal.App.Resources;
using TradingJournal.Import;

namespace TradingJournal.App.Models;

/// <summary>
/// One parsed trade on the import preview page, with its two timestamps already
/// formatted for <b>display</b>.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>the UTC timestamps are converted into the <see cref="Zone"/> chosen on
/// the preview page and shown to the minute;</item>
/// <item>a displayed open with no close is labelled <c>Open</c>, not left blank.</item>
/// </list>
/// <para>
/// This is a display projection only.
/// </para>
/// </remarks>
public sealed record PreviewTradeRow(PreviewTrade Trade, TimeZoneInfo Zone)
{
    /// <summary>A minute, no seconds, no fractions.</summary>
    private const string Format = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// Computed on every read, so it follows Zone.
    /// </summary>
    public string OpenedText => Show(Trade.OpenedAt);

    /// <summary>
    /// A trade with no close shows the localized open status instead of a time.
    /// </summary>
    public string ClosedText =>
        Trade.ClosedAt is { } closed ? Show(closed) : Strings.StatusOpen;

    /// <summary>
    /// ConvertTime keeps the instant and changes only the offset; invariant culture keeps the
    /// digits and separators fixed.
    /// </summary>
    private string Show(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Zone).ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>Resolves the configured zone id, falling back to UTC with an honest notice.</summary>
    /// <remarks>
    /// Side-effect-free by design (it takes no dependencies at all): the zone
    /// <em>and</em> its notice come out of this one call. Only an id that cannot
    /// be found or read falls back; a valid configured zone is never rewritten
    /// to UTC.
    /// </remarks>
    public static (TimeZoneInfo Zone, string? FallbackNotice) ResolveDisplayZone(string? timeZoneId)
    {
        // A null, empty or whitespace id goes straight to the UTC fallback.
        if (!string.IsNullOrWhiteSpace(timeZoneId))
        {
            try
            {
                // Success returns the zone and a notice that names the configured id.
                return (TimeZoneInfo.FindSystemTimeZoneById(timeZoneId),
                    Strings.Format(Strings.HintPreviewTimeZone, timeZoneId));
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // Falls through to UTC below — an unknown host zone must not
                // strand the preview page on a misleading time.
            }
        }

        // The fallback notice tells the page that UTC is shown.
        return (TimeZoneInfo.Utc, Strings.HintPreviewTimeZoneUtcFallback);
    }
}
