/*
 * Holds the immutable result of matching fills into round trips. A MatchedPosition groups its
 * opening fills as EntryLegs and its closing fills as ExitLegs, each a PositionLeg, alongside
 * totals such as average prices, quantity and commission. The records do no matching or arithmetic
 * themselves. Every value is set through init, so the code that builds them must keep the totals
 * consistent with the legs. An open trade differs from a closed one only by ClosedAt being null,
 * which IsClosed reports.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Import;

/// <summary>
/// A round-trip trade as matched by <see cref="FifoMatcher"/> — one opening side (one or more fills), then the
/// opposite closing side (one or more fills). <see cref="IsClosed"/> marks a fully flat trade, otherwise it is open.
/// </summary>
public sealed record MatchedPosition
{
    /// <summary>Instrument symbol of the matched fills.</summary>
    public string InstrumentSymbol { get; init; } = string.Empty;

    /// <summary>The account external id the trade belongs to.</summary>
    public string AccountExternalId { get; init; } = string.Empty;

    /// <summary>Long opens with a buy; short opens with a sell.</summary>
    public TradeDirection Direction { get; init; }

    /// <summary>The opening side's fill legs.</summary>
    public IReadOnlyList<PositionLeg> EntryLegs { get; init; } = Array.Empty<PositionLeg>();

    /// <summary>The closing side's fill legs. Empty for an open trade.</summary>
    public IReadOnlyList<PositionLeg> ExitLegs { get; init; } = Array.Empty<PositionLeg>();

    /// <summary>Avg entry price across the entry legs.</summary>
    public double AvgEntryPrice { get; init; }

    /// <summary>Avg exit price across the exit legs. Null for an open trade.</summary>
    public double? AvgExitPrice { get; init; }

    /// <summary>Opening quantity (e.g. lots).</summary>
    public double Quantity { get; init; }

    /// <summary>Total commission across all legs, in minor currency units.</summary>
    public long CommissionMinor { get; init; }

    public DateTimeOffset OpenedAt { get; init; }

    /// <summary>When the position went flat. Null for an open trade.</summary>
    public DateTimeOffset? ClosedAt { get; init; }

    /// <summary>
    /// Closed state comes from ClosedAt alone, so a position built with exit legs but no ClosedAt
    /// still reads as open.
    /// </summary>
    public bool IsClosed => ClosedAt is not null;
}

/// <summary>One fill within a matched position (entry or exit side).</summary>
public sealed record PositionLeg
{
    public double Quantity { get; init; }

    public double Price { get; init; }

    public DateTimeOffset ExecutedAt { get; init; }

    /// <summary>
    /// Commission in minor currency units, the same unit as the position's CommissionMinor total.
    /// </summary>
    public long CommissionMinor { get; init; }

    /// <summary>The broker's own id for the fill, when known.</summary>
    public string? ExternalId { get; init; }

    public int RowNumber { get; init; }
}
