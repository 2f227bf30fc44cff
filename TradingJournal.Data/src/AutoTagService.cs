/*
 * Re-runs automatic tagging rules over an account's closed trades and stores what they produce.
 * Every entry point follows the same path. It loads the enabled rules and the account's closed
 * trades in close order. ChronologicalHistory.Walk then pairs each selected trade with the trades
 * before it, and AutoTagEngine.Evaluate decides on that pair. Finally the old results are deleted
 * and the new ones inserted. Because a rule may depend on earlier trades, the whole timeline is
 * loaded even when only a few trades are redone, and the batch, tail, rule and trade-list paths
 * hold TradeEvaluationLock from the first read to the last write.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

/// <summary>
/// Orchestriert die Auto-Tag-Pipeline: die reine
/// <see cref="AutoTagEngine"/> entscheidet, dieser Dienst liest Trades und
/// Regeln aus der Datenbank und haelt <c>auto_tag_result</c> konsistent.
///
/// Die Neuberechnungen lesen zuerst alles ein und schreiben erst danach;
/// die Abfolge ist ueber <see cref="TradeEvaluationLock"/> serialisiert.
/// </summary>
public sealed class AutoTagService
{
    private readonly TradeRepository _trades;
    private readonly TagRuleRepository _rules;
    private readonly AutoTagResultRepository _results;

    public AutoTagService(
        TradeRepository trades,
        TagRuleRepository rules,
        AutoTagResultRepository results)
    {
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(results);
        _trades = trades;
        _rules = rules;
        _results = results;
    }

    /// <summary>
    /// Evaluates a single trade against the enabled rules of its account,
    /// replacing its stored auto-tag results.
    /// </summary>
    public void EvaluateSingle(int tradeId)
    {
        // Deleted first, even when the trade can no longer be found.
        _results.DeleteByTradeId(tradeId);

        // A trade that can't be found stops here with its results already cleared, so it leaves
        // nothing behind.
        var accountId = _trades.GetById(tradeId)?.AccountId;
        if (accountId == null)
        {
            return;
        }

        // With no enabled rules the trade keeps no results, since they were deleted above.
        var rules = _rules.GetEnabled(accountId.Value);
        if (rules.Count == 0)
        {
            return;
        }

        var timeline = _trades.GetClosedChronological(accountId.Value);
        // The predicate selects only this trade, and the rest of the timeline serves as its
        // history.
        foreach (var step in ChronologicalHistory.Walk(timeline, t => t.Id == tradeId))
        {
            var results = AutoTagEngine.Evaluate(step.Current, step.History, rules);
            foreach (var result in results)
            {
                _results.Insert(tradeId, result);
            }
        }
    }

    /// <summary>
    /// Incremental re-evaluation after an import: everything is computed
    /// against <paramref name="accountId"/>'s full timeline, starting at the
    /// earliest close time among <paramref name="newTradeIds"/>. Trades
    /// closed before that keep their results unchanged.
    /// </summary>
    public void EvaluateBatch(int accountId, IReadOnlyList<int> newTradeIds)
    {
        // An empty id list returns before the lock is taken, and nothing is read.
        if (newTradeIds.Count == 0)
        {
            return;
        }

        // One lock across the whole snapshot-read-then-write sequence.
        using var _ = TradeEvaluationLock.Enter();
        var allClosed = _trades.GetClosedChronological(accountId);
        var newIdSet = newTradeIds.ToHashSet();

        // Ids that are not among this account's closed trades drop out here. The earliest
        // remaining close time starts the tail. For example, new trades closed on days 5 and 3
        // give day 3, so an older trade closed on day 4 is redone too, because its history now
        // includes the day-3 trade.
        var earliestNew = allClosed
            .Where(trade => newIdSet.Contains(trade.Id))
            .Min(trade => trade.ClosedAt);
        // With nullable close times, Min over no matches yields null. Returning here keeps that
        // null away from RecalculateTail, which would treat it as a request to redo every trade.
        if (earliestNew == null)
        {
            return;
        }

        RecalculateTail(accountId, allClosed, earliestNew);
    }

    /// <summary>
    /// Incremental re-evaluation with an (optional) minimum timestamp:
    /// everything closed at or after <paramref name="since"/> is redone
    /// while everything before it stays untouched.
    /// <c>since</c> = null recalculates every closed trade of the account.
    /// </summary>
    public void RecalculateSince(int accountId, DateTimeOffset? since)
    {
        // Unlike EvaluateBatch, a null since is passed through and recalculates the whole account.
        using var _ = TradeEvaluationLock.Enter();
        var allClosed = _trades.GetClosedChronological(accountId);
        RecalculateTail(accountId, allClosed, since);
    }

    /// <summary>
    /// Re-evaluates exactly the given trades: their stored auto-tag results
    /// are deleted first and then recalculated against the full,
    /// chronologically complete account history. Because auto-tag rules can
    /// depend on earlier trades, this is NOT the same as reevaluating the
    /// changed objects in isolation. Restricting to the account's own trade
    /// ids up front guarantees a cross-account id in
    /// <paramref name="tradeIds"/> is just ignored rather than mis-tagged.
    ///
    /// Callers must pass persisted Trade ids.
    /// </summary>
    public void ReevaluateTrades(int accountId, IReadOnlyCollection<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);
        if (tradeIds.Count == 0)
        {
            return;
        }

        // One lock for the entire snapshot-read-then-write sequence.
        using var _ = TradeEvaluationLock.Enter();
        // Only ids that belong to this account survive, so another account's trade is neither
        // deleted nor tagged. The set also drops duplicate ids.
        var targets = _trades
            .FilterByAccount(accountId, tradeIds.ToList())
            .ToHashSet();
        if (targets.Count == 0)
        {
            return;
        }

        // Targets are cleared before the rule check, so with no enabled rules they end up with no
        // results rather than stale ones.
        foreach (var tradeId in targets)
        {
            _results.DeleteByTradeId(tradeId);
        }

        var rules = _rules.GetEnabled(accountId);
        if (rules.Count == 0)
        {
            return;
        }

        var timeline = _trades.GetClosedChronological(accountId);
        // Targets are picked out of the full timeline so each one is evaluated with the earlier
        // trades as history, whether or not those are targets themselves.
        foreach (var step in ChronologicalHistory.Walk(timeline, trade => targets.Contains(trade.Id)))
        {
            var results = AutoTagEngine.Evaluate(step.Current, step.History, rules);
            foreach (var result in results)
            {
                _results.Insert(step.Current.Id, result);
            }
        }
    }

    /// <summary>
    /// Test hook, invoked once between the snapshot read and the writes in
    /// <see cref="RecalculateTail"/> and <see cref="RecalculateForRule"/>.
    /// </summary>
    internal Action? AfterReadBeforeWrite { get; set; }

    /// <summary>
    /// Serves EvaluateBatch and RecalculateSince, which already hold the lock and pass in the
    /// timeline they read. It computes every new result in memory first, then deletes the tail's
    /// old results and inserts the new ones.
    /// </summary>
    private void RecalculateTail(
        int accountId,
        IReadOnlyList<Trade> allClosed,
        DateTimeOffset? since)
    {
        // Rules are read here, inside the caller's lock, so evaluation and writes use the same
        // rule set.
        var rules = _rules.GetEnabled(accountId);

        // Trade ids within the recalculation tail (everything at/after
        // `since`; every trade if `since` is null), in the account's full
        // chronological sequence.
        var tail = allClosed
            .Where(trade => since == null || trade.ClosedAt >= since)
            .Select(trade => trade.Id)
            .ToHashSet();

        // Snapshot first, write afterwards: AutoTagEngine evaluation is
        // purely in-memory, delete-then-write happens in a second phase.
        var pendingInserts = new List<(int TradeId, TagRuleResult Result)>();
        // With no enabled rules nothing is queued, but the tail's old results are still deleted
        // below.
        if (rules.Count > 0)
        {
            // The full list goes to Walk so that trades before since still count as history while
            // only tail trades are evaluated. For example, closes on days 1, 2 and 3 with since =
            // day 2 redo days 2 and 3, with day 1 as history for both.
            foreach (var step in ChronologicalHistory.Walk(allClosed, trade => tail.Contains(trade.Id)))
            {
                foreach (var result in AutoTagEngine.Evaluate(step.Current, step.History, rules))
                {
                    pendingInserts.Add((step.Current.Id, result));
                }
            }
        }

        // Runs after every read and evaluation and before the first delete, so a test can change
        // data at exactly this point.
        AfterReadBeforeWrite?.Invoke();

        // Every tail trade is cleared, including trades that no rule matches now, so their old
        // tags disappear.
        foreach (var tradeId in tail)
        {
            _results.DeleteByTradeId(tradeId);
        }

        foreach (var (tradeId, result) in pendingInserts)
        {
            _results.Insert(tradeId, result);
        }
    }

    /// <summary>
    /// Recalculates the results of every enabled rule of the account.
    /// </summary>
    public void RecalculateForAccount(int accountId)
    {
        // Each enabled rule is recalculated on its own, and the account's timeline is read again
        // for every rule.
        using var _ = TradeEvaluationLock.Enter();
        foreach (var rule in _rules.GetEnabled(accountId))
        {
            RecalculateForRule(rule.Id);
        }
    }

    public void RecalculateForRule(int tagRuleId)
    {
        using var _ = TradeEvaluationLock.Enter();
        // Results are removed before the rule is loaded, so a missing or disabled rule ends with
        // none stored.
        _results.DeleteByRuleId(tagRuleId);

        var rule = _rules.GetById(tagRuleId);
        if (rule == null || !rule.IsEnabled)
        {
            return;
        }

        // The account comes from the rule itself, so only that account's trades are evaluated.
        var accountId = rule.AccountId;

        // Phase 1: collect everything first - AutoTagEngine.Evaluate itself
        // is purely in-memory.
        var trades = _trades.GetClosedChronological(accountId);
        var pendingInserts = new List<(int TradeId, TagRuleResult Result)>();
        // Every closed trade is selected because this rule's results are redone for the whole
        // account, not just a tail.
        foreach (var step in ChronologicalHistory.Walk(trades, _ => true))
        {
            // The rule is wrapped in a one-element list, so the engine evaluates this rule alone.
            foreach (var result in AutoTagEngine.Evaluate(step.Current, step.History, [rule]))
            {
                pendingInserts.Add((step.Current.Id, result));
            }
        }

        AfterReadBeforeWrite?.Invoke();

        // Phase 2: only write in DB now.
        foreach (var (tradeId, result) in pendingInserts)
        {
            // These inserts follow only the delete by rule id, so other rules' results on the same
            // trades stay as they were.
            _results.Insert(tradeId, result);
        }
    }
}
