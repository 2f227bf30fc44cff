using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Discipline;

/// <summary>Dismissed violation.</summary>
public sealed record DismissedViolation
{
    /// <summary>Gets the identifier.</summary>
    public int Id { get; init; }

    /// <summary>Gets the trade identifier.</summary>
    public int TradeId { get; init; }

    /// <summary>Gets the rule name.</summary>
    public string RuleName { get; init; } = null!;

    /// <summary>Gets the severity.</summary>
    public string Severity { get; init; } = null!;

    /// <summary>Gets the detail.</summary>
    public ViolationDetail Detail { get; init; } = null!;

    /// <summary>Gets the dismissed at.</summary>
    public DateTimeOffset DismissedAt { get; init; }

    /// <summary>Gets the trading day.</summary>
    public string TradingDay { get; init; } = null!;

    /// <summary>Gets the instrument symbol.</summary>
    public string InstrumentSymbol { get; init; } = null!;

    /// <summary>Gets the direction.</summary>
    public TradeDirection Direction { get; init; }
}
