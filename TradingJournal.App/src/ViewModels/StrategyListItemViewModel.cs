/*
 * Wraps one domain Strategy as a row in the strategies list and exposes its fields read-only for
 * binding. The Select command only passes the row to the owner's callback, which decides
 * selection; the row itself never changes IsSelected.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Domain;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Row item in the Strategies list.
/// </summary>
public sealed partial class StrategyListItemViewModel : ObservableObject
{
    private readonly Action<StrategyListItemViewModel> _onSelected;

    public StrategyListItemViewModel(Strategy strategy, Action<StrategyListItemViewModel> onSelected)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(onSelected);
        Strategy = strategy;
        _onSelected = onSelected;
    }

    /// <summary>Underlying domain strategy.</summary>
    public Strategy Strategy { get; }

    public int Id => Strategy.Id;
    public string Name => Strategy.Name;
    public string? Description => Strategy.Description;
    /// <summary>
    /// A description made only of whitespace counts as absent.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool IsArchived => Strategy.IsArchived;

    /// <summary>
    /// Active strategies get an empty label rather than null.
    /// </summary>
    public string ArchivedLabel => IsArchived ? Strings.LabelArchived : string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    [RelayCommand]
    private void Select() => _onSelected(this);
}
