/*
 * Lists the active rule violations of one trade, rebuilt from the repository when built and after
 * every dismissal. Each row gets the repository, the dismissal callback and a check of the write
 * gate made at call time. After a dismissal this list reloads first and then the owner's trade
 * list is reloaded. Without a gate, a fixed one is made from canWriteJournal.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Licensing;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>Violation evidence for one trade.</summary>
public sealed partial class TradeViolationsViewModel : ObservableObject
{
    private readonly int _tradeId;
    private readonly RuleViolationRepository _violations;
    private readonly Action _reloadTrades;
    private readonly JournalWriteGate _gate;

    /// <summary>Journal write access; false disables dismissal.</summary>
    public bool CanWriteJournal => _gate.CanStartWrite;

    [ObservableProperty]
    private bool _hasItems;

    public ObservableCollection<ViolationListItemViewModel> Items { get; } = new();

    public TradeViolationsViewModel(
        int tradeId,
        RuleViolationRepository violations,
        Action reloadTrades,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(reloadTrades);
        _tradeId = tradeId;
        _violations = violations;
        _reloadTrades = reloadTrades;
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        // Hands the gate this instance and a handler that raises a change of CanWriteJournal.
        _gate.Watch(this, viewModel => viewModel.OnPropertyChanged(nameof(CanWriteJournal)));
        Reload();
    }

    internal void Reload()
    {
        // Clears before refilling so a reload never duplicates rows; HasItems follows the new
        // count.
        Items.Clear();
        foreach (var violation in _violations.GetActiveByTradeId(_tradeId))
        {
            Items.Add(new ViolationListItemViewModel(
                violation,
                _violations,
                OnDismissed,
                () => _gate.CanStartWrite));
        }

        HasItems = Items.Count > 0;
    }

    private void OnDismissed()
    {
        Reload();
        _reloadTrades();
    }
}
