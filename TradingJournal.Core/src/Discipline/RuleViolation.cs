/*
 * Evaluation yields a RuleViolationResult, which already holds the rule, detection time and typed
 * detail of a breach. A stored RuleViolation adds its Id, the trade, the rule's name and severity,
 * and any dismissal time. Both keep the breach facts in the abstract ViolationDetail, whose
 * concrete record depends on which rule fired.
 */
namespace TradingJournal.Core.Discipline;

/// <summary>
/// Per-rule persisted violation. Mirrors <c>rule_violations</c> from
/// docs/modules/ROOT/pages/reference/schema.adoc.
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

/// <summary>Pure rule-evaluation output, before persistence (ID-less).</summary>
public sealed record RuleViolationResult
{
    public int RuleId { get; init; }
    public DateTimeOffset DetectedAt { get; init; }
    /// <summary>
    /// Callers must set this, because the null-forgiving default leaves it null otherwise.
    /// </summary>
    public ViolationDetail Detail { get; init; } = null!;
}

/// <summary>
/// Per-violation typed detail. Discriminated by the wrapping rule
/// rather than a `Discriminator` field, so the JSON shape stays minimal.
/// </summary>
public abstract record ViolationDetail;

/// <summary>Actual size exceeded absolute cap.</summary>
public sealed record MaxPositionSizeDetail(double Actual, double Allowed) : ViolationDetail;

/// <summary>Actual size exceeded median × factor.</summary>
public sealed record SizeAboveMedianDetail(
    double Actual,
    double Allowed,
    double Median,
    double Factor,
    int    LookbackCount) : ViolationDetail;

/// <summary>Entry occurred sooner after prior trade close than rule allows.</summary>
public sealed record RevengeTradeDetail(
    int             ActualMinutes,
    int             AllowedMinutes,
    int             PriorTradeId,
    DateTimeOffset  PriorClosedAt) : ViolationDetail;

/// <summary>Trade entered past the daily-trade-count cap.</summary>
public sealed record MaxTradesPerDayDetail(
    int    Actual,
    int    Allowed,
    string TradingDay) : ViolationDetail;
