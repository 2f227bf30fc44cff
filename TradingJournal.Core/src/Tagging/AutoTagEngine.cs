/*
 * Checks one trade against a list of rules for risky habits and returns a detail object for each
 * rule that fires, without saving anything. Evaluate sends each enabled rule, by its type, to a
 * private check and casts the rule's parameters to that type's class. Checks that use history read
 * the prior trades with the last element taken as the newest. The two records hold saved results,
 * active or dismissed.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Tagging;

/// <summary>
/// IsActive is derived, not stored: a result stays active until DismissedAt is set.
/// </summary>
public sealed record AutoTagResult
{
    public int Id { get; init; }

    public int TradeId { get; init; }

    public int TagRuleId { get; init; }

    public string RuleName { get; init; }

    public int TagId { get; init; }

    public DateTimeOffset DetectedAt { get; init; }

    public TagRuleResultDetail Detail { get; init; }

    public DateTimeOffset? DismissedAt { get; init; }

    public bool IsActive => DismissedAt is null;
}

public sealed record DismissedAutoTagResult
{
    public int Id { get; init; }

    public int TradeId { get; init; }

    public int TagRuleId { get; init; }

    public string RuleName { get; init; }

    public TagRuleResultDetail Detail { get; init; }

    public DateTimeOffset DismissedAt { get; init; }

    public string TradingDay { get; init; }

    public string InstrumentSymbol { get; init; }

    public TradeDirection Direction { get; init; }
}

public static class AutoTagEngine
{
    /// <summary>
    /// Evaluates a trade candidate (persisted Trade entity: OpenedAt/StopLossPrice/Quantity)
    /// against <paramref name="activeRules"/>, using <paramref name="priorTrades"/> as history
    /// (persisted, soft-delete already applied by caller). Returns a (possibly empty) list of
    /// <see cref="TagRuleResult"/> unsaved value objects — no DB writes, no system-tag lookup.
    /// </summary>
    public static IReadOnlyList<TagRuleResult> Evaluate(
        Trade candidate,
        IReadOnlyList<Trade> priorTrades,
        IReadOnlyList<TagRule> activeRules)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(priorTrades);
        ArgumentNullException.ThrowIfNull(activeRules);

        // Read once, so every result from one call carries the same DetectedAt.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var results = new List<TagRuleResult>();
        foreach (TagRule rule in activeRules)
        {
            if (!rule.IsEnabled)
            {
                continue;
            }

            // A Params object of the wrong class for its RuleType throws InvalidCastException;
            // unknown rule types fall through to null and add nothing.
            TagRuleResultDetail? hit = rule.RuleType switch
            {
                TagRuleType.NoStopLoss => CheckNoStopLoss(candidate),
                TagRuleType.OversizedVsMedian => CheckOversizedVsMedian(candidate, priorTrades, (OversizedVsMedianParams)rule.Params),
                TagRuleType.RevengeReentry => CheckRevengeReentry(candidate, priorTrades, (RevengeReentryParams)rule.Params),
                TagRuleType.SizeUpAfterLosses => CheckSizeUpAfterLosses(candidate, priorTrades, (SizeUpAfterLossesParams)rule.Params),
                TagRuleType.OutsideTypicalHours => CheckOutsideTypicalHours(candidate, (OutsideTypicalHoursParams)rule.Params),
                _ => null,
            };

            if (hit is not null)
            {
                // Results follow the order of activeRules.
                results.Add(new TagRuleResult
                {
                    TagRuleId = rule.Id,
                    DetectedAt = now,
                    Detail = hit,
                });
            }
        }

        return results;
    }

    // --- Rule checks --------------------------------------------------------

    private static TagRuleResultDetail? CheckNoStopLoss(Trade candidate)
    {
        if (candidate.StopLossPrice is not null)
        {
            return null;
        }

        return new NoStopLossDetail();
    }

    private static TagRuleResultDetail? CheckOversizedVsMedian(
        Trade candidate,
        IReadOnlyList<Trade> priorTrades,
        OversizedVsMedianParams p)
    {
        // Only the last LookbackTrades quantities count; a zero or negative lookback leaves the
        // window empty and the rule silent.
        var window = priorTrades.TakeLast(p.LookbackTrades).Select(t => t.Quantity).ToList();
        if (window.Count == 0)
        {
            return null;
        }

        var sorted = window.OrderBy(q => q).ToList();
        double median = ComputeMedian(sorted);
        double threshold = median * p.Factor;

        // Example: a window of 1, 2, 2, 5 has median 2; with Factor 2 the threshold is 4, so a
        // quantity of 5 is flagged but 4 is not.
        if (candidate.Quantity <= threshold)
        {
            return null;
        }

        return new OversizedVsMedianDetail(candidate.Quantity, threshold, median, p.Factor, window.Count);
    }

    private static TagRuleResultDetail? CheckRevengeReentry(
        Trade candidate,
        IReadOnlyList<Trade> priorTrades,
        RevengeReentryParams p)
    {
        // T_prev: the most recent prior trade that closed before T_candidate opened; it must be a loss.
        Trade? lastClosed = null;
        // Picks the last trade in list order whose ClosedAt is strictly before the candidate
        // opened; open trades and trades closing at or after that instant are skipped. Only this
        // one trade is judged.
        for (int i = priorTrades.Count - 1; i >= 0; i--)
        {
            Trade prior = priorTrades[i];
            if (!prior.ClosedAt.HasValue)
            {
                continue;
            }

            // Only consider trades that have fully closed before T_candidate.
            if (prior.ClosedAt.Value >= candidate.OpenedAt)
            {
                continue;
            }

            lastClosed = prior;
            break;
        }

        // The pattern also rejects a null NetPnlMinor, so only a known loss continues.
        if (lastClosed is null || lastClosed.NetPnlMinor is not < 0)
        {
            return null;
        }

        // T_prev was closed; T_candidate was opened after T_prev closed.
        // closedAt was confirmed non-null by the loop above.
        double minutesSinceLoss = (candidate.OpenedAt - lastClosed.ClosedAt!.Value).TotalMinutes;
        // Example: a loss closed at 10:00 and a candidate opened at 10:07:50 with a limit of 10
        // give 7.8 minutes, a hit reported as 7 because the cast truncates; exactly 10 minutes is
        // no hit.
        if (minutesSinceLoss >= p.MinutesAfterLoss)
        {
            return null;
        }

        return new RevengeReentryDetail((int)minutesSinceLoss, p.MinutesAfterLoss, lastClosed.Id, lastClosed.ClosedAt!.Value);
    }

    private static TagRuleResultDetail? CheckSizeUpAfterLosses(
        Trade candidate,
        IReadOnlyList<Trade> priorTrades,
        SizeUpAfterLossesParams p)
    {
        if (priorTrades.Count == 0)
        {
            return null;
        }

        // Walk prior trades newest-to-oldest counting consecutive losers.
        int consecutiveLosses = 0;
        // Example: NetPnlMinor values of +50, -20 and -30, oldest to newest, give two losses; a
        // null or non-negative value ends the run.
        for (int i = priorTrades.Count - 1; i >= 0; i--)
        {
            Trade t = priorTrades[i];
            if (t.NetPnlMinor is null)
            {
                break;
            }

            if (t.NetPnlMinor >= 0)
            {
                break;
            }

            consecutiveLosses++;
        }

        if (consecutiveLosses < p.ConsecutiveLosses)
        {
            return null;
        }

        // Check candidate quantity is larger than the immediately preceding trade (priorTrades[last]).
        double priorQty = priorTrades[^1].Quantity;
        // The comparison is with the last element only, not the largest or the average of the run;
        // an equal size is not a size-up.
        if (candidate.Quantity <= priorQty)
        {
            return null;
        }

        return new SizeUpAfterLossesDetail(candidate.Quantity, priorQty, consecutiveLosses, p.ConsecutiveLosses);
    }

    private static TagRuleResultDetail? CheckOutsideTypicalHours(Trade candidate, OutsideTypicalHoursParams p)
    {
        // FindSystemTimeZoneById with the IANA id from p.TimeZoneId.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(p.TimeZoneId);
        // The lookup above throws for an id the system does not know, so Evaluate throws too.
        // ConvertTime gives that zone's clock time for the trade's instant, including any daylight
        // offset.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(candidate.OpenedAt, tz);
        TimeOnly localTime = TimeOnly.FromDateTime(local.DateTime);

        // Inclusive lower bound, exclusive upper bound, half-open [From, To).
        if (localTime.IsBetween(p.From, p.To))
        {
            return null;
        }

        // Example: with From 09:30 and To 16:00, an open at 09:30 passes but one at 16:00 reaches
        // here. When From is later than To, the window spans midnight.
        return new OutsideTypicalHoursDetail(
            localTime.ToString("HH:mm"),
            p.From.ToString("HH:mm"),
            p.To.ToString("HH:mm"),
            p.TimeZoneId);
    }

    private static double ComputeMedian(List<double> sorted)
    {
        // Callers pass a non-empty list sorted ascending. Example: three items give index 1, and
        // four give the mean of indexes 1 and 2.
        int count = sorted.Count;

        if (count % 2 == 1)
        {
            return sorted[count / 2];
        }

        return (sorted[(count / 2) - 1] + sorted[count / 2]) / 2.0;
    }
}
