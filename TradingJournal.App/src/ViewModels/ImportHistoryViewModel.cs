/*
 * Lists the import batches of one account, newest first, each with a Rollback command. The list is
 * rebuilt from the repository on construction, on SetAccount and on Refresh. A rollback deletes the
 * batch's trades, rebuilds the list and raises TradesChanged so the owner can re-evaluate and
 * reload its trades. The write check is made when the command runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Domain;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>The import history of one account (I2): past imports and their rollback.</summary>
public sealed partial class ImportHistoryViewModel : ObservableObject
{
    private readonly ImportBatchRepository _batches;
    private readonly Func<bool> _canWrite;
    private int _accountId;

    public ImportHistoryViewModel(int accountId, ImportBatchRepository batches, Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(batches);
        _accountId = accountId;
        _batches = batches;
        // Without a write check, rolling back is always allowed.
        _canWrite = canWrite ?? (() => true);
        Refresh();
    }

    /// <summary>Raised after a rollback removed trades from the account.</summary>
    public event EventHandler? TradesChanged;

    public ObservableCollection<ImportBatchItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private bool _hasItems;

    /// <summary>Rebinds the history to <paramref name="accountId"/> and reloads it.</summary>
    internal void SetAccount(int accountId)
    {
        _accountId = accountId;
        Refresh();
    }

    /// <summary>Rebuilds the list from the repository.</summary>
    public void Refresh()
    {
        Items.Clear();
        foreach (var batch in _batches.GetAll(_accountId))
            Items.Add(new ImportBatchItemViewModel(batch, Rollback));
        HasItems = Items.Count > 0;
    }

    private void Rollback(int batchId)
    {
        // A closed write gate leaves the batch and the list as they are.
        if (!_canWrite())
            return;
        _batches.Rollback(batchId);
        Refresh();
        TradesChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>One row of the import history: a past import and its Rollback command.</summary>
public sealed partial class ImportBatchItemViewModel
{
    private readonly Action<int> _rollback;

    public ImportBatchItemViewModel(ImportBatch batch, Action<int> rollback)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(rollback);
        _rollback = rollback;
        Id = batch.Id;
        FileName = batch.FileName;
        // Local time, invariant digits, as the other timestamp columns show them.
        ImportedAtText = batch.ImportedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        TradeCount = batch.RowsImported;
        WarningsCount = batch.RowsSkipped;
        Status = batch.Status;
    }

    public int Id { get; }

    public string FileName { get; }

    public string ImportedAtText { get; }

    /// <summary>Trades the import wrote.</summary>
    public int TradeCount { get; }

    /// <summary>Rows the import skipped.</summary>
    public int WarningsCount { get; }

    /// <summary>The stored status ("ok", "partial", "rolled_back").</summary>
    public string Status { get; }

    /// <summary>A batch already rolled back has nothing left to undo.</summary>
    public bool CanRollback => Status != "rolled_back";

    [RelayCommand]
    private void Rollback() => _rollback(Id);
}
