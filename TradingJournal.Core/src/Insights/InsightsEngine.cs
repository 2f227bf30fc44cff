/*
 * Runs each enabled insight rule over a period's trades and returns every card the rules produce,
 * highest score first. Evaluate picks a private check by the rule type, casts the rule's Params to
 * that check's parameter type, and stamps each card it gets back with the rule's id. Most checks
 * work on the closed trades that have a net P&L, kept in input order. Each check returns a
 * RuleOutcome: zero or more cards plus a verdict saying whether there was anything to check and
 * enough trades to judge. Evaluate merges those verdicts into the three flags it returns. Most
 * scores are a measured value divided by its threshold, so 1 means just at the cut and cards from
 * different rules can be ranked together.
 */
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Insights;

public static class InsightsEngine
{
    /// <summary>
    /// Throws when the trades, the violation set or the rule list is null; a null
    /// outsideTradingHoursTagId is allowed and means there is no such tag. With no enabled rules,
    /// all three flags are false and the card list is empty.
    /// </summary>
    public static InsightsEvaluation Evaluate(
        IReadOnlyList<Trade> periodTrades,
        IReadOnlySet<int> tradeIdsWithActiveViolation,
        int? outsideTradingHoursTagId,
        IReadOnlyList<InsightRule> activeRules)
    {
        ArgumentNullException.ThrowIfNull(periodTrades);
        ArgumentNullException.ThrowIfNull(tradeIdsWithActiveViolation);
        ArgumentNullException.ThrowIfNull(activeRules);

        var candidates = new List<InsightCard>();
        // These flags only ever go from false to true, so each one is true if any enabled rule
        // meets its condition.
        var anyEnabled = false;
        var anyPremise = false;
        var anyEnoughData = false;

        foreach (var rule in activeRules)
        {
            if (!rule.IsEnabled)
            {
                continue;
            }
            anyEnabled = true;
            // A Params object of the wrong type for its RuleType makes the cast throw
            // InvalidCastException. An unknown type still sets anyEnabled but counts as no
            // premise. The outside-hours tag is left out of CostliestPattern only when some
            // enabled SessionHoursCheck rule exists, so that tag is judged by one rule, not two.
            var outcome = rule.RuleType switch
            {
                InsightType.CostliestPattern => CheckCostliestPattern(
                    periodTrades,
                    SessionHoursCheckOwnsItsTag(activeRules) ? outsideTradingHoursTagId : null,
                    (CostliestPatternParams)rule.Params),
                InsightType.DisciplineGap => CheckDisciplineGap(
                    periodTrades, tradeIdsWithActiveViolation, (DisciplineGapParams)rule.Params),
                InsightType.ProfitConcentration => CheckProfitConcentration(
                    periodTrades, (ProfitConcentrationParams)rule.Params),
                InsightType.CurrentStreak => CheckCurrentStreak(periodTrades, (CurrentStreakParams)rule.Params),
                InsightType.SessionHoursCheck => CheckSessionHoursCheck(
                    periodTrades, outsideTradingHoursTagId, (SessionHoursCheckParams)rule.Params),
                InsightType.RecentTrend => CheckRecentTrend(periodTrades, (RecentTrendParams)rule.Params),
                InsightType.ChecklistGap => CheckChecklistGap(periodTrades, (ChecklistGapParams)rule.Params),
                InsightType.TimeOfDay => CheckTimeOfDay(periodTrades, (TimeOfDayParams)rule.Params),
                _ => RuleOutcome.NoPremise,
            };
            // Ran is true for every verdict except NoPremise, so a rule that had something to
            // check but too few trades still sets anyPremise.
            if (outcome.Ran)
            {
                anyPremise = true;
            }
            if (outcome.EnoughData)
            {
                anyEnoughData = true;
            }
            foreach (var card in outcome.Cards)
            {
                // Each card is copied with this rule's id, so cards from two rules of the same
                // type can still be told apart.
                candidates.Add(card with { RuleId = rule.Id });
            }
        }

        // OrderByDescending is a stable sort, so cards with equal scores keep their rule order,
        // and within a rule their card order.
        var cards = candidates.OrderByDescending(static c => c.Score).ToList();
        return new InsightsEvaluation(cards, anyEnabled, anyPremise, anyEnoughData);
    }

    /// <summary>At most one card: the tag whose trades trail the period's overall win rate by
    /// the widest margin, provided it clears both thresholds. The excluded tag (the system
    /// "Outside of Trading Hours" tag when the Session hours check rule owns it) is never
    /// eligible.</summary>
    private static RuleOutcome CheckCostliestPattern(
        IReadOnlyList<Trade> periodTrades, int? excludedTagId, CostliestPatternParams p)
    {
        // Ends as NotEnoughData when no closed trade has a result, before any tag is looked at.
        var closed = ClosedWithResult(periodTrades);
        if (closed.Count == 0)
        {
            return RuleOutcome.NotEnoughData;
        }
        var overallWinRate = TradeMetrics.Calculate(closed).WinRate;
        if (overallWinRate is null)
        {
            return RuleOutcome.NotEnoughData;
        }
        CostliestPatternDetail? bestDetail = null;
        var bestScore = 0d;
        var anyTagQualified = false;
        var anyTagMeasured = false;
        // Distinct tag ids in stable first-seen order; ties on the score keep the earlier one.
        foreach (var tagId in closed.SelectMany(t => t.TagIds).Distinct())
        {
            if (tagId == excludedTagId)
            {
                continue; // system count filter, not a behavioural pattern.
            }
            // Set as soon as any tag other than the excluded one exists. With no tags, or only the
            // excluded tag, the rule ends as NoPremise.
            anyTagQualified = true;
            // Zero-impact trades count towards the tag's group.
            var withTag = closed.Where(t => t.TagIds.Contains(tagId)).ToList();
            // A tag below MinSampleSize is skipped without setting anyTagMeasured. If every tag
            // fails here, the result is NotEnoughData.
            if (withTag.Count < p.MinSampleSize)
            {
                continue;
            }
            var withTagWinRate = TradeMetrics.Calculate(withTag).WinRate;
            if (withTagWinRate is null)
            {
                continue;
            }
            // Set before the delta test, so a tag with enough trades that doesn't trail by enough
            // still makes the final verdict NothingNotable rather than NotEnoughData.
            anyTagMeasured = true;
            // Positive when the tag's trades win less often than the period as a whole. Example:
            // an overall rate of 0.55 and a tag rate of 0.30 give 25 pp; with MinWinRateDeltaPp 10
            // the score is 2.5. A tag that wins more often gives a negative delta and is skipped.
            var deltaPp = (overallWinRate.Value - withTagWinRate.Value) * 100d;
            if (deltaPp < p.MinWinRateDeltaPp)
            {
                continue;
            }
            // Score = delta strength above the threshold: 2 = twice as bad as the cut.
            var score = deltaPp / p.MinWinRateDeltaPp;
            // The null test takes the first qualifying tag, whatever bestScore started at. A later
            // tag replaces it only with a strictly higher score.
            if (bestDetail is null || score > bestScore)
            {
                bestScore = score;
                bestDetail = new CostliestPatternDetail(
                    tagId,
                    withTag.Count,
                    withTagWinRate.Value,
                    overallWinRate.Value,
                    deltaPp,
                    withTag.Sum(static t => t.NetPnlMinor!.Value));
            }
        }
        if (bestDetail is not null)
        {
            return new InsightCard { Score = bestScore, Detail = bestDetail };
        }
        // Verdicts rank as: a card first, then NothingNotable, then NotEnoughData, then NoPremise.
        if (anyTagMeasured)
        {
            return RuleOutcome.NothingNotable;
        }
        return anyTagQualified ? RuleOutcome.NotEnoughData : RuleOutcome.NoPremise;
    }

    /// <summary>One card when the trades carrying an active rule violation earned
    /// materially less on average than the rest AND that gap is a material share of
    /// the period's net P&amp;L. No card = nothing notable.</summary>
    private static RuleOutcome CheckDisciplineGap(
        IReadOnlyList<Trade> periodTrades,
        IReadOnlySet<int> tradeIdsWithActiveViolation,
        DisciplineGapParams p)
    {
        var closed = ClosedWithResult(periodTrades);
        if (closed.Count == 0)
        {
            return RuleOutcome.NotEnoughData;
        }
        // Violations are matched on trade Id, and ids in the set that aren't among the closed
        // trades are ignored. Together the two lists split the closed trades into two groups with
        // no overlap.
        var withViolation = closed.Where(t => tradeIdsWithActiveViolation.Contains(t.Id)).ToList();
        var withoutViolation = closed.Where(t => !tradeIdsWithActiveViolation.Contains(t.Id)).ToList();
        // A period with closed trades but none violating has nothing to compare, so it ends as
        // NoPremise, not NotEnoughData.
        if (withViolation.Count == 0)
        {
            return RuleOutcome.NoPremise;
        }
        if (withViolation.Count < p.MinSampleSize || withoutViolation.Count < p.MinSampleSize)
        {
            return RuleOutcome.NotEnoughData;
        }
        var totalNetPnlMinor = closed.Sum(static t => t.NetPnlMinor!.Value);
        // A zero total would make the share's divisor zero, so this case ends as NothingNotable
        // before any division.
        if (totalNetPnlMinor == 0)
        {
            return RuleOutcome.NothingNotable;
        }
        var avgWith = withViolation.Average(static t => t.NetPnlMinor!.Value);
        var avgWithout = withoutViolation.Average(static t => t.NetPnlMinor!.Value);
        // Per-trade-average gap × how many trades had it, as a share of total net P&L.
        var pnlImpactShare = Math.Abs((avgWithout - avgWith) * withViolation.Count)
                             / Math.Abs((double)totalNetPnlMinor);
        // Example: 5 violating trades averaging −100 against the rest averaging 200 give |300 × 5|
        // = 1500. With a total net of 3000 the share is 0.5, and with MinPnlImpactShare 0.2 the
        // score is 2.5.
        if (pnlImpactShare < p.MinPnlImpactShare)
        {
            return RuleOutcome.NothingNotable;
        }
        var detail = new DisciplineGapDetail(
            withViolation.Count,
            withoutViolation.Count,
            (long)Math.Round(avgWith),
            (long)Math.Round(avgWithout),
            pnlImpactShare);
        return new InsightCard { Score = pnlImpactShare / p.MinPnlImpactShare, Detail = detail };
    }

    /// <summary>One card when the period's top 3 winning trades carry a material share of
    /// its gross profit — over-reliance on rare outliers. A winner is a closed trade with a
    /// positive <c>NetPnlMinor</c>. Gates: ≥ <c>MinSampleSize</c> such trades in the period;
    /// share ≥ <c>MinShareOfGrossProfit</c>. No card = nothing notable.</summary>
    private static RuleOutcome CheckProfitConcentration(
        IReadOnlyList<Trade> periodTrades, ProfitConcentrationParams p)
    {
        // The winners list is used only for the sample gate and the detail's count. The share
        // itself is computed from the full periodTrades list.
        var winners = periodTrades
            .Where(static t => t.Status == TradeStatus.Closed
                               && t.NetPnlMinor is { } pnl && pnl > 0)
            .ToList();
        if (winners.Count < p.MinSampleSize)
        {
            return RuleOutcome.NotEnoughData;
        }
        var share = ProfitConcentration.TopThreeShareOfGrossProfit(periodTrades);
        // A null share ends as NothingNotable, the same as a share below the threshold.
        if (share is null || share.Value < p.MinShareOfGrossProfit)
        {
            return RuleOutcome.NothingNotable;
        }
        var detail = new ProfitConcentrationDetail(winners.Count, share.Value);
        // Example: a share of 0.6 against a threshold of 0.4 scores 1.5.
        return new InsightCard { Score = share.Value / p.MinShareOfGrossProfit, Detail = detail };
    }

    /// <summary>One card when the period's closed result-bearing trades end with a current
    /// win or loss run of at least <c>MinStreakLength</c>. A breakeven latest trade (no run)
    /// or fewer than <c>MinSampleSize</c> trades → no card. The run is compared with the
    /// period's longest streak of the same kind.</summary>
    private static RuleOutcome CheckCurrentStreak(
        IReadOnlyList<Trade> periodTrades, CurrentStreakParams p)
    {
        var closed = ClosedWithResult(periodTrades);
        if (closed.Count < p.MinSampleSize)
        {
            return RuleOutcome.NotEnoughData;
        }
        // The last closed trade in input order counts as the latest, so the caller's ordering
        // decides which run is current.
        var latestPnl = closed[^1].NetPnlMinor!.Value;
        if (latestPnl == 0)
        {
            return RuleOutcome.NothingNotable;
        }
        var isWinStreak = latestPnl > 0;
        var streakLength = 0;
        // Walks back from the end and stops at the first trade that doesn't match. A breakeven
        // trade matches neither kind and ends the run. Example: P&Ls −50, 30, 20, 40 give a win
        // streak of 3.
        for (var i = closed.Count - 1; i >= 0; i--)
        {
            var pnl = closed[i].NetPnlMinor!.Value;
            var onStreak = isWinStreak ? pnl > 0 : pnl < 0;
            if (!onStreak)
            {
                break;
            }
            streakLength++;
        }
        if (streakLength < p.MinStreakLength)
        {
            return RuleOutcome.NothingNotable;
        }
        var metrics = TradeMetrics.Calculate(closed);
        var longest = isWinStreak ? metrics.LongestWinStreak : metrics.LongestLossStreak;
        var detail = new CurrentStreakDetail(
            isWinStreak, streakLength, longest, IsCurrentLongest: streakLength >= longest);
        // The cast to double avoids integer division. Example: a run of 6 with MinStreakLength 4
        // scores 1.5.
        return new InsightCard { Score = streakLength / (double)p.MinStreakLength, Detail = detail };
    }

    /// <summary>One card when win rate on closed trades carrying the system
    /// outside-of-trading-hours tag is at least <c>MinWinRateDeltaPp</c> lower than on
    /// the rest, with ≥ <c>MinSampleSize</c> trades on each side. No premise when the
    /// system tag is missing.</summary>
    private static RuleOutcome CheckSessionHoursCheck(
        IReadOnlyList<Trade> periodTrades, int? outsideTradingHoursTagId, SessionHoursCheckParams p)
    {
        if (outsideTradingHoursTagId is null)
        {
            return RuleOutcome.NoPremise;
        }
        var closed = ClosedWithResult(periodTrades);
        if (closed.Count == 0)
        {
            return RuleOutcome.NotEnoughData;
        }
        // Trades are split by whether they carry the tag, so every closed trade lands on exactly
        // one side.
        var outside = closed.Where(t => t.TagIds.Contains(outsideTradingHoursTagId.Value)).ToList();
        var within = closed.Where(t => !t.TagIds.Contains(outsideTradingHoursTagId.Value)).ToList();
        if (outside.Count < p.MinSampleSize || within.Count < p.MinSampleSize)
        {
            return RuleOutcome.NotEnoughData;
        }
        var outsideWinRate = TradeMetrics.Calculate(outside).WinRate;
        var withinWinRate = TradeMetrics.Calculate(within).WinRate;
        if (outsideWinRate is null || withinWinRate is null)
        {
            return RuleOutcome.NotEnoughData;
        }
        // Positive when trades inside the hours win more often. Example: within 0.60 and outside
        // 0.40 give 20 pp, which scores 2 against a threshold of 10.
        var deltaPp = (withinWinRate.Value - outsideWinRate.Value) * 100d;
        if (deltaPp < p.MinWinRateDeltaPp)
        {
            return RuleOutcome.NothingNotable;
        }
        var detail = new SessionHoursCheckDetail(
            outsideTradingHoursTagId.Value,
            outside.Count,
            within.Count,
            outsideWinRate.Value,
            withinWinRate.Value,
            deltaPp);
        return new InsightCard { Score = deltaPp / p.MinWinRateDeltaPp, Detail = detail };
    }

    /// <summary>One card when the most recent <c>RecentTradeCount</c> closed
    /// result-bearing trades diverge from the period's overall closed win rate by at
    /// least <c>MinWinRateDeltaPp</c> in either direction. Needs ≥ <c>MinSampleSize</c>
    /// closed trades overall and more than <c>RecentTradeCount</c> of them so the period
    /// has a distinct "before" part.</summary>
    private static RuleOutcome CheckRecentTrend(
        IReadOnlyList<Trade> periodTrades, RecentTrendParams p)
    {
        var closed = ClosedWithResult(periodTrades);
        // The strict comparison means that, for example, 10 closed trades with RecentTradeCount 10
        // are NotEnoughData, because the recent slice would be the whole period.
        if (closed.Count < p.MinSampleSize || closed.Count <= p.RecentTradeCount)
        {
            return RuleOutcome.NotEnoughData;
        }
        var overallWinRate = TradeMetrics.Calculate(closed).WinRate;
        // TakeLast keeps input order, so "recent" means the end of the list. The recent trades are
        // also part of the overall rate they are compared with.
        var recent = closed.TakeLast(p.RecentTradeCount).ToList();
        var recentWinRate = TradeMetrics.Calculate(recent).WinRate;
        if (overallWinRate is null || recentWinRate is null)
        {
            return RuleOutcome.NotEnoughData;
        }
        // Math.Abs makes a recent surge and a recent slump score alike; the detail keeps both
        // rates, so the direction can still be told. Example: overall 0.50 and recent 0.20 give 30
        // pp, which scores 2 against a threshold of 15.
        var deltaPp = Math.Abs(recentWinRate.Value - overallWinRate.Value) * 100d;
        if (deltaPp < p.MinWinRateDeltaPp)
        {
            return RuleOutcome.NothingNotable;
        }
        var detail = new RecentTrendDetail(
            recent.Count, recentWinRate.Value, overallWinRate.Value, deltaPp);
        return new InsightCard { Score = deltaPp / p.MinWinRateDeltaPp, Detail = detail };
    }

    /// <summary>At most one card per strategy among the period's closed result-bearing trades
    /// with a strategy. With no checklist-incomplete trades, the checklist-habit check runs on
    /// the complete ones. Otherwise, with ≥ <c>MinSampleSizePerGroup</c> trades in each group:
    /// a card when the complete group's win rate is ≥ <c>MinWinRateDeltaPp</c> pp above the
    /// incomplete group's, or when the gap is within <c>MaxNoEffectDeltaPp</c> and adherence is
    /// at least <c>MinAdherenceShare</c>. Only the <c>MaxCards</c> highest-scoring cards are
    /// kept.</summary>
    private static RuleOutcome CheckChecklistGap(IReadOnlyList<Trade> periodTrades, ChecklistGapParams p)
    {
        var cards = new List<InsightCard>();
        var anyStrategyPremise = false;
        // Only closed trades that have a result and a strategy are grouped. If none are left, the
        // rule ends as NoPremise.
        var strategies = ClosedWithResult(periodTrades)
            .Where(static t => t.StrategyId is not null)
            .GroupBy(static t => t.StrategyId!.Value)
            .ToList();
        if (strategies.Count == 0)
        {
            return RuleOutcome.NoPremise;
        }
        foreach (var strategy in strategies)
        {
            // ChecklistComplete is nullable. Trades where it is null fall into neither group,
            // though they still made their strategy appear.
            var complete = strategy.Where(static t => t.ChecklistComplete == true).ToList();
            var incomplete = strategy.Where(static t => t.ChecklistComplete == false).ToList();
            InsightCard? card;
            // With no incomplete trades there is no gap to measure, so the habit card is tried
            // instead. It returns null when the complete group is too small or empty.
            if (incomplete.Count == 0)
            {
                if (complete.Count >= p.MinHabitSampleSize)
                {
                    anyStrategyPremise = true; // awareness, not a relative gap — no group comparison.
                }
                card = CheckChecklistHabit(strategy.Key, complete, p);
                if (card is not null)
                {
                    cards.Add(card);
                }
                continue;
            }
            if (complete.Count < p.MinSampleSizePerGroup || incomplete.Count < p.MinSampleSizePerGroup)
            {
                continue; // NotEnoughData — no strategy premise.
            }
            var completeWinRate = TradeMetrics.Calculate(complete).WinRate;
            var incompleteWinRate = TradeMetrics.Calculate(incomplete).WinRate;
            if (completeWinRate is null || incompleteWinRate is null)
            {
                continue; // NotEnoughData — no strategy premise.
            }
            anyStrategyPremise = true;
            var deltaPp = (completeWinRate.Value - incompleteWinRate.Value) * 100d;
            // Example: 8 complete and 2 incomplete trades give an adherence share of 0.8.
            var adherenceShare = complete.Count / (double)(complete.Count + incomplete.Count);
            var totalNetPnlMinor = complete.Concat(incomplete).Sum(static t => t.NetPnlMinor!.Value);
            ChecklistGapDirection direction;
            double score;
            // Only a positive gap at or above the threshold takes this branch. The direction label
            // depends on whether the strategy's combined net P&L is above zero.
            if (deltaPp >= p.MinWinRateDeltaPp)
            {
                direction = totalNetPnlMinor > 0
                    ? ChecklistGapDirection.WhenIncomplete
                    : ChecklistGapDirection.ModifiedWhenIncomplete;
                score = deltaPp / p.MinWinRateDeltaPp;
            }
            else if (Math.Abs(deltaPp) <= p.MaxNoEffectDeltaPp && adherenceShare >= p.MinAdherenceShare)
            {
                // Covers a small gap of either sign, within MaxNoEffectDeltaPp, and only when
                // adherence is high enough. Its score comes from adherence, not the gap; for
                // example 0.9 / 0.8 ≈ 1.13.
                direction = ChecklistGapDirection.NoEffect;
                score = adherenceShare / p.MinAdherenceShare;
            }
            else
            {
                continue; // nothing notable for this strategy.
            }
            cards.Add(new InsightCard
            {
                Score = score,
                Detail = new ChecklistGapDetail(
                    strategy.Key,
                    direction,
                    complete.Count,
                    incomplete.Count,
                    completeWinRate.Value,
                    incompleteWinRate.Value,
                    deltaPp,
                    adherenceShare,
                    totalNetPnlMinor),
            });
        }
        // Cards from different strategies compete on score and only the top MaxCards are kept.
        // Take keeps them all when there are fewer.
        var topCards = cards.OrderByDescending(static c => c.Score).Take(p.MaxCards).ToList();
        // A strategy that passed its gates but produced no card still counts as premise, so the
        // rule ends as NothingNotable rather than NotEnoughData.
        var verdict = topCards.Count > 0
            ? RuleVerdict.Card
            : anyStrategyPremise ? RuleVerdict.NothingNotable : RuleVerdict.NotEnoughData;
        return new RuleOutcome(topCards, verdict);
    }

    /// <summary>
    /// Returns a card only when there are at least MinHabitSampleSize complete trades, their win
    /// rate is strictly above MinHabitWinRate and their net P&amp;L is positive; otherwise returns
    /// null. Example: a win rate of 0.72 against 0.60 scores 1.2.
    /// </summary>
    private static InsightCard? CheckChecklistHabit(
        int strategyId, IReadOnlyList<Trade> complete, ChecklistGapParams p)
    {
        if (complete.Count < p.MinHabitSampleSize)
        {
            return null;
        }
        var winRate = TradeMetrics.Calculate(complete).WinRate;
        if (winRate is null || winRate.Value <= p.MinHabitWinRate)
        {
            return null;
        }
        var netPnlMinor = complete.Sum(static t => t.NetPnlMinor!.Value);
        if (netPnlMinor <= 0)
        {
            return null;
        }
        return new InsightCard
        {
            Score = winRate.Value / p.MinHabitWinRate,
            Detail = new ChecklistHabitDetail(strategyId, complete.Count, winRate.Value, netPnlMinor),
        };
    }

    /// <summary>A fallback ladder, fine → coarse: weekday-and-hour cells, then hours, then
    /// weekdays. The first rung with ≥ <c>MinGroupsPerRung</c> qualifying groups and a
    /// best-vs-worst spread ≥ its threshold yields the card. Closed result-bearing trades
    /// only.</summary>
    private static RuleOutcome CheckTimeOfDay(IReadOnlyList<Trade> periodTrades, TimeOfDayParams p)
    {
        var closed = ClosedWithResult(periodTrades);
        // This gate applies to the whole period, before any grouping.
        if (closed.Count < p.MinPeriodSampleSize)
        {
            return RuleOutcome.NotEnoughData;
        }
        var overallWinRate = TradeMetrics.Calculate(closed).WinRate;
        if (overallWinRate is null)
        {
            return RuleOutcome.NotEnoughData;
        }
        // (granularity, min sample, min spread) per rung, fine → coarse.
        var rungs = new[]
        {
            (TimeOfDayGranularity.WeekdayAndHour, p.MinCellSampleSize, p.MinCellSpreadPp),
            (TimeOfDayGranularity.Hour, p.MinFallbackSampleSize, p.MinFallbackSpreadPp),
            (TimeOfDayGranularity.Weekday, p.MinFallbackSampleSize, p.MinFallbackSpreadPp),
        };
        // Collects EnoughData from each rung tried. A rung where enough groups qualified but the
        // spread was too small makes the final verdict NothingNotable.
        var anyGroupingViable = false;
        foreach (var (granularity, minSampleSize, minSpreadPp) in rungs)
        {
            // Rungs are tried from fine to coarse, and the first rung that yields a card ends the
            // search, so coarser rungs aren't built once a finer one succeeds.
            var outcome = TryTimeOfDayRung(closed, overallWinRate.Value, granularity, minSampleSize, minSpreadPp,
                p.MinGroupsPerRung);
            if (outcome.Cards.Count > 0)
            {
                return outcome;
            }
            anyGroupingViable |= outcome.EnoughData;
        }
        return anyGroupingViable ? RuleOutcome.NothingNotable : RuleOutcome.NotEnoughData;
    }

    private static RuleOutcome TryTimeOfDayRung(
        IReadOnlyList<Trade> closed, double baselineWinRate, TimeOfDayGranularity granularity,
        int minSampleSize, double minSpreadPp, int minGroups)
    {
        // Groups below minSampleSize or without a win rate are dropped first, so minGroups counts
        // only usable groups.
        var groups = closed
            .GroupBy(t => TimeOfDayKey(t, granularity))
            .Where(g => g.Count() >= minSampleSize)
            .Select(g => (Key: g.Key, SampleSize: g.Count(), WinRate: TradeMetrics.Calculate(g.ToList()).WinRate))
            .Where(static g => g.WinRate is not null)
            .ToList();
        if (groups.Count < minGroups)
        {
            return RuleOutcome.NotEnoughData;
        }
        // Ties → deterministic by sample size (larger first), then key.
        var best = groups.OrderByDescending(static g => g.WinRate!.Value)
            .ThenByDescending(static g => g.SampleSize).ThenBy(static g => g.Key).First();
        var worst = groups.OrderBy(static g => g.WinRate!.Value)
            .ThenByDescending(static g => g.SampleSize).ThenBy(static g => g.Key).First();
        // Best and worst come from the same groups, so the spread is never negative. Example: best
        // 0.70 and worst 0.40 give 30 pp.
        var spreadPp = (best.WinRate!.Value - worst.WinRate!.Value) * 100d;
        if (spreadPp < minSpreadPp)
        {
            return RuleOutcome.NothingNotable;
        }
        // Example with a baseline of 0.50: best 0.70 and worst 0.40 lie on either side of it
        // (BestAboveAverageWorstBelow). Best 0.70 and worst 0.55 are both above it
        // (BetterAtSomeTimes). Best 0.45 means every group is below it (WorstAtSomeTimes).
        var direction = best.WinRate.Value >= baselineWinRate && worst.WinRate.Value <= baselineWinRate
            ? TimeOfDayDirection.BestAboveAverageWorstBelow
            : best.WinRate.Value >= baselineWinRate
                ? TimeOfDayDirection.BetterAtSomeTimes
                : TimeOfDayDirection.WorstAtSomeTimes;
        var detail = new TimeOfDayDetail(
            granularity, direction,
            WeekdayOf(best.Key, granularity), HourOf(best.Key, granularity),
            best.SampleSize, best.WinRate.Value,
            WeekdayOf(worst.Key, granularity), HourOf(worst.Key, granularity),
            worst.SampleSize, worst.WinRate.Value,
            spreadPp, baselineWinRate);
        // The score uses this rung's own threshold, so a card from the hour or weekday rung is
        // scored against the fallback spread.
        return new InsightCard { Score = spreadPp / minSpreadPp, Detail = detail };
    }

    /// <summary>(weekday, hour) per rung; the unused lane is 0 — the detail's nullable
    /// Weekday/Hour drop lanes a rung doesn't group on.</summary>
    private static (int Weekday, int Hour) TimeOfDayKey(Trade trade, TimeOfDayGranularity granularity) =>
        granularity switch
        {
            TimeOfDayGranularity.WeekdayAndHour => (trade.Weekday, trade.EntryHour),
            TimeOfDayGranularity.Hour => (0, trade.EntryHour),
            TimeOfDayGranularity.Weekday => (trade.Weekday, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(granularity), granularity, null),
        };

    /// <summary>
    /// Returns null for a lane the rung doesn't group on, so the 0 placeholder set in TimeOfDayKey
    /// never reaches the detail; HourOf does the same for weekday-only rungs.
    /// </summary>
    private static int? WeekdayOf((int Weekday, int Hour) key, TimeOfDayGranularity granularity) =>
        granularity == TimeOfDayGranularity.Hour ? null : key.Weekday;

    private static int? HourOf((int Weekday, int Hour) key, TimeOfDayGranularity granularity) =>
        granularity == TimeOfDayGranularity.Weekday ? null : key.Hour;

    /// <summary>
    /// Looks at every rule in the list, not only the one being checked, and runs again for each
    /// CostliestPattern rule.
    /// </summary>
    private static bool SessionHoursCheckOwnsItsTag(IReadOnlyList<InsightRule> rules) =>
        rules.Any(static r => r.IsEnabled && r.RuleType == InsightType.SessionHoursCheck);

    /// <summary>
    /// Keeps input order and drops open trades and trades with no net P&amp;L. This is what lets
    /// later code read NetPnlMinor!.Value.
    /// </summary>
    private static List<Trade> ClosedWithResult(IReadOnlyList<Trade> trades) =>
        trades.Where(static t => t.Status == TradeStatus.Closed && t.NetPnlMinor is not null).ToList();

    /// <summary>
    /// A rule check's verdict.
    /// <see cref="CheckChecklistGap"/> condenses its per-strategy outcomes to one verdict via
    /// "cards > 0 → Card; else premise anywhere → NothingNotable; else NotEnoughData";
    /// the other checks construct this directly.
    /// </summary>
    private enum RuleVerdict
    {
        /// <summary>
        /// Only Card and NothingNotable count as EnoughData; every verdict except NoPremise counts
        /// as Ran.
        /// </summary>
        Card,
        NoPremise,
        NotEnoughData,
        NothingNotable,
    }

    /// <summary>
    /// A rule check's result: its candidate cards (empty ⇒ no card), the
    /// verdict, and the two folds the caller derives.
    /// </summary>
    private readonly record struct RuleOutcome(
        IReadOnlyList<InsightCard> Cards,
        RuleVerdict Verdict)
    {
        /// <summary>Nothing to check.</summary>
        internal static RuleOutcome NoPremise { get; } = new([], RuleVerdict.NoPremise);

        /// <summary>Premise present, sample sizes not met.</summary>
        internal static RuleOutcome NotEnoughData { get; } = new([], RuleVerdict.NotEnoughData);

        /// <summary>Ran with enough trades, just nothing crossed its threshold.</summary>
        internal static RuleOutcome NothingNotable { get; } = new([], RuleVerdict.NothingNotable);

        /// <summary>
        /// Lets a check return an InsightCard directly; it becomes a one-card outcome with the Card
        /// verdict.
        /// </summary>
        public static implicit operator RuleOutcome(InsightCard card) => new([card], RuleVerdict.Card);

        /// <summary>"Had a premise to check" fold.</summary>
        internal bool Ran => Verdict != RuleVerdict.NoPremise;

        /// <summary>"Ran with enough trades" fold.</summary>
        internal bool EnoughData => Verdict is RuleVerdict.Card or RuleVerdict.NothingNotable;
    }
}
