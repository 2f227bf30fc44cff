/*
 * Wraps one tagging rule for a list row. Turning IsEnabled on or off stores a copy of the rule
 * with the new flag and recalculates auto-tags for that rule on a worker thread. IsBusy is true
 * while that runs, and the onRulesChanged callback fires afterwards. When canWrite returns false,
 * the toggle is put back instead.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Tagging;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// list of tagging rules under Trade Tagging &amp; Rules.
/// Seeded rule names are type names and never a translation target, so
/// <see cref="Name"/> routes them through <see cref="SeededTypeNames"/>
/// for display while editing and table storage keep the
/// recognized <see cref="TagRule.Name"/>.
/// </summary>
public sealed partial class TagRuleListItemViewModel : ObservableObject
{
    private readonly TagRule _rule;
    private readonly TagRuleRepository _ruleRepo;
    private readonly AutoTagService _autoTagService;
    private readonly Action _onRulesChanged;
    private readonly Func<bool> _canWrite;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isBusy;

    public int Id => _rule.Id;

    public string Name => SeededTypeNames.For(_rule.RuleType, _rule.Name);

    public TagRuleListItemViewModel(
        TagRule rule,
        TagRuleRepository ruleRepo,
        AutoTagService autoTagService,
        Action onRulesChanged,
        Func<bool>? canWrite = null)
    {
        _rule = rule;
        _ruleRepo = ruleRepo;
        _autoTagService = autoTagService;
        _onRulesChanged = onRulesChanged;
        // Without a canWrite delegate, writes are always allowed.
        _canWrite = canWrite ?? (() => true);
        _isEnabled = rule.IsEnabled;
    }

    /// <summary>
    /// Setting IsEnabled back inside its own change handler fires the handler again. This flag
    /// makes that nested call return without writing.
    /// </summary>
    private bool _revertingRefusedToggle;

    partial void OnIsEnabledChanged(bool value)
    {
        if (_revertingRefusedToggle)
        {
            return;
        }

        // TA03: a relaxed (Off) mode refuses the write; the toggle
        // snaps back instead of silently disabling auto-tagging.
        if (!_canWrite())
        {
            _revertingRefusedToggle = true;
            IsEnabled = !value;
            _revertingRefusedToggle = false;
            return;
        }

        // The task is discarded, so the property setter returns before the write and recalculation
        // finish.
        _ = RecalculateAsync(value);
    }

    private async Task RecalculateAsync(bool value)
    {
        IsBusy = true;
        try
        {
            await Task.Run(() =>
            {
                // The with expression stores a copy, so _rule itself keeps the IsEnabled value it
                // had at construction.
                _ruleRepo.Update(_rule with { IsEnabled = value });
                _autoTagService.RecalculateForRule(Id);
            });
        }
        finally
        {
            IsBusy = false;
        }

        // Reached only when the update and recalculation complete without throwing, because an
        // exception leaves the method after the finally block.
        _onRulesChanged();
    }
}
