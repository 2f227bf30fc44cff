/*
 * Represents one discipline rule row and ties its checkbox, edit and delete gestures to the rule
 * repository, the discipline service and callbacks supplied by the parent list. Toggling IsEnabled
 * runs OnIsEnabledChanged, which either undoes the change when writing is not allowed or starts a
 * background save and recalculation that sets IsBusy and then calls the rules-changed callback.
 * Deleting checks write permission, asks for confirmation only when some trades have violations
 * for this rule, and checks permission again before removing it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Discipline;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// One row in the rule list. Owns the enabled-toggle gesture: flipping IsEnabled persists,
/// recalculates affected trades, then signals the parent to refresh. The delete command carries
/// an async confirmation delegate supplied by the parent so the VM stays testable.
/// </summary>
public sealed partial class RuleListItemViewModel : ObservableObject
{
    private readonly DisciplineRule _rule;
    private readonly DisciplineRuleRepository _ruleRepo;
    private readonly DisciplineService _disciplineService;
    private readonly Action _onDeleted;
    private readonly Action<RuleListItemViewModel> _onEditRequested;
    private readonly Action _onRulesChanged;
    private readonly Func<int, System.Threading.Tasks.Task<bool>> _confirmDelete;
    private readonly Func<bool> _canWrite;

    // set while a refused toggle is being reverted, so the revert's own
    // OnIsEnabledChanged call does nothing.
    private bool _revertingRefusedToggle;

    public RuleListItemViewModel(
        DisciplineRule rule,
        DisciplineRuleRepository ruleRepo,
        DisciplineService disciplineService,
        Action onDeleted,
        Action<RuleListItemViewModel> onEditRequested,
        Action onRulesChanged,
        Func<int, System.Threading.Tasks.Task<bool>> confirmDelete,
        Func<bool>? canWrite = null)
    {
        _rule = rule;
        _ruleRepo = ruleRepo;
        _disciplineService = disciplineService;
        _onDeleted = onDeleted;
        _onEditRequested = onEditRequested;
        _onRulesChanged = onRulesChanged;
        _confirmDelete = confirmDelete;
        // Without a canWrite delegate every write is allowed.
        _canWrite = canWrite ?? (() => true);

        TypeLabel = RuleTypeLabel(rule.RuleType);
        // Setting the backing field directly skips OnIsEnabledChanged, so building a row never
        // writes or recalculates.
        _isEnabled = rule.IsEnabled;
    }

    // ── Observable properties ─────────────────────────────────────────────────

    // The generated property invokes OnIsEnabledChanged after each set; the resulting async
    // recalculation must not block the UI thread, so the handler starts it without awaiting.
    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isBeingEdited;

    // ── Display-only props (not observable — they never change after construction) ──

    public int Id => _rule.Id;
    public string Name => _rule.Name;
    public string TypeLabel { get; }
    public string Severity => _rule.Severity;

    /// <summary>Paramètres configurés — lu par la liste pour pré-remplir le formulaire à l'édition, sans recharger via le repo.</summary>
    public DisciplineRule Rule => _rule;

    // ── Enabled-toggle side-effect ──

    private async System.Threading.Tasks.Task RecalculateAsync(bool value)
    {
        IsBusy = true;
        try
        {
            // The save and the recalculation run on a thread-pool thread; the stored rule is a
            // copy with only IsEnabled replaced, so _rule itself keeps its original value.
            await System.Threading.Tasks.Task.Run(() =>
            {
                _ruleRepo.Update(_rule with { IsEnabled = value });
                _disciplineService.RecalculateForRule(Id);
            });
        }
        finally
        {
            // Cleared in finally so the row never stays busy when the save or recalculation
            // throws; in that case the exception skips _onRulesChanged.
            IsBusy = false;
        }

        // Reached only after a successful save and recalculation, so the parent refreshes from
        // persisted state.
        _onRulesChanged();
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    private void Edit() => _onEditRequested(this);

    [RelayCommand]
    private async System.Threading.Tasks.Task DeleteAsync()
    {
        if (!_canWrite())
            return;

        // A count of zero skips the dialog entirely; a count of 3, for example, is passed to the
        // confirm delegate, and a false answer cancels the delete.
        var count = _ruleRepo.CountTradesWithViolations(Id);
        if (count > 0)
        {
            if (!await _confirmDelete(count))
                return;
        }

        // ask again: write permission may have changed while the confirmation was open
        if (!_canWrite())
            return;

        _ruleRepo.Delete(Id);
        // Both callbacks run only after the repository delete has returned.
        _onDeleted();
        _onRulesChanged();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string RuleTypeLabel(RuleType type) =>
        type switch
        {
            RuleType.MaxPositionSize => Strings.RuleTypeMaxPositionSize,
            RuleType.SizeAboveMedian => Strings.RuleTypeSizeAboveMedian,
            RuleType.RevengeTrade => Strings.RuleTypeRevengeTrade,
            RuleType.MaxTradesPerDay => Strings.RuleTypeMaxTradesPerDay,
            RuleType.TradingHours => Strings.RuleTypeTradingHours,
            RuleType.EntryWithoutPlan => Strings.RuleTypeEntryWithoutPlan,
            RuleType.SizeUpAfterLosses => Strings.RuleTypeSizeUpAfterLosses,
            _ => type.ToString()
        };

    partial void OnIsEnabledChanged(bool value)
    {
        if (_revertingRefusedToggle)
            return;

        if (!_canWrite())
        {
            // revert silently so the checkbox doesn't stay toggled visually
            _revertingRefusedToggle = true;
            // Setting IsEnabled back to the old value raises a property change, so the checkbox
            // redraws unticked or ticked as before.
            IsEnabled = !value;
            _revertingRefusedToggle = false;
            return;
        }

        // Discarding the task lets the setter return immediately; for example, a value of false
        // saves the rule as disabled and recalculates trades for its Id.
        _ = RecalculateAsync(value);
    }
}

/// <summary>Un type de règle sélectionnable dans le formulaire, avec son libellé localisé.</summary>
public sealed record RuleTypeOption(RuleType Type, string Label);
