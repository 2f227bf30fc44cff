/*
 * Models what can be chosen for a copy. CopyItemViewModel is one choosable entry, and
 * CopySectionViewModel groups entries under an optional header. CopyCategoryViewModel flattens its
 * sections into one item list and keeps a tri-state header in step with those items. A change to
 * an item recomputes the header, and a change to the header pushes one value to every item. The
 * _syncing flag stops each side from echoing back into the other, and Announce then refreshes the
 * derived properties and calls the owner's callback once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

public sealed partial class CopyItemViewModel : ObservableObject
{
    public CopyItemViewModel(int id, string label, bool isSelected = false, string? shortLabel = null)
    {
        Id = id;
        Label = label;
        ShortLabel = shortLabel ?? label;
        _isSelected = isSelected;
    }

    public int Id { get; }
    public string Label { get; }
    public string ShortLabel { get; }

    /// <summary>
    /// Set by the owning view model so that a selection change is reported upward; when it is null
    /// the change reaches no one.
    /// </summary>
    internal Action? Changed { get; set; }

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value) => Changed?.Invoke();
}

public sealed class CopySectionViewModel
{
    public CopySectionViewModel(string? header, IReadOnlyList<CopyItemViewModel> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Header = header;
        Items = items;
    }

    public string? Header { get; }

    public bool HasHeader => Header is not null;

    public IReadOnlyList<CopyItemViewModel> Items { get; }
}

public sealed partial class CopyCategoryViewModel : ObservableObject
{
    private readonly string _allTemplate;
    private readonly string _partialTemplate;
    private readonly Action _onChanged;
    private readonly bool _hasTarget;

    // True while the selection is being pushed wholesale from the header, so the per-item
    // changes it causes do not each announce themselves halfway through.
    private bool _syncing;

    public CopyCategoryViewModel(string allTemplate, string partialTemplate,
        IReadOnlyList<CopySectionViewModel> sections, bool hasTarget, Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(onChanged);
        _allTemplate = allTemplate;
        _partialTemplate = partialTemplate;
        _hasTarget = hasTarget;
        _onChanged = onChanged;
        Sections = sections;
        Items = new NonNotifyingObservableCollection<CopyItemViewModel>(sections.SelectMany(section => section.Items).ToList());
        foreach (CopyItemViewModel item in Items)
        {
            item.Changed = OnItemChanged;
        }

        // A category expands only once someone has chosen what to carry.
        _isChecked = false;
    }

    public IReadOnlyList<CopySectionViewModel> Sections { get; }

    public IReadOnlyList<CopyItemViewModel> Items { get; }

    public int Total => Items.Count;

    public int SelectedCount => Items.Count(item => item.IsSelected);

    public IReadOnlyList<int> SelectedIds
        => new NonNotifyingObservableCollection<int>(Items.Where(item => item.IsSelected).Select(item => item.Id).ToList());

    public bool IsAvailable => _hasTarget && Total > 0;

    /// <summary>
    /// A partly selected category, where IsChecked is null, stays expanded just like a fully
    /// selected one.
    /// </summary>
    public bool IsExpanded => IsAvailable && IsChecked != false;

    /// <summary>
    /// With Total 5, selecting 2 formats the partial template with 2 and 5. Selecting 0 or all 5
    /// both use the all template with 5.
    /// </summary>
    public string Label => SelectedCount == 0 || SelectedCount == Total
        ? Strings.Format(_allTemplate, Total)
        : Strings.Format(_partialTemplate, SelectedCount, Total);

    private void OnItemChanged()
    {
        if (_syncing)
        {
            return;
        }
        _syncing = true;
        // None selected gives false, all selected gives true, and a mix gives null. The flag stops
        // the header handler from pushing this value back to the items.
        IsChecked = SelectedCount == 0 ? false : SelectedCount == Total ? true : null;
        _syncing = false;
        Announce();
    }

    private void Announce()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedIds));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(IsExpanded));
        _onChanged();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanded))]
    private bool? _isChecked;

    partial void OnIsCheckedChanged(bool? value)
    {
        if (_syncing)
        {
            return;
        }
        // The header is all-or-nothing: Copy all checks it, and unchecking it clears everything.
        bool target = value ?? false;
        _syncing = true;
        foreach (CopyItemViewModel item in Items)
        {
            // Each item's change reaches OnItemChanged, which returns early under the flag, so
            // Announce runs once afterwards rather than once per item.
            item.IsSelected = target;
        }
        _syncing = false;
        if (value is null)
        {
            // A click that lands on the indeterminate state is treated as a clear. The items were
            // already deselected above, and this assignment re-enters the handler with false,
            // which then announces.
            IsChecked = false;
        }
        else
        {
            Announce();
        }
    }
}
