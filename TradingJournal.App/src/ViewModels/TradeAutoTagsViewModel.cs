/*
 * Shows the active automatic tags for one trade, with each tag able to dismiss itself. After a
 * dismissal the list is rebuilt from the repository, and the owner's reloadTrades callback
 * refreshes the trade list. Permission to write comes from a journal write gate, and
 * CanWriteJournal raises change notifications whenever the gate reports a change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Licensing;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

public sealed partial class TradeAutoTagsViewModel : ObservableObject
{
    private readonly Func<int, string, string>? _displayName;
    private readonly int _tradeId;
    private readonly AutoTagResultRepository _results;
    private readonly Action _reloadTrades;
    private readonly JournalWriteGate _gate;

    public ObservableCollection<AutoTagListItemViewModel> Items { get; } = [];

    [ObservableProperty]
    private bool _hasItems;

    public TradeAutoTagsViewModel(
        int tradeId,
        AutoTagResultRepository results,
        Action reloadTrades,
        Func<int, string, string>? displayName = null,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(reloadTrades);
        _tradeId = tradeId;
        _results = results;
        _reloadTrades = reloadTrades;
        _displayName = displayName;
        // When a gate is supplied it takes precedence, and canWriteJournal is ignored.
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        _gate.Watch(this, viewModel => viewModel.OnPropertyChanged(nameof(CanWriteJournal)));
        Reload();
    }

    public bool CanWriteJournal => _gate.CanStartWrite;

    internal void Reload()
    {
        Items.Clear();
        foreach (var result in _results.GetActiveByTradeId(_tradeId))
            Items.Add(new AutoTagListItemViewModel(result, _results, OnDismissed, _displayName, () => _gate.CanStartWrite));

        // This is set only after the rebuild, so it matches the final count.
        HasItems = Items.Count > 0;
    }

    private void OnDismissed()
    {
        // The local list is refreshed first, then the owner reloads the trades.
        Reload();
        _reloadTrades();
    }
}
