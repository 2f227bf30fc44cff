/*
 * Turns closed trades, active rule violations and per-trade checklist counts into the display text
 * and row collections of the discipline section. Refresh stores the inputs and calls Recompute.
 * Recompute asks DisciplineSummaryCalculator for one DisciplineSummary, rebuilds the four
 * breakdown collections from it, and then raises change notifications for every derived property.
 * All computed properties read only the stored summary or the rebuilt collections. They therefore
 * change only through a Refresh.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// View model of the discipline section. It emits already-formatted display strings only, so the
/// XAML carries no formatting logic. It is refreshed from a trade list, the active violations and
/// the checklist item counts per trade.
/// </summary>
public sealed partial class DisciplineViewModel : ObservableObject
{
    /// <summary>
    /// Appended to each metric label, so a row reads as label, dash, value without the XAML adding
    /// the gap.
    /// </summary>
    private const string Separator = " – ";

    /// <summary>
    /// Last inputs given to Refresh, kept so Recompute can rebuild from them. They start empty, so
    /// a binding read before the first Refresh sees no trades.
    /// </summary>
    private IReadOnlyList<Core.Domain.Trade> _closedTrades = Array.Empty<Core.Domain.Trade>();
    private IReadOnlyList<ActiveViolation> _activeViolations = Array.Empty<ActiveViolation>();
    private IReadOnlyDictionary<int, (int Total, int Checked)> _checklistItemCounts =
        new Dictionary<int, (int Total, int Checked)>();
    private IReadOnlyDictionary<int, string> _strategyNamesById = new Dictionary<int, string>();
    private bool _anyRuleEnabled;

    public ObservableCollection<SeverityRowViewModel> BySeverity { get; } = new();
    public ObservableCollection<RuleBreakdownRowViewModel> ByRule { get; } = new();
    public ObservableCollection<ChecklistStateRowViewModel> ByChecklistState { get; } = new();
    public ObservableCollection<StrategyChecklistRowViewModel> ByStrategy { get; } = new();

    /// <summary>
    /// Replaced as a whole on each Recompute. Until then, DisciplineSummary.Empty makes HasTrades
    /// and the other flags read false.
    /// </summary>
    private DisciplineSummary _summary = DisciplineSummary.Empty;

    /// <summary>The verdict percentage as a display label, or a dash without a value.</summary>
    public string VerdictPercentText => DisciplineFormat.PercentOrDash(_summary.VerdictPercent);
    /// <summary>
    /// The unformatted verdict share, nullable like the summary value it exposes, next to its text
    /// form above.
    /// </summary>
    public double? VerdictPercent => _summary.VerdictPercent;
    public string LevelNameInSentence => DisciplineFormat.LevelNameInSentence(_summary.Level);

    /// <summary>True once at least one closed trade exists.</summary>
    public bool HasTrades => _summary.TradeCount > 0;

    /// <summary>Whether the summary reached a verdict, clean share and checklist share.</summary>
    public bool HasVerdict => _summary.VerdictPercent is not null;
    public bool IsCleanMeasured => _summary.CleanPercent is not null;
    public bool IsChecklistMeasured => _summary.ChecklistPercent is not null;

    // --- Verdict heading. ---

    public string HeadingPrefix => Strings.DisciplineVerdictHeadingPrefix + " ";

    // --- Metric rows: a label and a value each. ---

    public string CriticalCountLabel => Strings.DisciplineCriticalCountLabel + Separator;
    /// <summary>
    /// Each label already ends in the separator, so the value can be bound directly after it.
    /// </summary>
    public string CleanLabel => Strings.LabelDisciplineClean + Separator;
    public string ChecklistLabel => Strings.LabelDisciplineChecklist + Separator;
    public string UnitsLabel => Strings.LabelDisciplineUnits + Separator;

    /// <summary>
    /// Gates the critical-count row; CriticalCountValue is formatted in the current culture
    /// regardless.
    /// </summary>
    public bool HasCritical => _summary.CriticalCount > 0;
    public string CriticalCountValue =>
        _summary.CriticalCount.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Clean trades out of all trades with their share; "n/a" without a share.
    /// </summary>
    public string CleanValue =>
        _summary.CleanPercent is { } clean
            ? string.Format(
                CultureInfo.CurrentCulture,
                Strings.DisciplineCountOfTotal,
                _summary.CleanTradeCount,
                _summary.TradeCount,
                DisciplineFormat.Percent(clean))
            : DisciplineFormat.NotAvailable;

    /// <summary>
    /// Complete checklists out of applicable ones with their share; "n/a" without a share.
    /// </summary>
    public string ChecklistValue =>
        _summary.ChecklistPercent is { } checklist
            ? string.Format(
                CultureInfo.CurrentCulture,
                Strings.DisciplineCountOfTotal,
                _summary.ChecklistCompleteCount,
                _summary.ChecklistApplicableCount,
                DisciplineFormat.Percent(checklist))
            : DisciplineFormat.NotAvailable;

    /// <summary>
    /// Good and bad units are formatted separately by DisciplineFormat.Units and then slotted into
    /// the localised DisciplineUnitsValue pattern as its two arguments.
    /// </summary>
    public string UnitsValue => string.Format(
        CultureInfo.CurrentCulture,
        Strings.DisciplineUnitsValue,
        DisciplineFormat.Units(_summary.GoodUnits),
        DisciplineFormat.Units(_summary.BadUnits));

    // --- Violation section. ---

    public bool HasViolations => _summary.ViolationCount > 0;

    /// <summary>Violation count and number of violated trades for the violation section's totals line.</summary>
    public string ViolationTotalsText => string.Format(
        CultureInfo.CurrentCulture,
        Strings.DisciplineViolationTotals,
        _summary.ViolationCount,
        _summary.ViolatedTradeCount);

    /// <summary>The checklist section's totals line; "not measured" without a checklist percentage.</summary>
    public string ChecklistTotalsText => _summary.ChecklistPercent is { } checklist
        ? string.Format(
            CultureInfo.CurrentCulture,
            Strings.DisciplineChecklistTotals,
            _summary.ChecklistCompleteCount,
            _summary.ChecklistApplicableCount,
            DisciplineFormat.Percent(checklist))
        : Strings.DisciplineChecklistNotMeasured;

    /// <summary>
    /// Reads the collection rather than the summary, so it is only current once Recompute has
    /// refilled ByStrategy. This is why its notification is raised after the rebuild.
    /// </summary>
    public bool HasStrategyBreakdown => ByStrategy.Count > 0;

    /// <summary>
    /// Raw checklist counts for the view.
    /// </summary>
    public int ChecklistApplicableCount => _summary.ChecklistApplicableCount;

    public int ChecklistCompleteCount => _summary.ChecklistCompleteCount;

    /// <summary>
    /// Derived rather than stored; for example, 10 applicable and 7 complete give 3. The same
    /// subtraction feeds the Incomplete row in Recompute.
    /// </summary>
    public int ChecklistIncompleteCount =>
        _summary.ChecklistApplicableCount - _summary.ChecklistCompleteCount;

    public int NoStrategyCount => _summary.NoStrategyCount;

    public int NoRequiredItemsCount => _summary.NoRequiredItemsCount;

    /// <summary>
    /// Replaces all inputs at once and recomputes. Every reference argument must be non-null, or an
    /// ArgumentNullException is thrown before any state changes.
    /// </summary>
    public void Refresh(
        IReadOnlyList<Core.Domain.Trade> allTrades,
        IReadOnlyList<ActiveViolation> activeViolations,
        IReadOnlyDictionary<int, (int Total, int Checked)> checklistItemCounts,
        IReadOnlyDictionary<int, string> strategyNamesById,
        bool anyRuleEnabled)
    {
        ArgumentNullException.ThrowIfNull(allTrades);
        ArgumentNullException.ThrowIfNull(activeViolations);
        ArgumentNullException.ThrowIfNull(checklistItemCounts);
        ArgumentNullException.ThrowIfNull(strategyNamesById);

        // Only closed trades feed the summary.
        _closedTrades = allTrades.Where(t => t.IsClosed).ToList();
        // These are kept by reference; only the trades are copied, into a filtered list.
        _activeViolations = activeViolations;
        _checklistItemCounts = checklistItemCounts;
        _strategyNamesById = strategyNamesById;
        _anyRuleEnabled = anyRuleEnabled;
        Recompute();
    }

    /// <summary>
    /// Order matters: the summary is calculated first, each collection is cleared and refilled from
    /// it, and only then are property changes raised. Bindings therefore never see a new flag
    /// paired with old rows.
    /// </summary>
    private void Recompute()
    {
        _summary = DisciplineSummaryCalculator.Calculate(
            _closedTrades, _activeViolations, _checklistItemCounts, _anyRuleEnabled);

        // Rows keep the order the calculator returns; each refresh rebuilds them from scratch
        // rather than updating them in place.
        BySeverity.Clear();
        foreach (var (label, count) in _summary.BySeverity)
            BySeverity.Add(new SeverityRowViewModel(label, count));

        ByRule.Clear();
        foreach (var row in _summary.ByRule)
            ByRule.Add(new RuleBreakdownRowViewModel(row));

        // The incomplete count is worked out here as applicable minus complete. For example, 10
        // applicable, 7 complete, 0 without strategy and 2 without required items give three rows:
        // Complete 7, Incomplete 3, No required items 2.
        ByChecklistState.Clear();
        // Checklist state rows; states with a zero count are omitted.
        var checklistStateRows = new[]
        {
            (Strings.LabelChecklistComplete, _summary.ChecklistCompleteCount),
            (Strings.LabelChecklistIncomplete,
                _summary.ChecklistApplicableCount - _summary.ChecklistCompleteCount),
            (Strings.LabelChecklistNoStrategy, _summary.NoStrategyCount),
            (Strings.LabelChecklistNoRequiredItems, _summary.NoRequiredItemsCount),
        };
        foreach (var (label, count) in checklistStateRows)
        {
            if (count > 0)
                ByChecklistState.Add(new ChecklistStateRowViewModel(label, count));
        }

        ByStrategy.Clear();
        foreach (var row in _summary.ByStrategy)
        {
            // A strategy id without a known name falls back to the id itself.
            var name = _strategyNamesById.TryGetValue(row.StrategyId, out var strategyName)
                ? strategyName
                : row.StrategyId.ToString(CultureInfo.InvariantCulture);
            ByStrategy.Add(new StrategyChecklistRowViewModel(row, name));
        }

        // The computed properties have no setters that could notify, so each must be raised by
        // hand. A new derived property must be added to this list, or its binding keeps showing
        // the old value.
        OnPropertyChanged(nameof(VerdictPercentText));
        OnPropertyChanged(nameof(VerdictPercent));
        OnPropertyChanged(nameof(LevelNameInSentence));
        OnPropertyChanged(nameof(HasTrades));
        OnPropertyChanged(nameof(HasVerdict));
        OnPropertyChanged(nameof(IsCleanMeasured));
        OnPropertyChanged(nameof(CleanValue));
        OnPropertyChanged(nameof(IsChecklistMeasured));
        OnPropertyChanged(nameof(ChecklistValue));
        OnPropertyChanged(nameof(UnitsValue));
        OnPropertyChanged(nameof(HasCritical));
        OnPropertyChanged(nameof(CriticalCountValue));
        OnPropertyChanged(nameof(HasViolations));
        OnPropertyChanged(nameof(ViolationTotalsText));
        OnPropertyChanged(nameof(ChecklistTotalsText));
        OnPropertyChanged(nameof(HasStrategyBreakdown));
        OnPropertyChanged(nameof(ChecklistApplicableCount));
        OnPropertyChanged(nameof(ChecklistCompleteCount));
        OnPropertyChanged(nameof(ChecklistIncompleteCount));
        OnPropertyChanged(nameof(NoStrategyCount));
        OnPropertyChanged(nameof(NoRequiredItemsCount));
    }
}
