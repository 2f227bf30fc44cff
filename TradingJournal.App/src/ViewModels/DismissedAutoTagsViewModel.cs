/*
 * Lists the dismissed automatic tag results of one account and lets each be restored. The list
 * view model reads the rows from AutoTagResultRepository and gives each row a restore callback and
 * a write check. A row's Restore undoes the dismissal in the repository, then re-evaluates that
 * trade through AutoTagService, then calls back. The callback reloads the list and then the
 * caller's trades. Writing is governed by a JournalWriteGate, which is either passed in or fixed
 * from canWriteJournal.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Tagging;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

public sealed partial class DismissedAutoTagsViewModel : ObservableObject
{
    private readonly int _accountId;
    private readonly AutoTagResultRepository _results;
    private readonly AutoTagService _autoTagService;
    /// <summary>
    /// Optional mapping from a tag rule id and its stored name to the name shown; it is passed on
    /// to each row.
    /// </summary>
    private readonly Func<int, string, string>? _displayName;
    private readonly Action _reloadTrades;
    private readonly JournalWriteGate _gate;

    public DismissedAutoTagsViewModel(
        int accountId,
        AutoTagResultRepository results,
        AutoTagService autoTagService,
        Action reloadTrades,
        Func<int, string, string>? displayName = null,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(autoTagService);
        ArgumentNullException.ThrowIfNull(reloadTrades);
        _displayName = displayName;
        _accountId = accountId;
        _results = results;
        _autoTagService = autoTagService;
        _reloadTrades = reloadTrades;
        // Without a gate, a fixed gate built from canWriteJournal stands in, so CanStartWrite
        // never changes.
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        // The static callback gets the view model as its argument instead of capturing it, and
        // raises CanWriteJournal whenever the gate reports a change.
        _gate.Watch<DismissedAutoTagsViewModel>(this,
            static viewModel => viewModel.OnPropertyChanged(nameof(CanWriteJournal)));
        // Loading in the constructor means Items and HasItems are already filled when the dialog
        // binds to them.
        Reload();
    }

    public bool CanWriteJournal => _gate.CanStartWrite;

    public ObservableCollection<DismissedAutoTagListItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private bool _hasItems;

    /// <summary>
    /// Re-reads the dismissed results from the DB into <see cref="Items"/>; the dialog calls it
    /// when it opens. Mirrors <see cref="DismissedViolationsViewModel"/>.
    /// </summary>
    internal void Reload()
    {
        Items.Clear();
        // Each row receives a lambda that reads the gate when Restore runs, not a value copied at
        // build time. A row therefore respects a gate that closes after the list was loaded.
        foreach (var row in _results.GetAllDismissed(_accountId))
            Items.Add(new DismissedAutoTagListItemViewModel(row, _results, _autoTagService, OnRestored,
                _displayName, () => _gate.CanStartWrite));

        HasItems = Items.Count > 0;
    }

    /// <summary>
    /// The list is reloaded before the trades so the dialog reflects the repository state that the
    /// trade reload will also see.
    /// </summary>
    private void OnRestored()
    {
        Reload();
        _reloadTrades();
    }
}

public sealed partial class DismissedAutoTagListItemViewModel
{
    private readonly AutoTagResultRepository _results;
    private readonly AutoTagService _autoTagService;
    private readonly Action _onRestored;
    private readonly Func<bool> _canWrite;

    public DismissedAutoTagListItemViewModel(
        DismissedAutoTagResult result,
        AutoTagResultRepository results,
        AutoTagService autoTagService,
        Action onRestored,
        Func<int, string, string>? displayName = null,
        Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(autoTagService);
        ArgumentNullException.ThrowIfNull(onRestored);
        _results = results;
        _autoTagService = autoTagService;
        _onRestored = onRestored;
        // With no check supplied, Restore is always allowed.
        _canWrite = canWrite ?? (() => true);

        Id = result.Id;
        TradeId = result.TradeId;
        // Falls back to the stored rule name when no mapper is given or the mapper returns null.
        RuleName = displayName?.Invoke(result.TagRuleId, result.RuleName) ?? result.RuleName;
        DetailSummary = TagRuleResultDetailFormatter.Format(result.Detail);
        // The timestamp is shown in local time as year-month-day hour:minute, formatted with
        // invariant culture so the pattern does not vary with the user's locale.
        DismissedAt = result.DismissedAt.LocalDateTime.ToString(
            "yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture);
        TradingDay = result.TradingDay;
        InstrumentSymbol = result.InstrumentSymbol;
        // Every direction other than Long is labelled Short.
        DirectionText = result.Direction == Core.Domain.TradeDirection.Long
            ? Strings.DirectionLong
            : Strings.DirectionShort;
    }

    public int Id { get; }
    public int TradeId { get; }
    public string RuleName { get; }
    public string DetailSummary { get; }
    public string DismissedAt { get; }
    public string TradingDay { get; }
    public string InstrumentSymbol { get; }
    public string DirectionText { get; }

    [RelayCommand]
    private void Restore()
    {
        // A refused write returns silently and leaves the row in place. Otherwise the order is
        // restore, then re-evaluate the trade so its tags reflect the restored result, then let
        // the parent reload.
        if (!_canWrite()) return;
        _results.Restore(Id);
        _autoTagService.EvaluateSingle(TradeId);
        _onRestored();
    }
}
