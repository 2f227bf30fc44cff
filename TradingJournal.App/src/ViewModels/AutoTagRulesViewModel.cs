/*
 * Holds the rule items for one account. The list is rebuilt from the repository on construction
 * and on every SetAccount or Reload call. The write check and the change callback are passed on to
 * each item unchanged.
 */
using System.Collections.ObjectModel;
using TradingJournal.Core.Tagging;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// ViewModel for the tag-rule list of one account - one
/// <see cref="TagRuleListItemViewModel"/> per rule.
/// </summary>
public sealed class AutoTagRulesViewModel
{
    private readonly Func<bool>? _canWrite;
    private readonly TagRuleRepository _ruleRepo;
    private readonly AutoTagService _autoTagService;
    private readonly Action? _onRulesChanged;

    /// <summary>
    /// Mutable because SetAccount can rebind the view model to another account.
    /// </summary>
    private int _accountId;

    public ObservableCollection<TagRuleListItemViewModel> Items { get; } = [];

    /// <param name="onRulesChanged">
    /// Handed to every rule item, so a caller holding this VM can refresh any state
    /// that depends on the rule set.
    /// </param>
    public AutoTagRulesViewModel(int accountId, TagRuleRepository ruleRepo, AutoTagService autoTagService,
        Action? onRulesChanged, Func<bool>? canWrite = null)
    {
        _accountId = accountId;
        _ruleRepo = ruleRepo;
        _autoTagService = autoTagService;
        _onRulesChanged = onRulesChanged;
        _canWrite = canWrite;
        // The constructor reads the repository at once, so the repository must already be usable
        // when this view model is built.
        Reload();
    }

    /// <summary>
    /// Rebinds the hosted rules to <paramref name="accountId"/> and reloads the
    /// list.
    /// </summary>
    internal void SetAccount(int accountId)
    {
        _accountId = accountId;
        Reload();
    }

    internal void Reload()
    {
        // Every reload throws away the old items and builds new ones, so references to earlier
        // items stop reflecting the list.
        Items.Clear();
        foreach (var r in _ruleRepo.GetAll(_accountId))
            Items.Add(new TagRuleListItemViewModel(r, _ruleRepo, _autoTagService, _onRulesChanged, _canWrite));
    }
}
