/*
 * Pure, stateless date arithmetic for browsing periods. AnchorDay picks the day a period hangs on,
 * and Bounds, WeekBounds and MonthBounds turn a day into an inclusive span. Step moves one period.
 * CanStepForward and CanStepBack gate that move against today and against the earliest data day.
 * Filter applies the resulting day bounds to trades as text. Callers must pass the same PeriodKind
 * to Step and to its checks, because each kind normalizes days differently.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Computation and clamping of the trading period. The period's
/// semantics live here and nowhere in the UI: week = Monday–Sunday, month = calendar.
/// Pure logic — no Avalonia dependencies.
/// </summary>
public static class PeriodCalculator
{
    /// <summary>Monday of the week containing <paramref name="day"/> (week Monday–Sunday).</summary>
    public static DateOnly WeekStart(DateOnly day)
    {
        // DayOfWeek numbers Sunday as 0. Sunday gives (0+6)%7 = 6, Monday gives 0, and Wednesday
        // gives (3+6)%7 = 2.
        var offset = ((int)day.DayOfWeek + 6) % 7; // Monday = 0 … Sunday = 6
        return day.AddDays(-offset);
    }

    /// <summary>Monday–Sunday span of the week containing <paramref name="day"/>.</summary>
    public static (DateOnly Start, DateOnly End) WeekBounds(DateOnly day)
    {
        var start = WeekStart(day);
        // The end is Monday plus 6, so both ends are inclusive.
        return (start, start.AddDays(6));
    }

    /// <summary>Calendar span of the month containing <paramref name="day"/> (month = calendar).</summary>
    public static (DateOnly Start, DateOnly End) MonthBounds(DateOnly day)
    {
        var start = new DateOnly(day.Year, day.Month, 1);
        // The first of the next month minus one day follows each month's real length; in a leap
        // year, February ends on the 29th.
        return (start, start.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// The day the period is anchored on: <paramref name="today"/> for the current period,
    /// one day / week / month before it for the previous one, otherwise
    /// <paramref name="lastAvailable"/>.
    /// </summary>
    public static DateOnly? AnchorDay(PeriodKind kind, PeriodAnchor anchor,
        DateOnly today, DateOnly? lastAvailable)
    {
        // AddMonths clamps to the target month's last day, so a 31st steps back to the last day of
        // a shorter month. Previous with an unlisted kind yields today. Any anchor other than
        // Previous or Current yields lastAvailable, which may be null.
        return anchor switch
        {
            PeriodAnchor.Previous => kind switch
            {
                PeriodKind.TradingDay => today.AddDays(-1),
                PeriodKind.TradingWeek => today.AddDays(-7),
                PeriodKind.TradingMonth => today.AddMonths(-1),
                _ => today,
            },
            PeriodAnchor.Current => today,
            _ => lastAvailable,
        };
    }

    /// <summary>Inclusive span of the selected period; null for any other kind → no filtering.</summary>
    public static (DateOnly Start, DateOnly End)? Bounds(PeriodKind kind, DateOnly day) =>
        kind switch
        {
            PeriodKind.TradingDay => (day, day),
            PeriodKind.TradingWeek => WeekBounds(day),
            PeriodKind.TradingMonth => MonthBounds(day),
            _ => null,
        };

    /// <summary>Shift of one period back (negative) or forward (positive) from the anchor's day.</summary>
    public static DateOnly Step(PeriodKind kind, DateOnly day, int direction) =>
        kind switch
        {
            PeriodKind.TradingDay => day.AddDays(direction),
            PeriodKind.TradingWeek => day.AddDays(7 * direction),
            PeriodKind.TradingMonth => new DateOnly(day.Year, day.Month, 1).AddMonths(direction),
            _ => day,
        };

    /// <summary>
    /// Whether you can step forward (toward NOW, never past it) and whether
    /// backward is limited to the earliest period. "NOW" cuts by calendar day,
    /// not the trading boundary: same normalization as on the anchor day.
    /// </summary>
    public static bool CanStepForward(PeriodKind kind, DateOnly cursor, DateOnly today)
    {
        // Forward is allowed while the next period starts no later than the start of today's
        // period. For a month anchored in March with today in April, April 1 <= April 1 gives
        // true. From April, May 1 > April 1 gives false.
        var shifted = Step(kind, cursor, 1);
        return NormalizedStart(kind, shifted) <= NormalizedStart(kind, today);
    }

    /// <inheritdoc cref="CanStepForward"/>
    public static bool CanStepBack(PeriodKind kind, DateOnly cursor, DateOnly? earliest)
    {
        // Without an earliest day (no data), stepping back is never allowed.
        if (earliest is not { } start)
        {
            return false;
        }

        var shifted = Step(kind, cursor, -1);
        // Only the end of the earlier period matters. It is allowed while that period still
        // reaches the earliest day, so a month ending on the 30th is allowed when data starts on
        // the 30th. Unlisted kinds count as a single day.
        var shiftedPeriod = kind switch
        {
            PeriodKind.TradingDay => (Start: shifted, End: shifted),
            PeriodKind.TradingWeek => WeekBounds(shifted),
            PeriodKind.TradingMonth => MonthBounds(shifted),
            _ => (Start: shifted, End: shifted),
        };

        // Backward is limited to the start of the period COVERING the earliest trade —
        // the last back period still overlaps the day-range of the available data.
        return shiftedPeriod.End >= start;
    }

    /// <summary>
    /// Unlisted kinds compare plain days, matching TradingDay.
    /// </summary>
    private static DateOnly NormalizedStart(PeriodKind kind, DateOnly day) => kind switch
    {
        PeriodKind.TradingWeek => WeekStart(day),
        PeriodKind.TradingMonth => new DateOnly(day.Year, day.Month, 1),
        _ => day,
    };

    /// <summary>Filters trades by trading day, inclusive on both ends; a null bound is open.</summary>
    public static IReadOnlyList<Trade> Filter(IReadOnlyList<Trade> trades, string? fromDay, string? toDay)
    {
        ArgumentNullException.ThrowIfNull(trades);

        // Uses ordinal string comparison, which matches date order only when TradingDay and both
        // bounds share one zero-padded year-month-day text form. A new list is always returned,
        // even when both bounds are null.
        return trades.Where(t =>
            (fromDay is null || String.CompareOrdinal(t.TradingDay, fromDay) >= 0)
            && (toDay is null || String.CompareOrdinal(t.TradingDay, toDay) <= 0)).ToList();
    }
}
