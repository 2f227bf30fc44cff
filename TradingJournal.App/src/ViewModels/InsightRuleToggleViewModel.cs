/*
 * Backs one settings switch: each IsEnabled change is saved as an updated copy of the rule and
 * reported through the callback, unless canWrite refuses, in which case the switch is set back and
 * nothing is saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Insights;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// One insight switch in Settings. A toggle is saved to the rule only while writing is allowed;
/// otherwise the switch snaps back.
/// </summary>
public sealed partial class InsightRuleToggleViewModel : ObservableObject
{
    private readonly InsightRule _rule;
    private readonly InsightRuleRepository _ruleRepo;
    private readonly Action _onToggled;
    private readonly Func<bool> _canWrite;
    /// <summary>
    /// Set only while a refused change is being undone, so the nested change notification from that
    /// undo neither checks nor saves.
    /// </summary>
    private bool _revertingRefusedToggle;

    public int Id => _rule.Id;
    public string Name => SeededTypeNames.For(_rule.RuleType, _rule.Name);

    [ObservableProperty]
    private bool _isEnabled;

    public InsightRuleToggleViewModel(
        InsightRule rule,
        InsightRuleRepository ruleRepo,
        Action onToggled,
        Func<bool>? canWrite = null)
    {
        _rule = rule;
        _ruleRepo = ruleRepo;
        _onToggled = onToggled;
        _canWrite = canWrite ?? (() => true);
        // Sets the backing field rather than the property, so building the view model triggers no
        // save.
        _isEnabled = rule.IsEnabled;
    }

    partial void OnIsEnabledChanged(bool value)
    {
        if (_revertingRefusedToggle) return;

        if (!_canWrite())
        {
            _revertingRefusedToggle = true;
            IsEnabled = !value;
            _revertingRefusedToggle = false;
            return;
        }

        _ruleRepo.Update(_rule with { IsEnabled = value });
        _onToggled();
    }
}
