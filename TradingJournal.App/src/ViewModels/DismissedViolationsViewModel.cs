/*
 * Holds the dismissed rule violations of one account for the dismissed-violations dialog and lets
 * each be restored. The list view model loads rows from RuleViolationRepository. Each row gets the
 * repository, DisciplineService, the parent's OnRestored callback and a live write check against
 * the JournalWriteGate. Restoring a row writes to the repository and re-runs discipline evaluation
 * for that trade. It then reloads this list and the caller's trades, in that order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Discipline;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Holds the list state of the dismissed-violations dialog.
/// </summary>
public sealed partial class DismissedViolationsViewModel : ObservableObject
{
    private readonly int _accountId;
    private readonly RuleViolationRepository _violations;
    private readonly DisciplineService _disciplineService;
    private readonly Action _reloadTrades;
    private readonly JournalWriteGate _gate;

    public DismissedViolationsViewModel(
        int accountId,
        RuleViolationRepository violations,
        DisciplineService disciplineService,
        Action reloadTrades,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(disciplineService);
        ArgumentNullException.ThrowIfNull(reloadTrades);
        _accountId = accountId;
        _violations = violations;
        _disciplineService = disciplineService;
        _reloadTrades = reloadTrades;
        // A passed gate wins over canWriteJournal; the flag only matters when no gate is supplied.
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        // Raises CanWriteJournal whenever the gate reports a change, so bound restore buttons
        // follow it without a reload.
        _gate.Watch<DismissedViolationsViewModel>(this,
            static viewModel => viewModel.OnPropertyChanged(nameof(CanWriteJournal)));
        Reload();
    }

    public bool CanWriteJournal => _gate.CanStartWrite;

    public ObservableCollection<DismissedViolationListItemViewModel> Items { get; } = new();

    [ObservableProperty]
    private bool _hasItems;

    /// <summary>
    /// Re-reads the dismissed violations from the DB into <see cref="Items"/>;
    /// the dialog calls it when it opens.
    /// </summary>
    internal void Reload()
    {
        Items.Clear();
        // Rows are rebuilt rather than updated. Any row view model held from an earlier load is
        // dropped, together with its command.
        foreach (var row in _violations.GetAllDismissed(_accountId))
            Items.Add(new DismissedViolationListItemViewModel(
                row,
                _violations,
                _disciplineService,
                OnRestored,
                () => _gate.CanStartWrite));

        // Set after the loop, so the empty-state binding changes once per reload rather than once
        // per row.
        HasItems = Items.Count > 0;
    }

    /// <summary>
    /// Shared by every row as its restore callback. The dialog list is refreshed first, then the
    /// host reloads its trades so discipline figures elsewhere pick up the re-evaluated violation.
    /// </summary>
    private void OnRestored()
    {
        Reload();
        _reloadTrades();
    }
}

/// <summary>
/// One row of the dismissed-violations dialog: a dismissed rule violation plus the restore
/// command. Restoring re-runs EvaluateSingle for the violation's trade.
/// </summary>
public sealed partial class DismissedViolationListItemViewModel
{
    private readonly RuleViolationRepository _violations;
    private readonly DisciplineService _disciplineService;
    private readonly Action _onRestored;
    private readonly Func<bool> _canWrite;

    public DismissedViolationListItemViewModel(
        DismissedViolation violation,
        RuleViolationRepository violations,
        DisciplineService disciplineService,
        Action onRestored,
        Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(violation);
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(disciplineService);
        ArgumentNullException.ThrowIfNull(onRestored);
        _violations = violations;
        _disciplineService = disciplineService;
        _onRestored = onRestored;
        // With no check supplied, Restore is always allowed.
        _canWrite = canWrite ?? (() => true);

        Id = violation.Id;
        TradeId = violation.TradeId;
        RuleName = violation.RuleName;
        Severity = violation.Severity;
        // The detail is formatted once here. DetailSummary is a fixed string for the row's
        // lifetime.
        DetailSummary = ViolationDetailFormatter.Format(violation.Detail);
        // The timestamp is shown in local time as year-month-day hour:minute with invariant
        // culture, the same format as the dismissed auto-tag rows.
        DismissedAt = violation.DismissedAt.LocalDateTime.ToString(
            "yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture);
        TradingDay = violation.TradingDay;
        InstrumentSymbol = violation.InstrumentSymbol;
        // Every direction other than Long is shown as Short.
        DirectionText = violation.Direction == Core.Domain.TradeDirection.Long
            ? Strings.DirectionLong
            : Strings.DirectionShort;
    }

    public int Id { get; }

    public int TradeId { get; }

    public string RuleName { get; }

    public string Severity { get; }

    /// <summary>
    /// Both flags match the lowercase token exactly. A severity such as "info" or any other value
    /// leaves both false.
    /// </summary>
    public bool IsWarning => Severity == "warning";

    public bool IsCritical => Severity == "critical";

    public string DetailSummary { get; }

    public string DismissedAt { get; }

    public string TradingDay { get; }

    public string InstrumentSymbol { get; }

    public string DirectionText { get; }

    [RelayCommand]
    private void Restore()
    {
        // When writing is not allowed, the command does nothing and the row stays listed.
        // Otherwise the violation is restored before the trade is re-evaluated, so the evaluation
        // runs against the restored state, and only then does the parent reload.
        if (!_canWrite()) return;
        _violations.Restore(Id);
        _disciplineService.EvaluateSingle(TradeId);
        _onRestored();
    }
}
