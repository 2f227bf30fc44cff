/*
 * Defines the option records for the period pickers and the selectable anchor item.
 * PeriodAnchorViewModel keeps one anchor's IsSelected flag in step with a selection held by its
 * owner. A change coming from the view goes out through the select callback. Tell lets the owner
 * set the flag without that callback firing back, and an attempt to clear the flag is undone.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>An option of the period-kind picker: <see cref="PeriodKind"/> + UI label.</summary>
public sealed record PeriodKindOption(PeriodKind Kind, string Label);

/// <summary>An option of the month picker: 1–12 + month-name label.</summary>
public sealed record MonthOption(int Number, string Label);

/// <summary>
/// Selectable item of the anchor picker: an anchor option (<see cref="PeriodAnchor"/> +
/// label) with a selection flag and availability. A custom list of RadioButtons instead of a
/// SelectingItemsControl holding a custom model: RadioButton is the idiomatic single-selection
/// UI element. Selection is driven by the view model (<see cref="PeriodFilterViewModel"/>
/// holds the anchor and tells the options), so the logic is testable without a visual tree.
/// </summary>
public sealed partial class PeriodAnchorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Owner's callback. It is invoked only when this item becomes selected through a change that
    /// did not come from Tell.
    /// </summary>
    private readonly Action<PeriodAnchor> _select;
    /// <summary>
    /// True only while Tell is assigning IsSelected, so OnIsSelectedChanged ignores that
    /// assignment.
    /// </summary>
    private bool _telling;

    public PeriodAnchorViewModel(PeriodAnchor anchor, string label, Action<PeriodAnchor> select)
    {
        ArgumentNullException.ThrowIfNull(select);

        Anchor = anchor;
        Label = label;
        _select = select;
    }

    public PeriodAnchor Anchor { get; }
    public string Label { get; }

    /// <summary>Whether this anchor is the selected one.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>
    /// Updates the flag without the reverse <c>PeriodFilterViewModel.SelectAnchor</c>
    /// call (re-entrant selection via the IsChecked binding).
    /// </summary>
    internal void Tell(bool selected)
    {
        // The flag must be raised before the assignment, because the generated IsSelected setter
        // calls OnIsSelectedChanged synchronously.
        _telling = true;
        IsSelected = selected;
        _telling = false;
    }

    /// <summary>
    /// The generated setter calls this hook only when the value actually changes, so assigning the
    /// same value again does nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (_telling)
        {
            return;
        }

        // The selection cannot be cleared without pointing at another one.
        if (!value)
        {
            // Reverts to true through Tell, so the owner is not notified. For example, a binding
            // writing false to the selected item leaves it selected.
            Tell(selected: true);
            return;
        }

        // The owner is expected to answer by calling Tell on every option, including this one;
        // because of the _telling guard, that reply does not loop back here.
        _select(Anchor);
    }
}
