/*
 * Builds the insight cards and rule toggles for one account's Insights page. Refresh stores the
 * selected trades, keeps only the closed ones (with their tags and checklist state attached),
 * sorts them, caches the lookups and then calls Recompute. Recompute runs the enabled rules
 * through InsightsEngine, formats each card and raises change notifications for the empty-state
 * properties. Each rule toggle holds Recompute as a callback, so flipping a rule re-evaluates the
 * cached trades without another Refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Insights;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>Insights page body: the rule toggles and the insight cards computed over the selected trade cohort.
/// Recompute runs synchronously; it reads the enabled insight rules and the account's tag rules on each pass.</summary>
public sealed class InsightsViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because SetAccount rebinds the instance to another account; Recompute reads it
    /// to load that account's tag rules.
    /// </summary>
    private int _accountId;
    private readonly InsightRuleRepository _ruleRepo;
    private readonly TagRuleRepository _tagRuleRepo;
    private readonly Func<bool>? _canWrite;
    private string _currency;
    private long _accountBalanceMinor;
    /// <summary>
    /// Counts of all trades and of closed trades, which feed the first two EmptyReason checks.
    /// </summary>
    private int _selectionTradeCount;
    private int _closedTradeCount;

    public bool IsEmpty => Cards.Count == 0;
    /// <summary>
    /// The checks run in a fixed order and the first match wins. For example, 5 selected trades
    /// with 0 closed gives NoClosedTrades even when every rule is off.
    /// </summary>
    public InsightsEmptyReason EmptyReason
    {
        get
        {
            if (Cards.Count > 0) return InsightsEmptyReason.None;
            if (_selectionTradeCount == 0) return InsightsEmptyReason.NoTrades;
            if (_closedTradeCount == 0) return InsightsEmptyReason.NoClosedTrades;
            if (!_evaluation.AnyRuleEvaluated) return InsightsEmptyReason.RulesOff;
            if (!_evaluation.AnyRuleRan) return InsightsEmptyReason.PremiseMissing;
            if (!_evaluation.AnyRuleHadEnoughData) return InsightsEmptyReason.NotEnoughData;
            return InsightsEmptyReason.NothingNotable;
        }
    }

    /// <summary>
    /// Each flag compares against the single EmptyReason value, so at most one of them is true at a
    /// time.
    /// </summary>
    public bool HasNoTrades => EmptyReason == InsightsEmptyReason.NoTrades;
    public bool HasNoClosedTrades => EmptyReason == InsightsEmptyReason.NoClosedTrades;
    public bool HasNoRulesEnabled => EmptyReason == InsightsEmptyReason.RulesOff;
    public bool HasPremiseMissing => EmptyReason == InsightsEmptyReason.PremiseMissing;
    public bool HasNotEnoughData => EmptyReason == InsightsEmptyReason.NotEnoughData;
    public bool HasNothingNotable => EmptyReason == InsightsEmptyReason.NothingNotable;
    /// <summary>
    /// These defaults let Recompute run safely before the first Refresh and evaluate zero trades.
    /// </summary>
    private IReadOnlyList<Trade> _closedTradesChronological = Array.Empty<Trade>();
    private IReadOnlySet<int> _tradeIdsWithActiveViolation = new HashSet<int>();
    private IReadOnlyDictionary<int, string> _tagNamesById = new Dictionary<int, string>();
    private IReadOnlyDictionary<int, string> _strategyNamesById = new Dictionary<int, string>();
    private InsightsEvaluation _evaluation = InsightsEvaluation.Empty;

    public ObservableCollection<InsightRuleToggleViewModel> Rules { get; } = new();
    public ObservableCollection<InsightCardViewModel> Cards { get; } = new();

    public InsightsViewModel(int accountId, InsightRuleRepository ruleRepo, TagRuleRepository tagRuleRepo, string currency, Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(ruleRepo);
        ArgumentNullException.ThrowIfNull(tagRuleRepo);
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);

        _accountId = accountId;
        _ruleRepo = ruleRepo;
        _tagRuleRepo = tagRuleRepo;
        _canWrite = canWrite;
        _currency = currency;
        // Only the toggles are loaded here; Cards stays empty and EmptyReason reports NoTrades
        // until Refresh runs.
        ReloadRules();
    }

    /// <summary>Rebinds this instance to another account; the repositories stay the same.</summary>
    internal void SetAccount(int accountId, string currency)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        _accountId = accountId;
        _currency = currency;
        // Cards are not recomputed here; the next Refresh or rule toggle does that with the cached
        // trades.
        ReloadRules();
    }

    private void ReloadRules()
    {
        // Each toggle gets Recompute as its callback, so switching a rule off re-evaluates
        // straight away.
        Rules.Clear();
        foreach (var r in _ruleRepo.GetAll())
            Rules.Add(new InsightRuleToggleViewModel(r, _ruleRepo, Recompute, _canWrite));
    }

    /// <param name="allTrades">The whole selected cohort (every status). Only closed trades feed the rules; the full
    /// count drives the no-trades empty state.</param>
    /// <param name="accountBalanceMinor">The selected cohort's account balance, passed to the card formatter.</param>
    public void Refresh(
        IReadOnlyList<Trade> allTrades,
        IReadOnlyDictionary<int, IReadOnlyList<int>> tradeTagMap,
        IReadOnlySet<int> tradeIdsWithActiveViolation,
        IReadOnlyDictionary<int, string> tagNamesById,
        IReadOnlyDictionary<int, (int Total, int Checked, int Answered)> checklistItemCounts,
        IReadOnlyDictionary<int, string> strategyNamesById,
        long accountBalanceMinor)
    {
        ArgumentNullException.ThrowIfNull(allTrades);
        ArgumentNullException.ThrowIfNull(tradeTagMap);
        ArgumentNullException.ThrowIfNull(tradeIdsWithActiveViolation);
        ArgumentNullException.ThrowIfNull(tagNamesById);
        ArgumentNullException.ThrowIfNull(checklistItemCounts);
        ArgumentNullException.ThrowIfNull(strategyNamesById);

        // The count covers trades of every status. Sorting falls back to OpenedAt when ClosedAt is
        // null, and Id breaks ties so equal timestamps keep a stable order.
        _selectionTradeCount = allTrades.Count;
        // Closed trades only, in chronological order; their count drives the NoClosedTrades empty state.
        _closedTradesChronological = allTrades
            .Where(t => t.Status == TradeStatus.Closed)
            .Select(t => t with
            {
                TagIds = tradeTagMap.TryGetValue(t.Id, out var tagIds) ? tagIds : Array.Empty<int>(),
                ChecklistComplete = ChecklistState(t.Id, checklistItemCounts)
            })
            .OrderBy(t => t.ClosedAt ?? t.OpenedAt)
            .ThenBy(t => t.Id)
            .ToList();
        // These are kept so that Recompute, when a toggle triggers it, can reuse them without
        // another Refresh.
        _tradeIdsWithActiveViolation = tradeIdsWithActiveViolation;
        _tagNamesById = tagNamesById;
        _strategyNamesById = strategyNamesById;
        _accountBalanceMinor = accountBalanceMinor;
        Recompute();
    }

    /// <summary>Null when the trade has no checklist counts or any item is unanswered; otherwise true when every
    /// item is checked.</summary>
    private static bool? ChecklistState(int tradeId, IReadOnlyDictionary<int, (int Total, int Checked, int Answered)> counts)
    {
        // Counts are (Total, Checked, Answered). For example, (3, 2, 2) gives null because one
        // item is unanswered, (3, 2, 3) gives false and (3, 3, 3) gives true.
        if (!counts.TryGetValue(tradeId, out var c) || c.Answered != c.Total) return null;
        return c.Checked == c.Total;
    }

    private void Recompute()
    {
        // Both repositories are queried on every pass, so rule and tag-rule changes show up on the
        // next recompute.
        Cards.Clear();
        var closed = _closedTradesChronological;
        _closedTradeCount = closed.Count;
        var enabled = _ruleRepo.GetEnabled();
        var tagRules = _tagRuleRepo.GetAll(_accountId);
        // Takes the tag of the first enabled outside-typical-hours rule, or null when there is none.
        var outsideTradingHoursTagId = tagRules.FirstOrDefault(r => r.IsEnabled && r.RuleType == TagRuleType.OutsideTypicalHours)?.TagId;
        // When a tag has several rules, only the first rule's type in GetAll order is kept.
        var tagRuleTypes = tagRules.GroupBy(r => r.TagId).ToDictionary(g => g.Key, g => g.First().RuleType);

        // The evaluation is kept because EmptyReason reads its flags to tell apart rules off,
        // missing premise, too little data and nothing notable.
        _evaluation = InsightsEngine.Evaluate(closed, _tradeIdsWithActiveViolation, outsideTradingHoursTagId, enabled);
        foreach (var card in _evaluation.Cards)
            Cards.Add(new InsightCardViewModel(InsightCardFormatter.Format(card.Detail, _tagNamesById, tagRuleTypes, _currency, _strategyNamesById, _accountBalanceMinor)));

        // These properties are computed rather than stored, so bindings only update when the
        // notifications here are raised.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyReason));
        OnPropertyChanged(nameof(HasNoTrades));
        OnPropertyChanged(nameof(HasNoClosedTrades));
        OnPropertyChanged(nameof(HasNoRulesEnabled));
        OnPropertyChanged(nameof(HasPremiseMissing));
        OnPropertyChanged(nameof(HasNotEnoughData));
        OnPropertyChanged(nameof(HasNothingNotable));
    }
}
