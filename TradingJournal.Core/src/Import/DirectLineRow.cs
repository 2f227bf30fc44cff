/*
 * Describes one closed trade from the broker export as an immutable record built with init
 * setters. Required members must be set in the object initializer; symbol, commission, stop loss
 * and take profit may be left out.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Import;

/// <summary>
/// One closed trade row of a Direct Line CSV export, with entry and exit details,
/// commission, gross P&amp;L and an <c>ExternalId</c> for traceability.
/// </summary>
public sealed record DirectLineRow
{
    /// <summary>
    /// Instrument symbol; defaults to an empty string when not set.
    /// </summary>
    public string InstrumentSymbol { get; init; } = string.Empty;
    public required string AccountExternalId { get; init; }
    public required TradeDirection Direction { get; init; }
    public required DateTimeOffset EntryAt { get; init; }
    public required double EntryPrice { get; init; }
    /// <summary>
    /// Exit time and price are nullable but still required, so an initializer must set them
    /// explicitly, possibly to null.
    /// </summary>
    public required DateTimeOffset? ExitAt { get; init; }
    public required double? ExitPrice { get; init; }
    public required double Quantity { get; init; }
    /// <summary>
    /// Left at 0 when the initializer does not set it.
    /// </summary>
    public long CommissionMinor { get; init; }
    public required long? GrossPnlMinor { get; init; }
    public double? StopLossPrice { get; init; }
    public double? TakeProfitPrice { get; init; }
    public required string? Notes { get; init; }
    public required string ExternalId { get; init; }
}
