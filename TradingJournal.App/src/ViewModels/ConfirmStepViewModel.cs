/*
 * Drives the last wizard step. Populate loads the validated row count and parse errors for the
 * summary. RunAsync commits the file off the UI thread, then runs discipline and auto-tag
 * evaluation over the trades the commit created. RequestClose lets the host close the wizard once
 * IsComplete is set. IsImporting and IsComplete together decide which button shows, so a failed
 * run makes the import button available again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Import;

namespace TradingJournal.App.ViewModels;

public sealed partial class ConfirmStepViewModel : ObservableObject
{
    public ConfirmStepViewModel()
    {
    }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowImportButton))] private bool _isImporting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowImportButton)), NotifyPropertyChangedFor(nameof(ShowCloseButton))]
    private bool _isComplete;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private int _rowsImported;

    private int _validCount;
    private IReadOnlyList<ParseError> _errors = [];

    /// <summary>
    /// Hidden while a run is in progress and after a successful run. After a caught exception
    /// IsImporting returns to false while IsComplete stays false, so the button shows again for a
    /// retry.
    /// </summary>
    public bool ShowImportButton => !IsImporting && !IsComplete;
    public bool ShowCloseButton => IsComplete;
    public string Summary => Plural.ImportSummary(_validCount) + ImportErrorSummary.BuildSkippedClause(_errors) + ".";

    public event EventHandler? CloseRequested;

    public void Populate(ImportValidationResult result)
    {
        _validCount = result.ValidCount;
        _errors = result.Errors;
        IsComplete = false;
        StatusMessage = string.Empty;
        RowsImported = 0;
        // Summary is computed from plain fields rather than observable properties, so it needs
        // this explicit notice to refresh.
        OnPropertyChanged(nameof(Summary));
    }

    public async Task RunAsync(ImportOrchestrator orchestrator, string filePath, ImportProfile profile,
        int accountId, TradingDayRules rules, DisciplineService disciplineService, AutoTagService autoTagService)
    {
        IsImporting = true;
        StatusMessage = Strings.WizardImporting;
        try
        {
            ImportBatchResult result = await Task.Run(() =>
            {
                ImportBatchResult r = orchestrator.Commit(filePath, profile, accountId, rules);
                // Both evaluations run after Commit and in this order, because they work on the
                // new trade ids that Commit returns.
                disciplineService.EvaluateBatch(accountId, r.NewTradeIds);
                autoTagService.EvaluateBatch(accountId, r.NewTradeIds);
                return r;
            });
            RowsImported = result.RowsImported;
            string skipped = ImportErrorSummary.BuildSkippedClause(result.Errors);
            // Any error other than an invalid timestamp or a duplicate row selects the partial
            // message. A run whose only errors are of those two kinds still reports as complete.
            bool partial = result.Errors.Any(e => e.Reason is not ParseErrorReason.InvalidTimestamp and not ParseErrorReason.Duplicate);
            StatusMessage = partial
                ? Plural.ImportPartial(result.RowsImported) + skipped + "."
                : Plural.ImportComplete(result.RowsImported) + skipped + ".";
            IsComplete = true;
        }
        catch (CurrencyMismatchException ex)
        {
            StatusMessage = ValidationStepViewModel.Describe(ex.Currency);
            IsComplete = false;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            IsComplete = false;
        }
        finally
        {
            IsImporting = false;
        }
    }

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
