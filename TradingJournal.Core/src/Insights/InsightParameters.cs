/*
 * Positional records with no validation or defaults, so construction accepts any values, including
 * zero or negative sample sizes.
 */
namespace TradingJournal.Core.Insights;

public sealed record DisciplineGapParams(
    int MinSampleSize,
    double MinPnlImpactShare
);

public sealed record ProfitConcentrationParams(
    int MinSampleSize,
    double MinShareOfGrossProfit
);

public sealed record CurrentStreakParams(
    int MinSampleSize,
    int MinStreakLength
);

public sealed record SessionHoursCheckParams(
    int MinSampleSize,
    double MinWinRateDeltaPp
);

public sealed record RecentTrendParams(
    int MinSampleSize,
    int RecentTradeCount,
    double MinWinRateDeltaPp
);

/// <summary>
/// Several adjacent parameters share a type, so a positional caller that swaps two doubles or two
/// ints still compiles but silently exchanges thresholds.
/// </summary>
public sealed record ChecklistGapParams(
    int MinSampleSizePerGroup,
    double MinWinRateDeltaPp,
    double MaxNoEffectDeltaPp,
    double MinAdherenceShare,
    int MaxCards,
    int MinHabitSampleSize,
    double MinHabitWinRate
);

/// <summary>
/// The first two ints sit side by side, so the same silent swap can occur here.
/// </summary>
public sealed record TimeOfDayParams(
    int MinPeriodSampleSize,
    int MinCellSampleSize,
    double MinCellSpreadPp,
    int MinFallbackSampleSize,
    double MinFallbackSpreadPp,
    int MinGroupsPerRung
);
