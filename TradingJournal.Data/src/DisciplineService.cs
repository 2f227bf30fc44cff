/*
 * Recomputes rule violations for an account's closed trades and stores them through the violation
 * repository. Every path loads the account's closed trades in time order, adds each trade's tag
 * ids and checklist completion, then walks them with ChronologicalHistory.Walk. Each selected
 * trade goes to DisciplineEngine.Evaluate together with its window. RecalculateTail and
 * RecalculateForRule gather every result before writing any, while the single-trade and trade-list
 * paths delete and insert as they go. The batch, since-date, per-rule, per-account and
 * ReevaluateTrades paths hold TradeEvaluationLock, whose Monitor is reentrant, so
 * RecalculateForAccount can call RecalculateForRule under the lock it already holds.
 */
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

public sealed class DisciplineService
{
    private readonly TradeRepository _trades;
    private readonly DisciplineRuleRepository _rules;
    private readonly RuleViolationRepository _violations;
    private readonly TagRepository _tags;
    private readonly ChecklistRepository _checklists;

    public DisciplineService(
        TradeRepository trades,
        DisciplineRuleRepository rules,
        RuleViolationRepository violations,
        TagRepository tags,
        ChecklistRepository checklists)
    {
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(checklists);

        _trades = trades;
        _rules = rules;
        _violations = violations;
        _tags = tags;
        _checklists = checklists;
    }

    public void EvaluateSingle(int tradeId)
    {
        // The trade's violations are deleted before anything is checked, so an unknown trade, or
        // one with no account, ends with none.
        _violations.DeleteByTradeId(tradeId);

        var anchor = _trades.GetById(tradeId);
        if (anchor?.AccountId is not { } accountId)
        {
            return;
        }

        var rules = _rules.GetEnabled(accountId);
        if (rules.Count == 0)
        {
            return;
        }

        // Only the step whose trade matches tradeId is evaluated, but the walk receives the
        // account's whole closed history.
        foreach (var (current, window) in ChronologicalHistory.Walk(
                     LoadEnrichedClosedTrades(accountId),
                     trade => trade.Id == tradeId))
        {
            var results = DisciplineEngine.Evaluate(current, window, rules);
            foreach (var result in results)
            {
                _violations.Insert(tradeId, result);
            }
        }
    }

    public void EvaluateBatch(int accountId, IReadOnlyList<int> newTradeIds)
    {
        if (newTradeIds.Count == 0)
        {
            return;
        }

        using var evaluationLock = TradeEvaluationLock.Enter();

        var all = LoadEnrichedClosedTrades(accountId);
        var newIdSet = new HashSet<int>(newTradeIds);
        // Recalculation starts at the earliest close among the new trades; Min skips null dates
        // and yields null when no new id is among the closed trades, and then nothing is
        // recalculated.
        var since = all
            .Where(trade => newIdSet.Contains(trade.Id))
            .Min(trade => trade.ClosedAt);
        if (since is null)
        {
            return;
        }

        RecalculateTail(accountId, all, since);
    }

    public void EvaluateTrades(int accountId, IReadOnlyList<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        if (tradeIds.Count == 0)
        {
            return;
        }

        // Duplicates collapse here, and ids that FilterByAccount drops keep their existing
        // violations.
        var targets = _trades.FilterByAccount(accountId, tradeIds).ToHashSet();
        if (targets.Count == 0)
        {
            return;
        }

        // Violations are cleared even when no rules are enabled, which leaves the targets with
        // none.
        foreach (var targetId in targets)
        {
            _violations.DeleteByTradeId(targetId);
        }

        var rules = _rules.GetEnabled(accountId);
        if (rules.Count == 0)
        {
            return;
        }

        foreach (var (current, window) in ChronologicalHistory.Walk(
                     LoadEnrichedClosedTrades(accountId),
                     trade => targets.Contains(trade.Id)))
        {
            var results = DisciplineEngine.Evaluate(current, window, rules);
            foreach (var result in results)
            {
                _violations.Insert(current.Id, result);
            }
        }
    }

    public void RecalculateForRule(int ruleId)
    {
        using var evaluationLock = TradeEvaluationLock.Enter();

        // Deleting by rule id comes first, so a missing or disabled rule ends with no violations
        // at all.
        _violations.DeleteByRuleId(ruleId);

        var rule = _rules.GetById(ruleId);
        if (rule?.IsEnabled != true)
        {
            return;
        }

        var all = LoadEnrichedClosedTrades(rule.AccountId);
        var pending = new List<(int TradeId, RuleViolationResult Violation)>();
        foreach (var (current, window) in ChronologicalHistory.Walk(all, _ => true))
        {
            // Every closed trade is evaluated against this one rule only.
            var results = DisciplineEngine.Evaluate(current, window, [rule]);
            foreach (var result in results)
            {
                pending.Add((current.Id, result));
            }
        }

        AfterReadBeforeWrite?.Invoke();

        foreach (var (tradeId, violation) in pending)
        {
            _violations.Insert(tradeId, violation);
        }
    }

    public void RecalculateForAccount(int accountId)
    {
        using var evaluationLock = TradeEvaluationLock.Enter();

        // Each enabled rule is recalculated in turn, and each call re-enters the lock this thread
        // already holds.
        foreach (var rule in _rules.GetEnabled(accountId))
        {
            RecalculateForRule(rule.Id);
        }
    }

    /// <summary>
    /// A null since re-evaluates every closed trade of the account.
    /// </summary>
    public void RecalculateSince(int accountId, DateTimeOffset? since)
    {
        using var evaluationLock = TradeEvaluationLock.Enter();

        var all = LoadEnrichedClosedTrades(accountId);
        RecalculateTail(accountId, all, since);
    }

    /// <summary>
    /// Wraps EvaluateTrades, which takes no lock itself, in the evaluation lock.
    /// </summary>
    public void ReevaluateTrades(int accountId, IReadOnlyCollection<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        using var evaluationLock = TradeEvaluationLock.Enter();
        EvaluateTrades(accountId, tradeIds.ToList());
    }

    // Hook invoked after evaluation has read the trades and before violations are written.
    internal Action? AfterReadBeforeWrite { get; set; }

    private void RecalculateTail(
        int accountId,
        IReadOnlyList<Trade> allClosed,
        DateTimeOffset? since)
    {
        var rules = _rules.GetEnabled(accountId);

        // Example: with since at 10:00 and trades closed at 09:00, 10:00 and 11:00, the tail holds
        // the last two because the bound is inclusive; trades with no close time are left out
        // unless since is null.
        var tail = allClosed
            .Where(trade => since is null || trade.ClosedAt is not null && trade.ClosedAt >= since)
            .Select(trade => trade.Id)
            .ToHashSet();

        var pending = new List<(int TradeId, RuleViolationResult Violation)>();
        if (rules.Count > 0)
        {
            foreach (var (current, window) in ChronologicalHistory.Walk(
                         allClosed,
                         trade => tail.Contains(trade.Id)))
            {
                var results = DisciplineEngine.Evaluate(current, window, rules);
                foreach (var result in results)
                {
                    pending.Add((current.Id, result));
                }
            }
        }

        AfterReadBeforeWrite?.Invoke();

        // Old tail violations are deleted only after all reading is done, and they are deleted
        // even when no rules are enabled.
        foreach (var tradeId in tail)
        {
            _violations.DeleteByTradeId(tradeId);
        }

        foreach (var (tradeId, violation) in pending)
        {
            _violations.Insert(tradeId, violation);
        }
    }

    // Read-path hydration only: copies with tags/checklist set for evaluation.
    // The caller's Trade instances are never mutated.
    private IReadOnlyList<Trade> LoadEnrichedClosedTrades(int accountId)
    {
        // Tags and checklist completion each come from one call for all ids; a trade missing from
        // the tag map gets an empty list, and one missing from the checklist map gets null.
        var all = _trades.GetClosedChronological(accountId);
        if (all.Count == 0)
        {
            return all;
        }

        var ids = all.Select(t => t.Id).ToList();
        var tagsByTradeId = _tags.GetTagIdsByTradeIds(ids);
        var checklistByTradeId = _checklists.GetCompletionForTrades(ids);
        return all.Select(t => t with
        {
            TagIds = tagsByTradeId.TryGetValue(t.Id, out var tagIds) ? tagIds : [],
            ChecklistComplete = checklistByTradeId.TryGetValue(t.Id, out var complete) ? complete : null
        }).ToList();
    }
}
