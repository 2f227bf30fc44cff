/*
 * Turns each kind of insight detail into one localized sentence. Format picks a per-kind formatter
 * from the detail's runtime type, and those formatters share helpers for money, percentages, hour
 * windows, weekdays and tag or strategy names. Amounts arrive in minor units and are shown as
 * whole currency units with no-break group separators. Shares from 0 to 1 are shown as percentages
 * with at most one decimal. Where the figures could point either way, the formatters compare them
 * first and choose the matching phrasing, and an unknown enum value throws
 * ArgumentOutOfRangeException instead of producing a sentence.
 */
using System.Globalization;
using TradingJournal.App.Resources;
using TradingJournal.Core.Insights;
using TradingJournal.Core.Tagging;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Renders one insight card. The only thing that should change is how the
/// numbers are worded: a card must never claim a result the data does not back.
/// </summary>
internal static class InsightCardFormatter
{
    /// <summary>
    /// Share of the account balance a checklist habit's net profit must exceed before the card
    /// states the profit figure.
    /// </summary>
    private const double MinProfitShareOfBalance = 0.03;

    /// <summary>
    /// The lookups, currency and balance are passed only to the formatters that use them. An
    /// unrecognized detail type yields its type name rather than throwing, while an unexpected enum
    /// value inside a known detail does throw.
    /// </summary>
    public static string Format(
        InsightCardDetail detail,
        IReadOnlyDictionary<int, string> tagNamesById,
        IReadOnlyDictionary<int, TagRuleType> autoTagTypesByTagId,
        string currency,
        IReadOnlyDictionary<int, string> strategyNamesById,
        long accountBalanceMinor)
        => detail switch
        {
            CostliestPatternDetail d => FormatCostliestPattern(d, tagNamesById, autoTagTypesByTagId, currency),
            DisciplineGapDetail d => FormatDisciplineGap(d, currency),
            ProfitConcentrationDetail d => Strings.Format(Strings.InsightProfitConcentration, Percent(d.TopThreeShare), d.WinningSampleSize),
            CurrentStreakDetail d => FormatStreak(d),
            SessionHoursCheckDetail d => Strings.Format(Strings.InsightSessionHoursCheck, Percent(d.OutsideWinRate), Percent(d.InsideWinRate), d.OutsideSampleSize),
            RecentTrendDetail d => FormatTrend(d),
            ChecklistGapDetail d => FormatChecklistGap(d, strategyNamesById),
            ChecklistHabitDetail d => FormatChecklistHabit(d, strategyNamesById, currency, accountBalanceMinor),
            TimeOfDayDetail d => FormatTimeOfDay(d),
            _ => detail.GetType().Name,
        };

    /// <summary>Advice depends on what the mistake is: cutting losses and resizing are not the same problem.</summary>
    private static string FormatCostliestPattern(
        CostliestPatternDetail d,
        IReadOnlyDictionary<int, string> tagNamesById,
        IReadOnlyDictionary<int, TagRuleType> autoTagTypesByTagId,
        string currency)
    {
        // The evidence clause is built once so the auto-tag and manual-tag sentences carry the
        // same cost and win-rate wording.
        var evidence = CostliestEvidence(d, currency);
        // A tag without an auto-rule is free text the user typed in a form.
        return autoTagTypesByTagId.TryGetValue(d.TagId, out var type)
            ? Strings.Format(Strings.InsightCostliestPatternAuto, Advice(type), evidence)
            : Strings.Format(Strings.InsightCostliestPatternManual, TagName(d.TagId, tagNamesById), evidence);
    }

    /// <summary>
    /// Only these five rule types have advice text, so any other auto-tag type throws; a new
    /// TagRuleType that can be auto-tagged needs an entry here.
    /// </summary>
    private static string Advice(TagRuleType type) => type switch
    {
        TagRuleType.RevengeReentry => Strings.InsightAdviceRevengeTrade,
        TagRuleType.NoStopLoss => Strings.InsightAdviceNoStopLoss,
        TagRuleType.OversizedVsMedian => Strings.InsightAdviceOversized,
        TagRuleType.SizeUpAfterLosses => Strings.InsightAdviceSizeUpAfterLosses,
        TagRuleType.OutsideTypicalHours => Strings.InsightAdviceOutsideTradingHours,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// How costly the pattern is, and what the ledger shows instead. When nothing was lost this
    /// card says so rather than calling a win an expense.
    /// </summary>
    private static string CostliestEvidence(CostliestPatternDetail d, string currency)
    {
        var winRate = WinRateClause(d);
        // The impact is negated for display, so an impact of -12345 minor units is shown as a
        // positive cost; a zero or positive impact takes the win-only phrasing.
        return d.NetPnlImpactMinor < 0
            ? Strings.Format(Strings.InsightCostliestEvidenceCost, Money(-d.NetPnlImpactMinor, currency), winRate)
            : Strings.Format(Strings.InsightCostliestEvidenceWinOnly, winRate);
    }

    /// <remarks>
    /// A relative claim only when both figures could support one, else the percentage points.
    /// </remarks>
    private static string WinRateClause(CostliestPatternDetail d)
    {
        // A zero tag win rate would make the ratio below divide by zero, so it gets its own
        // phrasing before any division.
        if (d.TagWinRate <= 0)
            return Strings.InsightCostliestWinNone;

        // Baseline 0.6 over tag 0.2 gives 3.0, which passes MinRatioClaim and RatioWord words as
        // thrice; baseline 0.5 over tag 0.4 gives 1.25, so the percentage-point delta is shown
        // instead.
        var ratio = d.BaselineWinRate / d.TagWinRate;
        return ratio >= MinRatioClaim
            ? Strings.Format(Strings.InsightCostliestWinTimes, RatioWord(ratio))
            : Strings.Format(Strings.InsightCostliestWinPoints, Number(d.WinRateDeltaPp));
    }

    /// <summary>
    /// Ratios below this value are worded as percentage points; from this value up to 2.5,
    /// RatioWord says twice.
    /// </summary>
    private const double MinRatioClaim = 1.75;

    /// <summary>
    /// Buckets are [1.75, 2.5) twice, [2.5, 3.5) thrice, and 3.5 or more many times; the lower
    /// bound is enforced by the caller's MinRatioClaim check, not here.
    /// </summary>
    private static string RatioWord(double ratio) => ratio switch
    {
        >= 3.5 => Strings.InsightRatioManyTimes,
        >= 2.5 => Strings.InsightRatioThrice,
        _ => Strings.InsightRatioTwice,
    };

    /// <remarks>
    /// One sentence, both directions: when breaking the rule did no worse on average, the card
    /// says so rather than calling it costly.
    /// </remarks>
    private static string FormatDisciplineGap(DisciplineGapDetail d, string currency)
        => d.AvgPnlViolationMinor >= d.AvgPnlNoViolationMinor
            ? Strings.Format(
                Strings.InsightDisciplineGapHarmless,
                Money(d.AvgPnlViolationMinor, currency),
                Money(d.AvgPnlNoViolationMinor, currency))
            : Strings.Format(
                Strings.InsightDisciplineGapCostly,
                Percent(d.PnlImpactShare),
                Money(d.AvgPnlViolationMinor, currency),
                Money(d.AvgPnlNoViolationMinor, currency));

    /// <summary>
    /// The streak kind chooses the outer template and the position clause is nested inside it as an
    /// argument after the current length.
    /// </summary>
    private static string FormatStreak(CurrentStreakDetail d)
    {
        var kind = d.IsWinStreak ? Strings.InsightCurrentStreakWin : Strings.InsightCurrentStreakLoss;
        // When the current streak is not the longest, the clause quotes the longest length for
        // comparison.
        var position = d.IsCurrentLongest
            ? Strings.InsightCurrentStreakIsLongest
            : Strings.Format(Strings.InsightCurrentStreakNotLongest, d.LongestStreakLength);

        return Strings.Format(kind, d.CurrentStreakLength, position);
    }

    /// <summary>
    /// Each direction has its own template and argument list: only Rewarded quotes the point delta,
    /// and only NoEffect quotes the adherence share.
    /// </summary>
    private static string FormatChecklistGap(
        ChecklistGapDetail d,
        IReadOnlyDictionary<int, string> strategyNamesById) => d.Direction switch
    {
        // Win rate, not P&L: average P&L is dominated by position size.
        ChecklistGapDirection.WhenIncomplete => Strings.Format(
            Strings.InsightChecklistGapRewarded,
            StrategyName(d.StrategyId, strategyNamesById), Number(d.WinRateDeltaPp),
            Percent(d.CompleteWinRate), Percent(d.IncompleteWinRate)),

        ChecklistGapDirection.ModifiedWhenIncomplete => Strings.Format(
            Strings.InsightChecklistGapUnderused,
            StrategyName(d.StrategyId, strategyNamesById),
            Percent(d.CompleteWinRate), Percent(d.IncompleteWinRate)),

        ChecklistGapDirection.NoEffect => Strings.Format(
            Strings.InsightChecklistGapNoEffect,
            StrategyName(d.StrategyId, strategyNamesById), Percent(d.AdherenceShare),
            Percent(d.CompleteWinRate), Percent(d.IncompleteWinRate)),

        _ => throw new ArgumentOutOfRangeException(nameof(d), d.Direction, null),
    };

    /// <summary>
    /// The net profit amount appears only when IsMaterial accepts it against the balance; otherwise
    /// the same sentence is given without the amount.
    /// </summary>
    private static string FormatChecklistHabit(
        ChecklistHabitDetail d,
        IReadOnlyDictionary<int, string> strategyNamesById,
        string currency,
        long accountBalanceMinor)
        => IsMaterial(d.NetPnlMinor, accountBalanceMinor)
            ? Strings.Format(
                Strings.InsightChecklistHabitWithProfit,
                StrategyName(d.StrategyId, strategyNamesById), d.SampleSize,
                Percent(d.WinRate), Money(d.NetPnlMinor, currency))
            : Strings.Format(
                Strings.InsightChecklistHabit,
                StrategyName(d.StrategyId, strategyNamesById), d.SampleSize,
                Percent(d.WinRate));

    /// <summary>
    /// A negative net amount never exceeds the positive threshold, so a loss is shown only when the
    /// balance is zero or negative.
    /// </summary>
    private static bool IsMaterial(long amountMinor, long accountBalanceMinor)
    {
        // No balance to speak of means nothing can be screened — show the profit rather than hide it.
        if (accountBalanceMinor <= 0)
            return true;

        // Balance 1,000,000 minor units times 0.03 gives a threshold of 30,000, so a net of 30,000
        // is not material and 30,001 is.
        return amountMinor > accountBalanceMinor * MinProfitShareOfBalance;
    }

    /// <summary>
    /// Names the best and/or worst trading window at the detail's granularity; the one-sided
    /// cards compare against the baseline win rate.
    /// </summary>
    private static string FormatTimeOfDay(TimeOfDayDetail d)
    {
        // Direction and granularity together select one of nine templates: Cell names a weekday
        // and an hour window, Hour only the window, and any other granularity only the weekday.
        if (d.Direction == TimeOfDayDirection.BestAboveAverageWorstBelow)
        {
            if (d.Granularity == TimeOfDayGranularity.WeekdayAndHour)
            {
                // Both windows on the same day: the day is named once.
                var sameDay = d.BestWeekday == d.WorstWeekday;
                // Both arms read the Best and Worst weekday and hour, so a Cell detail must carry
                // all four values or the helpers throw.
                return sameDay
                    ? Strings.Format(
                        Strings.InsightTimeOfDayBothSidesSameDay,
                        Weekday(d.BestWeekday), HourStart(d.BestHour), HourEnd(d.BestHour), Percent(d.BestWinRate), d.BestSampleSize,
                        HourStart(d.WorstHour), HourEnd(d.WorstHour), Percent(d.WorstWinRate), d.WorstSampleSize)
                    : Strings.Format(
                        Strings.InsightTimeOfDayBothSidesCell,
                        Weekday(d.BestWeekday), HourStart(d.BestHour), HourEnd(d.BestHour), Percent(d.BestWinRate), d.BestSampleSize,
                        Weekday(d.WorstWeekday), HourStart(d.WorstHour), HourEnd(d.WorstHour), Percent(d.WorstWinRate), d.WorstSampleSize);
            }

            // Outside Cell, both-sides cards use either hours alone or weekdays alone, never both.
            return d.Granularity == TimeOfDayGranularity.Hour
                ? Strings.Format(
                    Strings.InsightTimeOfDayBothSidesHour,
                    HourStart(d.BestHour), HourEnd(d.BestHour), Percent(d.BestWinRate), d.BestSampleSize,
                    HourStart(d.WorstHour), HourEnd(d.WorstHour), Percent(d.WorstWinRate), d.WorstSampleSize)
                : Strings.Format(
                    Strings.InsightTimeOfDayBothSidesWeekday,
                    Weekday(d.BestWeekday), Percent(d.BestWinRate), d.BestSampleSize,
                    Weekday(d.WorstWeekday), Percent(d.WorstWinRate), d.WorstSampleSize);
        }

        // One-sided cards also pass the baseline win rate so the single window can be compared
        // with the overall figure.
        if (d.Direction == TimeOfDayDirection.WorstAtSomeTimes)
        {
            return d.Granularity switch
            {
                TimeOfDayGranularity.WeekdayAndHour => Strings.Format(
                    Strings.InsightTimeOfDayWorstOnlyCell,
                    Weekday(d.WorstWeekday), HourStart(d.WorstHour), HourEnd(d.WorstHour),
                    Percent(d.WorstWinRate), d.WorstSampleSize, Percent(d.BaselineWinRate)),
                TimeOfDayGranularity.Hour => Strings.Format(
                    Strings.InsightTimeOfDayWorstOnlyHour,
                    HourStart(d.WorstHour), HourEnd(d.WorstHour),
                    Percent(d.WorstWinRate), d.WorstSampleSize, Percent(d.BaselineWinRate)),
                _ => Strings.Format(
                    Strings.InsightTimeOfDayWorstOnlyWeekday,
                    Weekday(d.WorstWeekday), Percent(d.WorstWinRate), d.WorstSampleSize, Percent(d.BaselineWinRate)),
            };
        }

        // Any direction other than BothSides, WorstOnly and BestOnly reaches the throw.
        return d.Direction == TimeOfDayDirection.BetterAtSomeTimes
            ? d.Granularity switch
            {
                TimeOfDayGranularity.WeekdayAndHour => Strings.Format(
                    Strings.InsightTimeOfDayBestOnlyCell,
                    Weekday(d.BestWeekday), HourStart(d.BestHour), HourEnd(d.BestHour),
                    Percent(d.BestWinRate), d.BestSampleSize, Percent(d.BaselineWinRate)),
                TimeOfDayGranularity.Hour => Strings.Format(
                    Strings.InsightTimeOfDayBestOnlyHour,
                    HourStart(d.BestHour), HourEnd(d.BestHour),
                    Percent(d.BestWinRate), d.BestSampleSize, Percent(d.BaselineWinRate)),
                _ => Strings.Format(
                    Strings.InsightTimeOfDayBestOnlyWeekday,
                    Weekday(d.BestWeekday), Percent(d.BestWinRate), d.BestSampleSize, Percent(d.BaselineWinRate)),
            }
            : throw new ArgumentOutOfRangeException(nameof(d), d.Direction, null);
    }

    /// <summary>Days are named, never numbered: the user should not decode a 1..7 the UI invented.</summary>
    private static string Weekday(int? isoWeekday) => isoWeekday switch
    {
        1 => Strings.InsightWeekdayMonday,
        2 => Strings.InsightWeekdayTuesday,
        3 => Strings.InsightWeekdayWednesday,
        4 => Strings.InsightWeekdayThursday,
        5 => Strings.InsightWeekdayFriday,
        6 => Strings.InsightWeekdaySaturday,
        7 => Strings.InsightWeekdaySunday,
        _ => throw new ArgumentOutOfRangeException(nameof(isoWeekday), isoWeekday, null),
    };

    /// <summary>
    /// The window's start, where "12" means a trade placed between 12:00 and 12:59.
    /// </summary>
    private static string HourStart(int? hour)
        => Hour(hour ?? throw MissingHour(hour));

    /// <summary>Exclusive: 12 through 12 reads as 12:00–13:00.</summary>
    private static string HourEnd(int? hour)
        => Hour((hour ?? throw MissingHour(hour)) + 1);

    /// <summary>
    /// Wraps rather than printing 24:00: a window running to midnight ends where the next day
    /// begins.
    /// </summary>
    private static string Hour(int hour)
        => (hour % 24).ToString("00", CultureInfo.InvariantCulture) + ":00";

    /// <summary>
    /// Only builds the exception; HourStart and HourEnd throw it from their null-coalescing
    /// expression, so the recorded actual value is always null.
    /// </summary>
    private static ArgumentOutOfRangeException MissingHour(int? hour)
        => new(nameof(hour), hour, null);

    /// <summary>
    /// Equal win rates take the upward template, so only a strictly lower recent rate is worded as
    /// a decline.
    /// </summary>
    private static string FormatTrend(RecentTrendDetail d)
        => Strings.Format(
            d.RecentWinRate >= d.PeriodWinRate ? Strings.InsightRecentTrendUp : Strings.InsightRecentTrendDown,
            d.RecentTradeCount, Percent(d.RecentWinRate), Percent(d.PeriodWinRate));

    /// <summary>
    /// Whole currency units, rounded with MidpointRounding.AwayFromZero, digit groups separated
    /// by a no-break space.
    /// </summary>
    /// <remarks>
    /// The unit is appended after formatting rather than declared in the format string.
    /// </remarks>
    private static readonly NumberFormatInfo RoundedMoney = new()
    {
        // No-break space between digit groups.
        NumberGroupSeparator = "\u00A0",
        NumberDecimalDigits = 0,
    };

    /// <summary>
    /// Converts through MinorUnits, rounds half away from zero and formats with group separators
    /// but no decimals, so a converted 12.5 becomes 13 and -12.5 becomes -13, followed by a space
    /// and the currency text.
    /// </summary>
    private static string Money(long minor, string currency)
        => Math.Round(MinorUnits.ToDecimal(minor), MidpointRounding.AwayFromZero).ToString("N0", RoundedMoney)
            + " " + currency;

    /// <summary>
    /// An unknown tag id falls back to a hash and the id, so tag 42 with no name reads as #42.
    /// </summary>
    private static string TagName(int tagId, IReadOnlyDictionary<int, string> tagNamesById)
        => tagNamesById.TryGetValue(tagId, out var name) ? name : $"#{tagId}";

    /// <summary>
    /// Same fallback as TagName, so an unnamed strategy still appears as a hash and its id.
    /// </summary>
    private static string StrategyName(int strategyId, IReadOnlyDictionary<int, string> namesById)
        => namesById.TryGetValue(strategyId, out var name) ? name : $"#{strategyId}";

    /// <summary>
    /// A share of 0.456 becomes 45.6; the percent sign, if any, comes from the template.
    /// </summary>
    private static string Percent(double share) => Number(share * 100);

    /// <summary>
    /// No format provider is passed, so the current culture's decimal separator is used; 12.0
    /// prints as 12 and 12.34 as 12.3.
    /// </summary>
    private static string Number(double value) => value.ToString("0.#");
}
