namespace TradingJournal.Core.Insights;

/// <summary>
/// Detail for the RecentTrend card.
/// </summary>
/// <param name="RecentTradeCount">Trades in the recent block (inclusive-last-N).</param>
/// <param name="RecentWinRate">Wins / count over the recent block.</param>
/// <param name="PeriodWinRate">Wins / count over the full window (the period's trades).</param>
/// <param name="WinRateDeltaPp">(<see cref="RecentWinRate"/> - <see cref="PeriodWinRate"/>) * 100, in percentage points.</param>
public sealed record RecentTrendDetail(
    int RecentTradeCount,
    double RecentWinRate,
    double PeriodWinRate,
    double WinRateDeltaPp) : InsightCardDetail;

/// <summary>
/// Detail for the ChecklistGap card. Tiny-pair deltas are filtered out upstream in
/// <c>InsightsEngine.CheckChecklistGap</c>; this record only carries emitted findings.
/// </summary>
/// <param name="StrategyId">Strategy whose checklist the gap points at.</param>
/// <param name="Direction">Whether complete outperforms incomplete, or vice versa.</param>
/// <param name="CompleteSampleSize">Trades flagged <c>HasCompleteChecklist=true</c> for this strategy.</param>
/// <param name="IncompleteSampleSize">Trades flagged <c>HasCompleteChecklist=false</c>.</param>
/// <param name="CompleteWinRate">Win rate over the complete bucket, 0..1.</param>
/// <param name="IncompleteWinRate">Win rate over the incomplete bucket, 0..1.</param>
/// <param name="WinRateDeltaPp">
/// (<see cref="CompleteWinRate"/> - <see cref="IncompleteWinRate"/>) * 100,
/// signed: positive = complete outperforms, negative = incomplete outperforms.
/// Display layer uses <see cref="Direction"/> to frame the sign.
/// </param>
/// <param name="AdherenceShare">CompleteSampleSize / (CompleteSampleSize + IncompleteSampleSize).</param>
/// <param name="StrategyNetPnlMinor">
/// Net P&amp;L for this strategy over trades that had a checklist flag set.
/// </param>
public sealed record ChecklistGapDetail(
    int StrategyId,
    ChecklistGapDirection Direction,
    int CompleteSampleSize,
    int IncompleteSampleSize,
    double CompleteWinRate,
    double IncompleteWinRate,
    double WinRateDeltaPp,
    double AdherenceShare,
    long StrategyNetPnlMinor) : InsightCardDetail;

/// <summary>
/// Detail for the ChecklistHabit card. Sample / win-rate / P&amp;L
/// are sliced across the QUALIFYING trades only — the same population the
/// headline cites — not the strategy's full history.
/// </summary>
public sealed record ChecklistHabitDetail(
    int StrategyId,
    int SampleSize,
    double WinRate,
    long NetPnlMinor) : InsightCardDetail;

/// <summary>Detail for the TimeOfDay card.</summary>
/// <param name="Granularity">Whether the pattern was over weekday or hour-of-day.</param>
/// <param name="Direction">Which tail (high or low) the pattern lights up.</param>
/// <param name="BestWeekday">0..6 (Sunday..Saturday) when granularity is Weekday; otherwise null.</param>
/// <param name="BestHour">0..23 when granularity is Hour; otherwise null.</param>
/// <param name="BestSampleSize">Sample in the best tail.</param>
/// <param name="BestWinRate">Win rate in the best tail.</param>
/// <param name="WorstWeekday">See BestWeekday.</param>
/// <param name="WorstHour">See BestHour.</param>
/// <param name="WorstSampleSize">Sample in the losing tail.</param>
/// <param name="WorstWinRate">Win rate in the losing tail.</param>
/// <param name="SpreadPp">BestWinRate - WorstWinRate, in percentage points.</param>
/// <param name="BaselineWinRate">Overall win rate across the window.</param>
public sealed record TimeOfDayDetail(
    TimeOfDayGranularity Granularity,
    TimeOfDayDirection Direction,
    int? BestWeekday,
    int? BestHour,
    int BestSampleSize,
    double BestWinRate,
    int? WorstWeekday,
    int? WorstHour,
    int WorstSampleSize,
    double WorstWinRate,
    double SpreadPp,
    double BaselineWinRate) : InsightCardDetail;

/// <summary>
/// Full parameter set for the CostliestPattern rule.
/// </summary>
public sealed record CostliestPatternParams(
    int MinSampleSize,
    double MinWinRateDeltaPp);
