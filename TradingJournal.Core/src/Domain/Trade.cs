/*
 * Holds one trade as an immutable record, linked by id to its account, instrument, optional
 * strategy and tags, with timing, prices, results, notes and import origin.
 */
namespace TradingJournal.Core.Domain;

public sealed record Trade
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public int InstrumentId { get; init; }
    public int? StrategyId { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a trade built without tags has none rather than null.
    /// </summary>
    public IReadOnlyList<int> TagIds { get; init; } = Array.Empty<int>();

    public TradeDirection Direction { get; init; }
    public TradeStatus Status { get; init; }

    public DateTimeOffset OpenedAt { get; init; }
    public DateTimeOffset? ClosedAt { get; init; }
    public string TradingDay { get; init; } = "";
    public int EntryHour { get; init; }
    public int Weekday { get; init; }

    public double Quantity { get; init; }
    public double AvgEntryPrice { get; init; }
    public double? AvgExitPrice { get; init; }
    public double? StopLossPrice { get; init; }
    public double? TakeProfitPrice { get; init; }

    /// <summary>
    /// Money amounts are long integers while prices are double; gross and net stay null until set,
    /// and commission and swap default to zero.
    /// </summary>
    public long? GrossPnlMinor { get; init; }
    public long CommissionMinor { get; init; }
    public long SwapMinor { get; init; }
    public long? NetPnlMinor { get; init; }
    public double? RMultiple { get; init; }
    public int? DurationSeconds { get; init; }

    public string? Notes { get; init; }
    /// <summary>
    /// Defaults to "manual" when no source is given.
    /// </summary>
    public string Source { get; init; } = "manual";
    public int? ImportBatchId { get; init; }
    public bool? ChecklistComplete { get; init; }

    public bool IsClosed => Status == TradeStatus.Closed;

    /// <summary>Net P&amp;L of a closed trade; null while the trade is open.</summary>
    public long? RealizedPnl => IsClosed ? NetPnlMinor : null;
}
