/*
 * Wraps one tag as a selectable option. Every change of IsSelected passes the tag's id and its new
 * state to the callback given at construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

public sealed partial class ConfluenceTagOptionViewModel : ObservableObject
{
    private readonly Action<int, bool> _onToggle;

    [ObservableProperty]
    private bool _isSelected;

    public ConfluenceTagOptionViewModel(Tag tag, bool isSelected, Action<int, bool> onToggle)
    {
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(onToggle);
        Tag = tag;
        // The starting state is set through the field, so it does not fire the callback.
        _isSelected = isSelected;
        _onToggle = onToggle;
    }

    public Tag Tag { get; }

    public int Id => Tag.Id;

    public string Name => Tag.Name;

    partial void OnIsSelectedChanged(bool value) => _onToggle(Id, value);
}
