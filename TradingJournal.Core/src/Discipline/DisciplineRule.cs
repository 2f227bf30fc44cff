/*
 * Defines the rule shape the engine evaluates, the result and per-rule detail records it returns,
 * and rows for violation and dashboard views. Each detail record pairs with one RuleType and one
 * check in the engine.
 */
namespace TradingJournal.Core.Discipline;

/// <summary>
/// The rule types supported by the engine. Unknown values are skipped during evaluation.
/// </summary>
public enum RuleType
{
    /// <summary>
    /// Members take implicit values 0 to 6 in declaration order, so inserting or reordering shifts
    /// the numbers of later members.
    /// </summary>
    MaxPositionSize,
    SizeAboveMedian,
    RevengeTrade,
    MaxTradesPerDay,
    TradingHours,
    EntryWithoutPlan,
    SizeUpAfterLosses
}

/// <summary>
/// Domain model for a discipline rule — includes the parsed Params
/// and Severity. This is the evaluation shape.
/// </summary>
public sealed record DisciplineRule
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public RuleType RuleType { get; init; }
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Strongly-typed rule parameters. Use pattern-match on the concrete type
    /// to extract typed values. One of MaxPositionSizeParams,
    /// SizeAboveMedianParams, RevengeTradeParams, MaxTradesPerDayParams,
    /// TradingHoursParams, EntryWithoutPlanParams, or SizeUpAfterLossesParams.
    /// </summary>
    public object Params { get; init; } = new();

    /// <summary>
    /// The engine does not read Severity.
    /// </summary>
    public string Severity { get; init; } = "warning";
    /// <summary>
    /// Defaults to enabled, and the engine skips the rule when this is false.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}

/// <summary>
/// A rule violation detected during evaluation. DetectedAt is stamped by the
/// engine at call time ("now").
/// </summary>
public sealed record RuleViolationResult
{
    public int RuleId { get; init; }
    public DateTimeOffset DetectedAt { get; init; }
    /// <summary>
    /// Starts as null despite the non-nullable type, and the engine always sets it.
    /// </summary>
    public ViolationDetail Detail { get; init; } = default!;
}

/// <summary>
/// Per-rule persisted violation. Mirrors the <c>rule_violations</c> table
/// (0017_rule_violations.sql).
///
/// <para>Identity: (TradeId, RuleId) per schema. The service upserts on that
/// pair so re-running evaluation refreshes the entry rather than inserting a
/// duplicate.</para>
///
/// <para>Dismissal: setting <see cref="DismissedAt"/> hides the violation from
/// default queries, but does not change the underlying <see cref="Detail"/>;
/// disciplined users can still examine what happened.</para>
/// </summary>
public sealed record RuleViolation
{
    public int Id { get; init; }
    public int TradeId { get; init; }
    public int RuleId { get; init; }
    /// <summary>
    /// The null-forgiving default only silences nullable warnings, so every initializer must set
    /// this, and Severity and Detail below, or they stay null at runtime.
    /// </summary>
    public string RuleName { get; init; } = null!;     // denormalized snapshot
    public string Severity { get; init; } = null!;
    public DateTimeOffset DetectedAt { get; init; }
    public ViolationDetail Detail { get; init; } = null!;
    public DateTimeOffset? DismissedAt { get; init; }
    /// <summary>
    /// Computed on every read, so it can never disagree with DismissedAt; setting DismissedAt back
    /// to null through a with-expression makes the violation active again.
    /// </summary>
    public bool IsActive => DismissedAt is null;
}

/// <summary>
/// All violation detail types. Each carries the context needed
/// to render a meaningful message without opening the rule definition.
/// </summary>
public abstract record ViolationDetail;

/// <summary>
/// ThresholdQty is the configured maximum, and a quantity equal to it never produces this record.
/// </summary>
public sealed record MaxPositionSizeDetail(double ActualQty, double ThresholdQty) : ViolationDetail;

/// <summary>
/// Threshold equals Median times Factor. LookbackCount is the number of trades actually used, which
/// can be fewer than configured.
/// </summary>
public sealed record SizeAboveMedianDetail(
    double ActualQty,
    double Threshold,
    double Median,
    double Factor,
    int LookbackCount) : ViolationDetail;

/// <summary>
/// MinutesSinceLoss is truncated toward zero from fractional minutes.
/// </summary>
public sealed record RevengeTradeDetail(
    int MinutesSinceLoss,
    int ThresholdMinutes,
    int LastLossTradeId,
    DateTimeOffset LastLossClosedAt) : ViolationDetail;

/// <summary>
/// Count includes the candidate trade, so it is always at least Threshold plus one.
/// </summary>
public sealed record MaxTradesPerDayDetail(int Count, int Threshold, DateOnly TradingDay) : ViolationDetail;

/// <summary>
/// All times are HH:mm strings in the named zone, ready for display.
/// </summary>
public sealed record TradingHoursDetail(
    string ActualTime,
    string From,
    string To,
    string TimeZoneId) : ViolationDetail;

/// <summary>
/// HasChecklist keeps the nullable value, so a display can tell unknown from incomplete.
/// </summary>
public sealed record EntryWithoutPlanDetail(
    bool HasPattern,
    bool? HasChecklist,
    bool ParamsRequirePattern,
    bool ParamsRequireChecklist) : ViolationDetail;

/// <summary>
/// PriorQty is the quantity of the last prior trade only.
/// </summary>
public sealed record SizeUpAfterLossesDetail(
    double CandidateQty,
    double PriorQty,
    int ConsecutiveLosses,
    int Threshold) : ViolationDetail;

/// <summary>
/// A single violation record plus denormalized rule fields.
/// </summary>
public sealed record ActiveViolation
{
    public int TradeId { get; init; }
    public int RuleId { get; init; }
    public string RuleName { get; init; } = string.Empty;
    public RuleType RuleType { get; init; }
    public string Severity { get; init; } = string.Empty;
}

/// <summary>
/// One row in the "Discipline by rule" table — rule name with its
/// violation count and severity.
/// </summary>
public sealed record RuleBreakdownRow
{
    public int RuleId { get; init; }
    public string RuleName { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public int ViolationCount { get; init; }
}

/// <summary>
/// Per-strategy checklist completion %.
/// Percent is 0–100 — 0 when there are no trades for the strategy.
/// </summary>
public sealed record StrategyChecklistRow
{
    public int StrategyId { get; init; }
    public int TradeCount { get; init; }
    public int CompleteCount { get; init; }
    /// <summary>
    /// The 100d makes the division floating point, so 3 of 4 gives 75. Zero trades gives 0 instead
    /// of dividing by zero.
    /// </summary>
    public double Percent => TradeCount != 0 ? 100d * CompleteCount / TradeCount : 0d; // 0..100
}
