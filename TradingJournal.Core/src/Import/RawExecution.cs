/*
 * Describes a single broker fill after normalization, before any positions exist. Every property
 * is init-only. Strings default to empty rather than null, except ExternalId, where null means the
 * file carried no broker id.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Import;

/// <summary>
/// One normalized fill — the common shape produced by a broker import before positions exist.
/// </summary>
public sealed record RawExecution
{
    /// <summary>Instrument symbol as the broker reports it.</summary>
    public string InstrumentSymbol { get; init; } = string.Empty;

    /// <summary>The account external id this fill belongs to.</summary>
    public string AccountExternalId { get; init; } = string.Empty;

    /// <summary>
    /// Buy or sell; per MatchedPosition.Direction, a buy opens a long and a sell opens a short.
    /// </summary>
    public ExecutionSide Side { get; init; }

    /// <summary>Filled volume (e.g. lots).</summary>
    public double Quantity { get; init; }

    public double Price { get; init; }

    public DateTimeOffset ExecutedAt { get; init; }

    /// <summary>Commission for this fill, in minor currency units.</summary>
    public long CommissionMinor { get; init; }

    /// <summary>
    /// The broker's own execution, ticket or deal id. Used for dedup on re-import;
    /// null if the file doesn't carry one.
    /// </summary>
    public string? ExternalId { get; init; }

    /// <summary>Row number in the source file, for error reporting.</summary>
    public int RowNumber { get; init; }
}
