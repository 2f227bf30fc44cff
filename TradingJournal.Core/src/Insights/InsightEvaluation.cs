/*
 * Models what the insight rules produce: each fired rule yields an InsightCard holding its rule
 * number, an ordering score and one detail record. Details form a closed hierarchy of five sealed
 * positional records, one per rule, so a consumer can switch on the concrete subtype to choose a
 * rendering. PnL amounts are long integers; rates, shares and deltas are doubles.
 */
namespace TradingJournal.Core.Insights;

/// <summary>One fired rule: the rule's identity, its deterministic ordering score, and a fully
/// materialized typed detail.</summary>
public sealed record InsightCard
{
    /// <summary>
    /// Says which rule fired; the detail subtype is expected to match it, but this record does not
    /// check that they agree.
    /// </summary>
    public int RuleId { get; init; }

    /// <summary>
    /// Cards are ordered by this value. Because this is a record, two cards with equal fields
    /// compare as equal.
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// The null! initializer only silences nullable warnings. Callers must set Detail in an object
    /// initializer, or the card holds null at runtime.
    /// </summary>
    public InsightCardDetail Detail { get; init; } = null!;
}

/// <summary>Base for the five typed per-rule details. Closed: there is no generic "more about this"
/// record, so every new rule adds a new subtype and a new template.</summary>
public abstract record InsightCardDetail;

/// <summary>Rule 1 - TagCostliestPatternDetection detail.</summary>
public sealed record CostliestPatternDetail(
    int TagId,
    int SampleSize,
    double TagWinRate,
    double BaselineWinRate,
    double WinRateDeltaPp,
    long NetPnlImpactMinor) : InsightCardDetail;

/// <summary>Rule 2 - RuleViolationDisciplineGap detail.</summary>
public sealed record DisciplineGapDetail(
    int ViolationSampleSize,
    int NoViolationSampleSize,
    long AvgPnlViolationMinor,
    long AvgPnlNoViolationMinor,
    double PnlImpactShare) : InsightCardDetail;

/// <summary>Rule 3 - ProfitConcentration detail.</summary>
public sealed record ProfitConcentrationDetail(
    int WinningSampleSize,
    double TopThreeShare) : InsightCardDetail;

/// <summary>Rule 4 - CurrentStreak detail.</summary>
public sealed record CurrentStreakDetail(
    bool IsWinStreak,
    int CurrentStreakLength,
    int LongestStreakLength,
    bool IsCurrentLongest) : InsightCardDetail;

/// <summary>Rule 5 - SessionHoursCheck detail.</summary>
public sealed record SessionHoursCheckDetail(
    int TagId,
    int OutsideSampleSize,
    int InsideSampleSize,
    double OutsideWinRate,
    double InsideWinRate,
    double WinRateDeltaPp) : InsightCardDetail;
