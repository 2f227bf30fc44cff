/*
 * Lets the user pick a source and a target account, shows what the source holds as checkable
 * categories, and runs the copy through AccountCopyService. Setting SelectedSource drives
 * everything. Its change handler rebuilds the target list, which may keep or clear SelectedTarget,
 * and then rebuilds the trade and reference grids from the service's inventory. Every grid row is
 * handed RefreshEnabling, so any check change re-raises the computed gates. Copy turns the current
 * checks into AccountCopyOptions, stores the result in Outcome and raises CloseRequested. Cancel
 * raises the same event and leaves Outcome null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

// A copy between two accounts. Picks the two endpoints (source / target, the source excluded
// from the target picker), chooses what to keep — trades plus any or all of the strategies /
// tags / discipline rules / auto-tag rules — then runs AccountCopyService and hands the outcome
// back.
public sealed partial class AccountCopyDialogViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the inventory, trade counts, trade-day range and the copy itself.
    /// </summary>
    private readonly AccountCopyService _copy;
    /// <summary>
    /// Used as is when there is no source; otherwise the source resolves its own trading-day rules
    /// against these.
    /// </summary>
    private readonly TradingDayRules _globalRules;
    /// <summary>
    /// Polled only inside Copy, when the copy is attempted; with no delegate supplied, writing is
    /// always allowed.
    /// </summary>
    private readonly Func<bool> _canWrite;

    public AccountCopyDialogViewModel(
        IReadOnlyList<Account> accounts,
        int initialSourceId,
        AccountCopyService copy,
        TradingDayRules globalRules,
        Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(copy);
        ArgumentNullException.ThrowIfNull(globalRules);

        _copy = copy;
        _globalRules = globalRules;
        _canWrite = canWrite ?? (() => true);

        // Sources must be filled before SelectedSource is set below, because its change handler
        // builds Targets from Sources.
        foreach (var account in accounts)
            Sources.Add(account);

        // The workbench's own account when one is selected — the reason this dialog exists — else
        // the first account.
        SelectedSource = Sources.FirstOrDefault(a => a.Id == initialSourceId) ?? Sources.FirstOrDefault();
    }

    public ObservableCollection<Account> Sources { get; } = new();
    public ObservableCollection<Account> Targets { get; } = new();

    // Raised after a successful copy; the dialog closes itself on this signal so the ViewModel
    // stays UI-agnostic and is exercised without a Window.
    public event EventHandler? CloseRequested;

    // The result the caller reads after the copy lands; null until then.
    public AccountCopyOutcome? Outcome { get; private set; }

    // An account cannot be copied into itself. The target list never holds the source, so the
    // two ends always form a valid pair once a target is picked.
    partial void OnSelectedSourceChanged(Account? value)
    {
        FormError = null;
        // Targets are refreshed first so SelectedTarget is already kept or cleared before the
        // grids are built for the pair; RefreshEnabling runs last so the gates read the new rows.
        RefreshTargets();
        BuildCategories(value);
        RefreshEnabling();
    }

    partial void OnSelectedTargetChanged(Account? value)
    {
        FormError = null;
        // Nothing to materialise without a target; the grid stays in its honest one-column
        // shape either way, but the trade column's selection is meaningless without an end.
        BuildReferenceCategories(SelectedSource, value);
        // A straddling pair unchecks trades, for example a USD source with a EUR target; switching
        // back to a matching target does not re-check them.
        if (!CanCopyTrades)
            Trades.IsChecked = false;
        RefreshEnabling();
    }

    // Every selectable account, as supplied by the caller.
    [ObservableProperty]
    private Account? _selectedSource;

    [ObservableProperty]
    private Account? _selectedTarget;

    /// <summary>
    /// Set only after a failed copy; any change of source or target clears it.
    /// </summary>
    [ObservableProperty]
    private string? _formError;

    // The data-grid rows below. All are built per source account so a source change rebuilds
    // the whole grid against the new source's data.
    [ObservableProperty]
    private CopyTradesViewModel _trades = null!;

    [ObservableProperty]
    private CopyCategoryViewModel _strategies = null!;

    [ObservableProperty]
    private CopyCategoryViewModel _tags = null!;

    [ObservableProperty]
    private CopyCategoryViewModel _disciplineRules = null!;

    [ObservableProperty]
    private CopyCategoryViewModel _autoTagRules = null!;

    // TRUE once a target is selected. Until there is a target the reference sections show
    // their source's counts but cannot be selected.
    private bool _hasTarget;

    // Trades are the one cross-currency-blocked category, so they can only be copied when the
    // ends do not straddle a currency. Derived straight off the endpoints.
    public bool CanCopyTrades => Trades.IsAvailable && SelectedTarget is not null && !CurrenciesDiffer;

    /// <summary>
    /// Compared ordinally, so currency codes must match exactly, case included; false while either
    /// end is missing.
    /// </summary>
    private bool CurrenciesDiffer =>
        SelectedSource is { } source && SelectedTarget is { } target &&
        !string.Equals(source.Currency, target.Currency, StringComparison.Ordinal);

    // The "cannot copy" surface: null when there is no straddle, otherwise a
    // sentence that names the straddle. Single owner of the wording.
    public string? CurrencyBlockedHint
    {
        get
        {
            if (!CurrenciesDiffer)
                return null;

            return Strings.Format(
                Strings.HintCopyCurrencyBlocked,
                SelectedSource!.Currency, SelectedTarget!.Currency);
        }
    }

    public bool HasCurrencyBlock => CurrencyBlockedHint is not null;

    // A target chosen, AND the selection actually keeps something — a copy with no target,
    // or an empty options bag, is just a button that does nothing.
    public bool CanCopy => SelectedTarget is not null && !BuildOptions().IsEmpty;

    // Rebuild the source-dependent grids for the newly-selected source.
    private void BuildCategories(Account? source)
    {
        // Queried with a null target because only the trade and instrument figures are read here;
        // the reference categories query again with the target. With no source the empty inventory
        // still gives every grid something to bind.
        var inventory = source is null ? AccountCopyInventory.Empty : _copy.Inventory(source.Id, null);
        var resolvedRules = source?.ResolveTradingDayRules(_globalRules)
            ?? _globalRules;

        var totalTrades = inventory.Trades;

        // One row per instrument, labelled with its symbol and trade count, with the symbol passed
        // as shortLabel.
        var instrumentRows = new List<CopyItemViewModel>();
        instrumentRows.AddRange(inventory.Instruments.Select(instrument =>
            new CopyItemViewModel(
                instrument.Id,
                Strings.Format(Strings.LabelCopyInstrument, instrument.Symbol, instrument.Trades),
                isSelected: false,
                shortLabel: instrument.Symbol)));

        // The counting callback captures this source, so counts always query the account the grid
        // was built for; with no source it reports zero and the day range is (null, null).
        Trades = new CopyTradesViewModel(
            totalTrades,
            instrumentRows,
            resolvedRules,
            source is null ? (null, null) : _copy.TradeDays(source.Id),
            selection => source is null ? 0 : _copy.CountTrades(source.Id, selection),
            RefreshEnabling);
        BuildReferenceCategories(source, SelectedTarget);
    }

    // The four reference categories, rebuilt for the current source/target pair from the
    // inventory the copy service reports for that pair. Tag and auto-tag rule labels go through
    // SeededTypeNames so seeded rule types show their seeded names.
    private void BuildReferenceCategories(Account? source, Account? target)
    {
        var inventory = source is null ? AccountCopyInventory.Empty : _copy.Inventory(source.Id, target?.Id);
        // Must be set before the Category calls below, which pass _hasTarget to each new category.
        _hasTarget = target is not null;

        // Each rebuild replaces all four categories with new objects, so reference checks made
        // before a target change are discarded.
        Strategies = Category(
            Strings.LabelCopyStrategies, Strings.LabelCopyStrategiesPartial,
            [
                new CopySectionViewModel(null, [.. inventory.Strategies.Select(s =>
                    new CopyItemViewModel(s.Id, s.Name, isSelected: false))]),
            ]);

        // Tags nest under their group — one section per group.
        Tags = Category(
            Strings.LabelCopyTags, Strings.LabelCopyTagsPartial,
            inventory.Tags.GroupBy(tag => tag.GroupCode).Select(group =>
                new CopySectionViewModel(
                    SeededTypeNames.ForGroup(group.Key, group.Key),
                    [.. group.Select(tag => new CopyItemViewModel(
                        tag.Id,
                        tag.AutoTagRuleType is { } type
                            ? SeededTypeNames.For(type, tag.Name)
                            : tag.Name,
                        isSelected: false))]))
                .ToList());

        // Flat categories each present their items as one anonymous {None} section — no header
        // row, the same honest one-line shape "Trades" carries.
        DisciplineRules = Category(
            Strings.LabelCopyDisciplineRules, Strings.LabelCopyDisciplineRulesPartial,
            [
                new CopySectionViewModel(null, [.. inventory.DisciplineRules.Select(r =>
                    new CopyItemViewModel(r.Id, r.Name, isSelected: false))]),
            ]);

        // Unlike tags, every auto-tag rule label goes through SeededTypeNames, not just those that
        // carry a rule type.
        AutoTagRules = Category(
            Strings.LabelCopyAutoTagRules, Strings.LabelCopyAutoTagRulesPartial,
            [
                new CopySectionViewModel(null, [.. inventory.AutoTagRules.Select(r =>
                    new CopyItemViewModel(r.Id, SeededTypeNames.For(r.RuleType, r.Name), isSelected: false))]),
            ]);
    }

    /// <summary>
    /// Shared factory: every category gets the current _hasTarget and RefreshEnabling, so ticking
    /// any row re-raises the copy gates.
    /// </summary>
    private CopyCategoryViewModel Category(
        string allTemplate,
        string partialTemplate,
        IReadOnlyList<CopySectionViewModel> sections)
        => new(allTemplate, partialTemplate, sections, _hasTarget, RefreshEnabling);

    // The copy the current selections add up to — never null, but `IsEmpty` is the caller's
    // answer to "did they choose anything", which disables the button.
    private AccountCopyOptions BuildOptions() => new()
    {
        Trades = Trades.Selection,
        Strategies = Strategies.SelectedIds,
        Tags = Tags.SelectedIds,
        DisciplineRules = DisciplineRules.SelectedIds,
        AutoTagRules = AutoTagRules.SelectedIds,
    };

    // Every account that is not the current source, offered as a copy target. Recomputing this
    // wholesale on every pick keeps the two lists disjoint without any bookkeeping.
    private void RefreshTargets()
    {
        // Only the id is kept, because Clear drops the old account objects from Targets. For
        // example, with accounts A, B and C, source A and target B, switching the source to B
        // removes B and clears the target, while switching it to C keeps B.
        var previous = SelectedTarget?.Id;

        Targets.Clear();
        foreach (var account in Sources.Where(a => a.Id != SelectedSource?.Id))
            Targets.Add(account);

        // Keep the user's pick when it still belongs; otherwise clear it.
        SelectedTarget = Targets.FirstOrDefault(account => account.Id == previous);
    }

    // Every derived-but-bound value that depends on things other than SelectedSource/Target:
    // the currency block and both copy gates move with those selections.
    private void RefreshEnabling()
    {
        // These properties have no backing fields, so bindings re-read them only when told;
        // CanCopy also rebuilds the options on every read.
        OnPropertyChanged(nameof(CanCopyTrades));
        OnPropertyChanged(nameof(CurrencyBlockedHint));
        OnPropertyChanged(nameof(HasCurrencyBlock));
        OnPropertyChanged(nameof(CanCopy));
    }

    [RelayCommand]
    private void Copy()
    {
        // All gates are re-checked here rather than trusted from the button state; a false
        // _canWrite returns silently and leaves FormError and Outcome unchanged.
        if (SelectedSource is not { } source || SelectedTarget is not { } target ||
            !CanCopy || !_canWrite())
        {
            return;
        }

        // Cleared before each attempt so an earlier failure message does not outlive a later
        // success or a different failure.
        FormError = null;
        try
        {
            // Only InvalidOperationException is handled below; any other exception from the
            // service propagates out of the command and the dialog stays open.
            var result = _copy.Copy(source.Id, target.Id, BuildOptions());
            // Close only after the assignment so subscribers reading Outcome during the close
            // see it.
            Outcome = new AccountCopyOutcome(target.Id, target.Name, result);
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (InvalidOperationException)
        {
            // An account changed mid-dialog — surface the straddle, do not block the modal.
            FormError = CurrencyBlockedHint ?? Strings.MessageCopyFailed;
        }
    }

    /// <summary>
    /// Leaves Outcome null, which is how the caller tells a cancel from a finished copy.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
