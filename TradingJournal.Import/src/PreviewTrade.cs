/*
 * An immutable preview row whose computed text properties format times to the minute, prices to
 * six significant digits and cents as a signed two-decimal amount, showing "Open" or a dash when a
 * value is missing.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Import;

/// <summary>One candidate trade as the import preview grid shows it. The *Text properties
/// give display strings so the grid can bind plain properties without per-cell converters.</summary>
public sealed record PreviewTrade
{
    public string Symbol { get; init; } = string.Empty;
    public TradeDirection Direction { get; init; } = TradeDirection.Long;
    public DateTimeOffset OpenedAt { get; init; }
    public DateTimeOffset? ClosedAt { get; init; }
    public double Quantity { get; init; }
    public double AvgEntryPrice { get; init; }
    public double? AvgExitPrice { get; init; }
    public long? NetPnlMinor { get; init; }

    public string DirectionText => Direction == TradeDirection.Long ? "Long" : "Short";
    public string OpenedAtText => OpenedAt.ToString("yyyy-MM-dd HH:mm");
    public string ClosedAtText => ClosedAt?.ToString("yyyy-MM-dd HH:mm") ?? "Open";
    public string EntryText => AvgEntryPrice.ToString("G6");
    public string ExitText => AvgExitPrice?.ToString("G6") ?? "—";
    /// <summary>
    /// NetPnlMinor -12345 is divided to -123.45 and shows "-123.45"; zero takes the third format
    /// section and shows "0.00" with no sign.
    /// </summary>
    public string PnlText => NetPnlMinor is null ? "—" : $"{NetPnlMinor.Value / 100.0:+0.00;-0.00;0.00}";
}
