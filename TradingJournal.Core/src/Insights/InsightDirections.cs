/*
 * The values that frame the ChecklistGap and TimeOfDay cards: which way a gap points and at which
 * grouping a time-of-day pattern was found.
 */
namespace TradingJournal.Core.Insights;

/// <summary>How a strategy's complete and incomplete checklist trades compare.</summary>
public enum ChecklistGapDirection
{
    /// <summary>Complete trades win clearly more often, and the strategy is profitable.</summary>
    WhenIncomplete,

    /// <summary>Complete trades win clearly more often, and the strategy is not profitable.</summary>
    ModifiedWhenIncomplete,

    /// <summary>The gap is small while adherence is high.</summary>
    NoEffect
}

/// <summary>The grouping a time-of-day pattern was found at, finest first.</summary>
public enum TimeOfDayGranularity
{
    WeekdayAndHour,
    Hour,
    Weekday
}

/// <summary>Where the best and worst groups lie against the overall win rate.</summary>
public enum TimeOfDayDirection
{
    /// <summary>The best group is at or above the baseline and the worst at or below it.</summary>
    BestAboveAverageWorstBelow,

    /// <summary>Every group is above the baseline.</summary>
    BetterAtSomeTimes,

    /// <summary>Every group is below the baseline.</summary>
    WorstAtSomeTimes
}
