/*
 * Keeps the strategies offered for a trade, with the NoStrategy sentinel always first, and the
 * checklist of the current pick. Every change of SelectedStrategy runs OnSelectedStrategyChanged,
 * which empties ChecklistItems and refills them through the loadItems callback for a real
 * strategy. SyncAvailableStrategies and LoadForEdit therefore set the selection first and only
 * then apply checked states to the rebuilt items. ChecklistResults reads the ticks back as id and
 * met pairs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Domain;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Drives the strategy picker:
/// • exposes the available active strategies + a localised <c>(No strategy)</c> sentinel;
/// • when a strategy is selected, loads its checklist items into <c>ChecklistItems</c>;
/// • clearing the selection (sentinel) wipes the items.
/// </summary>
public sealed partial class StrategyPickerViewModel : ObservableObject
{
    /// <summary>
    /// Given a strategy Id, returns that strategy's checklist items; it is called on every change
    /// to a real strategy.
    /// </summary>
    private readonly Func<int, IReadOnlyList<ChecklistItem>> _loadItems;

    /// <summary>Sentinel used to unbind the picker. Always first in <c>AvailableStrategies</c>.</summary>
    public static Strategy NoStrategy { get; } = new()
    {
        Id = 0,
        Name = Strings.LabelNoStrategy,
    };

    public ObservableCollection<Strategy> AvailableStrategies { get; } = new();

    /// <summary>
    /// The notifications refresh the two derived properties whenever the pick changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStrategy))]
    [NotifyPropertyChangedFor(nameof(SelectedStrategyId))]
    private Strategy? _selectedStrategy;

    public ObservableCollection<ChecklistItemViewModel> ChecklistItems { get; } = new();

    public StrategyPickerViewModel(
        IReadOnlyList<Strategy> activeStrategies,
        Func<int, IReadOnlyList<ChecklistItem>> loadItems)
    {
        ArgumentNullException.ThrowIfNull(activeStrategies);
        ArgumentNullException.ThrowIfNull(loadItems);
        _loadItems = loadItems;

        // The selection is set on the backing field, so no change handler runs at construction and
        // the checklist starts empty.
        AvailableStrategies.Add(NoStrategy);
        foreach (var s in activeStrategies)
            AvailableStrategies.Add(s);

        // Default to "No strategy".
        _selectedStrategy = NoStrategy;
    }

    public bool HasStrategy => SelectedStrategy is not null && !IsNone(SelectedStrategy);

    /// <summary>
    /// Both the sentinel and a null pick yield null rather than 0.
    /// </summary>
    public int? SelectedStrategyId => HasStrategy ? SelectedStrategy!.Id : null;

    /// <summary>
    /// Every checklist item with its met state. Both met and unmet items are returned
    /// so the ratio reflects the real denominator.
    /// </summary>
    public IReadOnlyList<(int ChecklistItemId, bool IsMet)> ChecklistResults
        => ChecklistItems
            .Select(item => (item.Id, item.IsChecked))
            .ToList();

    /// <summary>
    /// The sentinel is recognised by Id 0, so any strategy with Id 0 is treated as no strategy.
    /// </summary>
    private static bool IsNone(Strategy strategy) => strategy.Id == NoStrategy.Id;

    /// <summary>
    /// Rebuilds <c>AvailableStrategies</c> from a fresh master list (e.g. after a manager
    /// edit / archive / delete) while preserving the picked strategy where possible —
    /// an archived picked strategy stays visible.
    /// </summary>
    public void SyncAvailableStrategies(IReadOnlyList<Strategy> allStrategies)
    {
        ArgumentNullException.ThrowIfNull(allStrategies);

        // Read before the list is rebuilt, because the selection is replaced below.
        var pickedId = SelectedStrategyId;
        // Preserve checklist progress: re-selecting rebuilds the items, so re-apply
        // checked state for items that still exist.
        var checkedStates = ChecklistItems.ToDictionary(item => item.Id, item => item.IsChecked);

        AvailableStrategies.Clear();
        AvailableStrategies.Add(NoStrategy);
        // Only non-archived strategies from the fresh list are offered.
        foreach (var strategy in allStrategies.Where(strategy => !strategy.IsArchived))
            AvailableStrategies.Add(strategy);

        if (pickedId is not int id)
        {
            SelectedStrategy = NoStrategy;
            return;
        }

        // The lookup uses the fresh list, not AvailableStrategies, so an archived pick is still
        // found; no match means it no longer exists.
        var picked = allStrategies.FirstOrDefault(strategy => strategy.Id == id);
        if (picked is null)
        {
            SelectedStrategy = NoStrategy;
            return;
        }

        // An archived pick is appended after the active ones.
        if (picked.IsArchived)
            AvailableStrategies.Add(picked);

        // Force OnSelectedStrategyChanged to rebuild checklist items even if the object
        // (and thus its Id/Name) is unchanged.
        SelectedStrategy = null;
        SelectedStrategy = picked;

        // Items whose ids are new stay unchecked; saved states for ids that no longer exist are
        // dropped.
        foreach (var item in ChecklistItems)
        {
            if (checkedStates.TryGetValue(item.Id, out var isChecked))
                item.IsChecked = isChecked;
        }
    }

    /// <summary>
    /// Resets strategy + checklist selection to "No strategy".
    /// </summary>
    public void ClearSelection() => SelectedStrategy = NoStrategy;

    /// <summary>
    /// Loads an existing trade's snapshot for editing. A strategy that is not among the
    /// available ones (e.g. archived) is added so it stays selectable.
    /// </summary>
    public void LoadForEdit(Strategy? strategy, IReadOnlyList<ChecklistResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);

        // The strategy is matched by Id, and a missing one is appended at the end.
        if (strategy is not null
            && AvailableStrategies.All(s => s.Id != strategy.Id))
            AvailableStrategies.Add(strategy);

        // Reassigning the instance already selected raises no change, so the existing items are
        // kept and only the states below are applied.
        SelectedStrategy = strategy ?? NoStrategy;

        // ToDictionary throws if the results repeat a ChecklistItemId.
        var checkedStates = results.ToDictionary(r => r.ChecklistItemId, r => r.IsMet);
        foreach (var item in ChecklistItems)
        {
            if (checkedStates.TryGetValue(item.Id, out var isMet))
                item.IsChecked = isMet;
        }
    }

    partial void OnSelectedStrategyChanged(Strategy? value)
    {
        ChecklistItems.Clear();

        // Both null, used by the forced rebuild in SyncAvailableStrategies, and the sentinel leave
        // the checklist empty.
        if (value is null || IsNone(value))
            return;

        var items = _loadItems(value.Id);
        // Each item starts in the state ChecklistItemViewModel gives it; callers reapply saved
        // ticks afterwards.
        foreach (var item in items)
            ChecklistItems.Add(new ChecklistItemViewModel(item));
    }
}
