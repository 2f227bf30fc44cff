/*
 * Checks a candidate trade against each enabled rule by sending it to one private check per rule
 * type. Each check returns a detail record when the rule is broken and null when the trade passes.
 * Evaluate stamps every result with one shared timestamp and keeps results in rule-list order.
 * Several checks read priorTrades from its end, so they treat list order as time order, with the
 * newest trade last. ComputeMedian serves the median-size check and expects a sorted, non-empty
 * list.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Discipline;

/// <summary>
/// Stateless rule evaluator. Callers own persistence.
/// Apart from the detection timestamp, results depend only on the inputs; no I/O.
/// </summary>
public static class DisciplineEngine
{
    /// <summary>
    /// Evaluates all active rules against a candidate trade.
    /// Returns one RuleViolationResult per violated rule.
    /// DetectedAt is set to DateTimeOffset.UtcNow at call time.
    /// </summary>
    public static IReadOnlyList<RuleViolationResult> Evaluate(
        Trade candidate,
        IReadOnlyList<Trade> priorTrades,
        IReadOnlyList<DisciplineRule> activeRules)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(priorTrades);
        ArgumentNullException.ThrowIfNull(activeRules);

        // Read once so that every violation from a single call carries the same DetectedAt.
        var now = DateTimeOffset.UtcNow;
        var results = new List<RuleViolationResult>();

        foreach (var rule in activeRules)
        {
            // Disabled rules are skipped before their Params are cast, so a disabled rule with
            // mismatched Params does not throw.
            if (!rule.IsEnabled) continue;

            // Params is a plain object cast to the type matching RuleType, and a mismatch throws
            // InvalidCastException. Unknown rule types yield null and add no result.
            ViolationDetail? detail = rule.RuleType switch
            {
                RuleType.MaxPositionSize =>
                    CheckMaxPositionSize(candidate, (MaxPositionSizeParams)rule.Params),

                RuleType.SizeAboveMedian =>
                    CheckSizeAboveMedian(candidate, priorTrades, (SizeAboveMedianParams)rule.Params),

                RuleType.RevengeTrade =>
                    CheckRevengeTrade(candidate, priorTrades, (RevengeTradeParams)rule.Params),

                RuleType.MaxTradesPerDay =>
                    CheckMaxTradesPerDay(candidate, priorTrades, (MaxTradesPerDayParams)rule.Params),

                RuleType.TradingHours =>
                    CheckTradingHours(candidate, (TradingHoursParams)rule.Params),

                RuleType.EntryWithoutPlan =>
                    CheckEntryWithoutPlan(candidate, (EntryWithoutPlanParams)rule.Params),

                RuleType.SizeUpAfterLosses =>
                    CheckSizeUpAfterLosses(candidate, priorTrades, (SizeUpAfterLossesParams)rule.Params),

                _ => null
            };

            if (detail is not null)
            {
                results.Add(new RuleViolationResult
                {
                    RuleId = rule.Id,
                    DetectedAt = now,
                    Detail = detail
                });
            }
        }

        return results;
    }

    // ── Rule evaluators ──────────────────────────────────────────────────────

    private static ViolationDetail? CheckMaxPositionSize(Trade candidate, MaxPositionSizeParams p)
    {
        // A quantity equal to the limit passes: with MaxQuantity 100, a quantity of 100 is allowed
        // and 101 violates.
        if (candidate.Quantity <= p.MaxQuantity)
            return null;
        return new MaxPositionSizeDetail(candidate.Quantity, p.MaxQuantity);
    }

    private static ViolationDetail? CheckSizeAboveMedian(
        Trade candidate, IReadOnlyList<Trade> priorTrades, SizeAboveMedianParams p)
    {
        // Take the last M prior trades, compute the median quantity,
        // compare candidate quantity to median * factor.
        var window = priorTrades
            .TakeLast(p.LookbackTrades)
            .Select(t => t.Quantity)
            .OrderBy(q => q)
            .ToList();

        // With no history, or a lookback of zero or less (TakeLast then returns nothing), there is
        // no median and the rule cannot fire.
        if (window.Count == 0)
            return null;

        var median = ComputeMedian(window);
        // Example: last quantities 1, 3, 2 sort to 1, 2, 3, giving median 2. With Factor 1.5 the
        // threshold is 3, so a quantity of 3 passes and 4 violates.
        var threshold = median * p.Factor;

        if (candidate.Quantity <= threshold)
            return null;

        return new SizeAboveMedianDetail(
            candidate.Quantity,
            threshold,
            median,
            p.Factor,
            window.Count);
    }

    private static ViolationDetail? CheckRevengeTrade(
        Trade candidate, IReadOnlyList<Trade> priorTrades, RevengeTradeParams p)
    {
        // The most recent trade closed before the candidate opened must be a loss.
        Trade? lastClosed = null;
        // Walks backward by list position and stops at the first trade that closed before the
        // candidate opened. Open trades are skipped.
        for (var i = priorTrades.Count - 1; i >= 0; i--)
        {
            var t = priorTrades[i];
            if (t.ClosedAt is null) continue;
            if (t.ClosedAt.Value < candidate.OpenedAt)
            {
                lastClosed = t;
                break;
            }
        }

        // Only that one trade is judged. If it was a win, breakeven or has no PnL, nothing fires,
        // even when an earlier trade lost.
        if (lastClosed is null || lastClosed.ClosedAt is null || lastClosed.NetPnlMinor is not { } net || net >= 0)
            return null;

        // Example: a loss closed at 10:00 and a candidate opened at 10:10 with threshold 15 gives
        // 10 minutes, which fires. At exactly 15 minutes it passes. The int cast below reports
        // 14.9 as 14.
        var minutesSince = (candidate.OpenedAt - lastClosed.ClosedAt.Value).TotalMinutes;
        if (minutesSince >= p.MinutesAfterLoss)
            return null;

        return new RevengeTradeDetail(
            MinutesSinceLoss: (int)minutesSince,
            ThresholdMinutes: p.MinutesAfterLoss,
            LastLossTradeId: lastClosed.Id,
            LastLossClosedAt: lastClosed.ClosedAt.Value);
    }

    private static ViolationDetail? CheckMaxTradesPerDay(
        Trade candidate, IReadOnlyList<Trade> priorTrades, MaxTradesPerDayParams p)
    {
        var sameDayCount = priorTrades.Count(t => t.TradingDay == candidate.TradingDay);

        // Violation fires when this would be the (MaxCount+1)-th trade.
        if (sameDayCount < p.MaxCount)
            return null;

        // Count includes the candidate: with MaxCount 3 and three same-day trades, the detail
        // reports 4. A MaxCount of 0 flags every trade.
        return new MaxTradesPerDayDetail(
            Count: sameDayCount + 1,
            Threshold: p.MaxCount,
            TradingDay: DateOnly.ParseExact(candidate.TradingDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static ViolationDetail? CheckTradingHours(Trade candidate, TradingHoursParams p)
    {
        // Convert candidate.OpenedAt to the configured timezone.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(p.TimeZoneId);
        // FindSystemTimeZoneById throws if the id is unknown on the host. Converting the
        // DateTimeOffset and taking its DateTime gives the wall-clock time in that zone.
        var localOffset = TimeZoneInfo.ConvertTime(candidate.OpenedAt, tz);
        var localTime = TimeOnly.FromDateTime(localOffset.DateTime);

        // Inclusive start, exclusive end — [From, To).
        if (localTime.IsBetween(p.From, p.To))
            return null;

        // Example: From 09:30 and To 16:00 allow 09:30 but flag 16:00. When From is later than To,
        // the window spans midnight.
        return new TradingHoursDetail(
            ActualTime: localTime.ToString("HH:mm"),
            From: p.From.ToString("HH:mm"),
            To: p.To.ToString("HH:mm"),
            TimeZoneId: p.TimeZoneId);
    }

    private static ViolationDetail? CheckEntryWithoutPlan(Trade candidate, EntryWithoutPlanParams p)
    {
        // Imported trades are exempt.
        if (candidate.Source == "import")
            return null;

        // Any tag counts as a pattern. A null ChecklistComplete counts as incomplete.
        var hasPattern = candidate.TagIds.Count > 0;
        var hasChecklist = candidate.ChecklistComplete == true;

        var failsPattern = p.RequirePattern && !hasPattern;
        var failsChecklist = p.RequireChecklist && !hasChecklist;

        if (!failsPattern && !failsChecklist)
            return null;

        return new EntryWithoutPlanDetail(
            HasPattern: hasPattern,
            HasChecklist: candidate.ChecklistComplete,
            ParamsRequirePattern: p.RequirePattern,
            ParamsRequireChecklist: p.RequireChecklist);
    }

    private static ViolationDetail? CheckSizeUpAfterLosses(
        Trade candidate, IReadOnlyList<Trade> priorTrades, SizeUpAfterLossesParams p)
    {
        if (priorTrades.Count == 0)
            return null;

        // Count consecutive losses at the end of the prior trades list.
        var consecutiveLosses = 0;
        // Example: PnLs ending +4, -5, -3 give a streak of 2. An open trade at the end gives a
        // streak of 0.
        for (var i = priorTrades.Count - 1; i >= 0; i--)
        {
            var pnl = priorTrades[i].NetPnlMinor;
            if (pnl is null) break; // open trade — stops the streak
            if (pnl >= 0) break;    // win or breakeven — stops the streak
            consecutiveLosses++;
        }

        // A ConsecutiveLosses setting of 0 or less is met by a streak of 0, so the size comparison
        // then runs after any trade.
        if (consecutiveLosses < p.ConsecutiveLosses)
            return null;

        // Compare candidate quantity against the most recent prior trade.
        var lastQty = priorTrades[priorTrades.Count - 1].Quantity;

        // Example: a streak of 2 against a setting of 2 with a last quantity of 1 fires for a
        // candidate of 2, while a candidate of 1 passes.
        if (candidate.Quantity <= lastQty)
            return null;

        return new SizeUpAfterLossesDetail(
            CandidateQty: candidate.Quantity,
            PriorQty: lastQty,
            ConsecutiveLosses: consecutiveLosses,
            Threshold: p.ConsecutiveLosses);
    }

    // ── Math helpers ─────────────────────────────────────────────────────────

    /// <summary>
    /// Computes the median of a pre-sorted list. Returns the arithmetic mean of
    /// the two middle values for even-count lists.
    /// </summary>
    private static double ComputeMedian(List<double> sorted)
    {
        var n = sorted.Count;
        // The caller must pass a non-empty list. For a count of 3 this returns index 1; for a
        // count of 4 it averages indices 1 and 2.
        if (n % 2 == 1)
            return sorted[n / 2];
        return (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }
}
