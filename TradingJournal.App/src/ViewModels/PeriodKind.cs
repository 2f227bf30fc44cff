/*
 * The periods the filter row offers, in the order its dropdown lists them, and the anchors a day,
 * week or month period hangs on.
 */
namespace TradingJournal.App.ViewModels;

/// <summary>The kind of period the journal is cut to.</summary>
public enum PeriodKind
{
    TradingDay,
    TradingWeek,
    TradingMonth,
    AllTime,
    CustomRange,
}

/// <summary>The day a day, week or month period is anchored on (see <see cref="PeriodCalculator.AnchorDay"/>).</summary>
public enum PeriodAnchor
{
    Current,
    Previous,
    LastAvailable,
}
