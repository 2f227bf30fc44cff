/*
 * Drives the risk-rule editor for one account. It keeps a list of rule cards and one shared
 * add/edit form, and turns the form's text fields into typed rule parameters. Every write follows
 * the same order: a permit is opened from the journal write gate when the form opens, then checked
 * on commit. The rule is then inserted or updated, violations for that rule are recalculated off
 * the UI thread, the list is rebuilt, and the host is notified. The view is told to open or close
 * the modal through two events instead of the view model owning the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Licensing;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// ViewModel della schermata regole rischio. Lista reattiva + editor
/// form-driven per costruire i <c>params</c> di ogni regola.
/// <para>
/// Salvando una regola si invoca <see cref="DisciplineService.RecalculateForRule"/>
/// (ricalcolo incrementale della regola) e poi <c>onRulesChanged</c> — il chiamante
/// aggiorna Dashboard/Storico.
/// </para>
/// </summary>
public sealed partial class RulesViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because SetAccount switches the screen to another account; Reload and
    /// AddRuleAsync always read the current value.
    /// </summary>
    private int _accountId;
    private readonly DisciplineRuleRepository _ruleRepo;
    private readonly DisciplineService _disciplineService;
    /// <summary>
    /// Raised after every successful add or save, and also handed to each list item so card-level
    /// changes can notify the same host.
    /// </summary>
    private readonly Action _onRulesChanged;
    /// <summary>
    /// Single source of write permission: CanWriteJournal, every permit open/commit and the
    /// per-item write check all read from this gate.
    /// </summary>
    private readonly JournalWriteGate _gate;

    /// <summary>
    /// Permesso legato al gesto di scrittura corrente. Aperto da <see cref="StartAdd"/>/
    /// <see cref="SelectForEdit"/> e consumato da <see cref="AddRuleAsync"/>/<see cref="SaveRuleAsync"/>
    /// dopo il salvataggio.
    /// </summary>
    private OpenEditPermit? _permit;

    // Selected in the add-rule form. Source di DisplayText per il
    // ComboBox e di Type per build dei params.
    [ObservableProperty]
    private RuleTypeOption? _selectedRuleType;

    /// <summary>Nome inserito nel form (Add OR Edit).</summary>
    [ObservableProperty]
    private string _newRuleName = "";

    /// <summary>
    /// Null means no error; otherwise holds either the gate's refusal text or one of the localized
    /// validation messages, set by the add and save commands.
    /// </summary>
    [ObservableProperty]
    private string? _formError;

    /// <summary>
    /// True only while the rule recalculation (and, on save, the update) runs on the background
    /// thread.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    // ── Modalità edit ─────────────────────────────────────────────────

    /// <summary>
    /// <see langword="null"/> = modalità add (default). Settato alla selezione
    /// di un item dalla lista; abbinato a <see cref="IsEditing"/> e
    /// <see cref="FormHeader"/> per il binding XAML dell'action button del
    /// form (Add/Save/Cancel).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    [NotifyPropertyChangedFor(nameof(FormHeader))]
    private RuleListItemViewModel? _editingItem;

    // ── Form params — backing fields ────────────────────────────────────
    [ObservableProperty]
    private string _newSeverity = "warning";
    /// <summary>
    /// Numeric parameters are kept as text so any input can be typed; they are parsed with the
    /// invariant culture only in BuildParams. These initial values must stay in step with
    /// ResetForm, which restores the same defaults.
    /// </summary>
    [ObservableProperty]
    private string _maxQuantity = "3";
    [ObservableProperty]
    private string _factor = "2.0";
    [ObservableProperty]
    private string _lookbackTrades = "50";
    [ObservableProperty]
    private string _minutesAfterLoss = "15";
    [ObservableProperty]
    private string _maxCount = "4";
    [ObservableProperty]
    private string _fromTime = "09:30";
    [ObservableProperty]
    private string _toTime = "12:00";
    /// <summary>
    /// Checked against the system time-zone list when a TradingHours rule is built, so an unknown
    /// id is rejected before saving.
    /// </summary>
    [ObservableProperty]
    private string _timeZoneId = "America/New_York";
    /// <summary>
    /// These two flags feed only the EntryWithoutPlan parameters; they need no parsing and cannot
    /// fail validation.
    /// </summary>
    [ObservableProperty]
    private bool _requirePattern = true;
    [ObservableProperty]
    private bool _requireChecklist = true;
    [ObservableProperty]
    private string _consecutiveLosses = "2";

    /// <summary>
    /// Rebuilt from the repository on every Reload, so items are never patched in place and their
    /// edit flags start cleared.
    /// </summary>
    public ObservableCollection<RuleListItemViewModel> Items { get; } = new();

    // ── Add rule form — source per ComboBox e ToggleSwitch ──────────────

    public IReadOnlyList<RuleTypeOption> RuleTypes { get; } =
    [
        new(RuleType.MaxPositionSize, Strings.RuleTypeMaxPositionSize),
        new(RuleType.SizeAboveMedian, Strings.RuleTypeSizeAboveMedian),
        new(RuleType.RevengeTrade, Strings.RuleTypeRevengeTrade),
        new(RuleType.MaxTradesPerDay, Strings.RuleTypeMaxTradesPerDay),
        new(RuleType.TradingHours, Strings.RuleTypeTradingHours),
        new(RuleType.EntryWithoutPlan, Strings.RuleTypeEntryWithoutPlan),
        new(RuleType.SizeUpAfterLosses, Strings.RuleTypeSizeUpAfterLosses),
    ];

    /// <summary>
    /// The chosen string is stored unchanged as the rule's Severity; the form default is "warning".
    /// </summary>
    public IReadOnlyList<string> Severities { get; } =
        ["info", "warning", "critical"];

    /// <summary>
    /// Convenienza alla View: switcho on/off blocco parametri via
    /// <c>IsVisible</c>. Calcolata da <see cref="SelectedRuleType"/>, non
    /// settata manualmente.
    /// </summary>
    public bool ShowMaxPositionSizeParams => SelectedRuleType?.Type == RuleType.MaxPositionSize;
    public bool ShowSizeAboveMedianParams => SelectedRuleType?.Type == RuleType.SizeAboveMedian;
    public bool ShowRevengeTradeParams => SelectedRuleType?.Type == RuleType.RevengeTrade;
    public bool ShowMaxTradesPerDayParams => SelectedRuleType?.Type == RuleType.MaxTradesPerDay;
    public bool ShowTradingHoursParams => SelectedRuleType?.Type == RuleType.TradingHours;
    public bool ShowEntryWithoutPlanParams => SelectedRuleType?.Type == RuleType.EntryWithoutPlan;
    public bool ShowSizeUpAfterLossesParams => SelectedRuleType?.Type == RuleType.SizeUpAfterLosses;

    /// <summary>
    /// The seven Show* properties are computed from SelectedRuleType and have no backing fields, so
    /// each must be announced here or the view would keep showing the previous type's parameter
    /// block.
    /// </summary>
    partial void OnSelectedRuleTypeChanged(RuleTypeOption? value)
    {
        OnPropertyChanged(nameof(ShowMaxPositionSizeParams));
        OnPropertyChanged(nameof(ShowSizeAboveMedianParams));
        OnPropertyChanged(nameof(ShowRevengeTradeParams));
        OnPropertyChanged(nameof(ShowMaxTradesPerDayParams));
        OnPropertyChanged(nameof(ShowTradingHoursParams));
        OnPropertyChanged(nameof(ShowEntryWithoutPlanParams));
        OnPropertyChanged(nameof(ShowSizeUpAfterLossesParams));
    }

    /// <summary>
    /// Empty-state banner flag. True con 0 regole
    /// per il conto corrente → View mostra hint onboarding.
    /// </summary>
    public bool HasNoRules => Items.Count == 0;

    /// <summary>
    /// Construction order matters: the gate is resolved and watched first, then the first rule type
    /// is selected (raising the Show* notifications), and only then is the list loaded.
    /// </summary>
    public RulesViewModel(
        int accountId,
        DisciplineRuleRepository ruleRepo,
        DisciplineService disciplineService,
        Action onRulesChanged,
        bool canWriteJournal = true,   // default aperto così i caller esistenti non cambiano
        JournalWriteGate? gate = null)
    {
        _accountId = accountId;
        _ruleRepo = ruleRepo;
        _disciplineService = disciplineService;
        _onRulesChanged = onRulesChanged;
        // With no gate supplied, a fixed gate is built from canWriteJournal, so callers that pass
        // neither keep write access.
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        // Al cambio di stato del gate la View rilegge CanWriteJournal.
        _gate.Watch(this, vm => vm.OnPropertyChanged(nameof(CanWriteJournal)));
        // Assigning through the property rather than the field runs OnSelectedRuleTypeChanged, so
        // the view starts with the MaxPositionSize block visible.
        SelectedRuleType = RuleTypes[0];
        Reload();
    }

    /// <summary>
    /// Write-access flag — true su loaded, false su expired. View lo lega a
    /// <c>IsEnabled</c> per disabilitare add-button + ToggleSwitch.
    /// <para>
    /// Letto dal gate e notificato dal <c>Watch</c> registrato nel costruttore.
    /// </para>
    /// </summary>
    public bool CanWriteJournal => _gate.CanStartWrite;

    /// <summary>
    /// Leaves edit mode before reloading; otherwise Reload would try to rebind the previous
    /// account's rule id against the new account's list.
    /// </summary>
    internal void SetAccount(int accountId)
    {
        _accountId = accountId;
        EditingItem = null;
        ResetForm();
        Reload();
    }

    // ── List/reload ─────────────────────────────────────────────────────

    /// <summary>
    /// Ricarica la lista delle regole del conto corrente, preservando la regola in modifica.
    /// </summary>
    internal void Reload()
    {
        // Preserva EditingItem attraverso Reload: la modalità edit non va persa
        // quando la lista viene ricostruita.
        var editingRuleId = EditingItem?.Id;

        // Clearing first means a removed rule disappears from the list; HasNoRules is only
        // re-announced after the rebuild, below.
        Items.Clear();
        foreach (var r in _ruleRepo.GetAll(_accountId))
        {
            // Each card receives Reload and SelectForEdit so it can refresh the list or open the
            // shared form. Its write check is a lambda over the gate, so it always reads the
            // current permission rather than a value captured at build time.
            Items.Add(new RuleListItemViewModel(
                r, _ruleRepo, _disciplineService, Reload, SelectForEdit,
                _onRulesChanged, ConfirmDeleteAsync, () => _gate.CanStartWrite));
        }
        // HasNoRules is derived from Items.Count and has no change notification of its own, so it
        // is raised after each rebuild.
        OnPropertyChanged(nameof(HasNoRules));

        // Add mode: nothing to rebind.
        if (editingRuleId is null) return;

        // Rebind per Id: ogni Reload ricostruisce gli item con IsBeingEdited=false.
        // Se la regola non esiste più (cancellata mentre il form era aperto) il form
        // torna in add mode con i valori di default.
        var rebound = Items.FirstOrDefault(i => i.Id == editingRuleId);
        // The edited rule is gone, for example deleted from its card while the form was open, so
        // the form falls back to add mode with defaults.
        if (rebound is null)
        {
            EditingItem = null;
            ResetForm();
            return;
        }
        // The flag is set on the new instance because the rebuilt items all start with it cleared.
        rebound.IsBeingEdited = true;
        EditingItem = rebound;
    }

    /// <summary>
    /// Interazione di conferma delete-rule, iniettata dalla View: il dialog è UI/async,
    /// non appartiene al VM.
    /// <c>null</c> da test o host senza coda modal → nessuna cancellazione
    /// (safe default: nessuna cancellazione silenziosa irreversibile).
    /// </summary>
    public Func<int, Task<bool>>? ConfirmDeleteInteraction { get; set; }

    /// <summary>
    /// With no interaction attached this resolves to false, so the item's delete path gets a
    /// refusal instead of a prompt.
    /// </summary>
    private Task<bool> ConfirmDeleteAsync(int affectedTrades) =>
        ConfirmDeleteInteraction is null
            ? Task.FromResult(false)
            : ConfirmDeleteInteraction(affectedTrades);

    // ── Add command ─────────────────────────────────────────────────────

    [RelayCommand]
    private async Task AddRuleAsync()
    {
        // Clears the previous error so a successful retry leaves no stale message.
        FormError = null;
        // Checked before any validation, so a refused write reports the gate's text even if the
        // form is also invalid.
        if (!_gate.CanCommit(_permit, EditFormKind.Rule))
        {
            FormError = _gate.RefusalText;
            return;
        }
        if (string.IsNullOrWhiteSpace(NewRuleName))
        {
            FormError = Strings.ValidationRuleName;
            return;
        }
        // The ComboBox can be cleared, so the selected type may be null even though the
        // constructor and ResetForm always set one.
        if (SelectedRuleType is null)
        {
            FormError = Strings.ValidationRuleType;
            return;
        }

        object ruleParams;
        try
        {
            // Only the four exception types BuildParams uses for bad input are turned into a form
            // error; any other exception propagates.
            ruleParams = BuildParams(SelectedRuleType.Type);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentOutOfRangeException or TimeZoneNotFoundException)
        {
            FormError = Strings.ValidationRuleParam;
            return;
        }

        // New rules are always saved enabled; the account is the one current at the moment of
        // saving.
        var rule = new DisciplineRule
        {
            AccountId = _accountId,
            RuleType = SelectedRuleType.Type,
            Name = NewRuleName.Trim(),
            Params = ruleParams,
            Severity = NewSeverity,
            IsEnabled = true,
        };
        // The id returned by the insert is what the recalculation below works from.
        var newId = _ruleRepo.Insert(rule);
        // The permit is used up as soon as the row exists, before the slower recalculation starts.
        JournalWriteGate.Consume(_permit);

        // Ricalcolo fuori dal thread UI.
        IsBusy = true;
        try
        {
            // Only the recalculation runs on the thread pool; the insert above already ran on the
            // calling thread.
            await Task.Run(() => _disciplineService.RecalculateForRule(newId));
        }
        finally
        {
            IsBusy = false;
        }

        // Only the name is cleared here; the other fields keep their values until StartAdd or
        // ResetForm runs.
        NewRuleName = "";
        Reload();
        _onRulesChanged();
        // Closing is requested last, after the list and the host have been refreshed.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── Edit selection ────────────────────────────────────────────────

    /// <summary>
    /// Switcha il form in modalità add. Resetto eventuali valori stale + clear
    /// IsBeingEdited sulla card precedentemente in edit + EditingItem=null →
    /// FormHeader/Button binding scambiano di conseguenza.
    /// </summary>
    public void StartAdd()
    {
        // Any permit from an earlier gesture is released before a new one is requested, so at most
        // one is held.
        JournalWriteGate.Discard(_permit);
        _permit = _gate.TryOpenPermit(EditFormKind.Rule);
        // If the gate refuses, the method stops before touching the form, so the dialog never
        // opens and _permit is left null.
        if (_permit is null) return;

        FormError = null;
        // Clears the highlight left on any card from a previous edit.
        foreach (var it in Items) it.IsBeingEdited = false;
        EditingItem = null;
        ResetForm();
        DialogOpenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pre-fill form con i dati della rule da editare. Converte i
    /// <c>params</c> in form fields con invariant culture per evitare
    /// fragility nei decimali culture-dependent.
    /// </summary>
    private void SelectForEdit(RuleListItemViewModel item)
    {
        // Same release-then-open order as StartAdd, but the permit is tied to this rule's id so
        // the commit in SaveRuleAsync can be matched to it.
        JournalWriteGate.Discard(_permit);
        _permit = _gate.TryOpenPermit(EditFormKind.Rule, item.Id);
        if (_permit is null) return;

        FormError = null;
        // Exactly one card, this one, ends up flagged as being edited; a reference match is used,
        // not an id match.
        foreach (var it in Items) it.IsBeingEdited = ReferenceEquals(it, item);
        EditingItem = item;

        var rule = item.Rule;
        // Lookup in RuleTypes invece di `new RuleTypeOption(rule.RuleType, ...)` per
        // riusare l'istanza della ComboBox con il display localizzato.
        SelectedRuleType = RuleTypes.First(t => t.Type == rule.RuleType);
        NewRuleName = rule.Name;
        NewSeverity = rule.Severity;
        // Only the fields for this rule's type are overwritten; fields for other types keep their
        // current values.
        PopulateParamFields(rule.RuleType, rule.Params);
        DialogOpenRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── Save command ──────────────────────────────────────────────────

    [RelayCommand]
    private async Task SaveRuleAsync()
    {
        // Without a rule in edit mode there is nothing to save, so the command does nothing and
        // leaves no error.
        if (EditingItem is null) return;
        FormError = null;
        // Passes the edited rule's id, so a permit opened for a different rule or for add mode
        // does not match.
        if (!_gate.CanCommit(_permit, EditFormKind.Rule, EditingItem.Id))
        {
            FormError = _gate.RefusalText;
            return;
        }
        if (string.IsNullOrWhiteSpace(NewRuleName))
        {
            FormError = Strings.ValidationRuleName;
            return;
        }

        object ruleParams;
        try
        {
            // Uses the stored rule's type, not SelectedRuleType, so changing the ComboBox while
            // editing cannot change a rule's kind.
            ruleParams = BuildParams(EditingItem.Rule.RuleType);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentOutOfRangeException or TimeZoneNotFoundException)
        {
            FormError = Strings.ValidationRuleParam;
            return;
        }

        // The with-expression copies the record and replaces only name, params and severity; Id,
        // AccountId, RuleType and IsEnabled come from the stored rule.
        var updatedRule = EditingItem.Rule with
        {
            Name = NewRuleName.Trim(),
            Params = ruleParams,
            Severity = NewSeverity,
        };
        // Update + ricalcolo fuori dal thread UI.
        IsBusy = true;
        try
        {
            // Update and recalculation run together on the background thread, so recalculation
            // always sees the updated row.
            await Task.Run(() =>
            {
                _ruleRepo.Update(updatedRule);
                _disciplineService.RecalculateForRule(updatedRule.Id);
            });
        }
        finally
        {
            IsBusy = false;
        }
        // Unlike the add path, the permit is consumed only after the background update and
        // recalculation have finished.
        JournalWriteGate.Consume(_permit);
        EditingItem = null;
        ResetForm();
        Reload();
        _onRulesChanged();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── Cancel edit command ─────────────────────────────────────────────

    [RelayCommand]
    private void CancelEdit()
    {
        // Gives the permit back rather than consuming it, since nothing was written.
        JournalWriteGate.Discard(_permit);
        foreach (var it in Items) it.IsBeingEdited = false;
        EditingItem = null;
        ResetForm();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reset form fields a valori default di una nuova regola.</summary>
    private void ResetForm()
    {
        // Restores the same defaults as the field initializers, and clears FormError so an old
        // message does not appear when the form next opens.
        NewRuleName = "";
        // Going through the property re-raises the Show* notifications for the first rule type.
        SelectedRuleType = RuleTypes[0];
        NewSeverity = "warning";
        FormError = null;
        MaxQuantity = "3";
        Factor = "2.0"; LookbackTrades = "50";
        MinutesAfterLoss = "15";
        MaxCount = "4";
        FromTime = "09:30"; ToTime = "12:00"; TimeZoneId = "America/New_York";
        RequirePattern = true; RequireChecklist = true;
        ConsecutiveLosses = "2";
    }

    /// <summary>
    /// Converte i <c>params</c> esistenti in form fields per edit pre-fill.
    /// Invariant culture → round-trip safe decimali.
    /// </summary>
    private void PopulateParamFields(RuleType type, object ruleParams)
    {
        // The direct casts assume the params object matches the stored type; a mismatch throws
        // InvalidCastException rather than being caught.
        switch (type)
        {
            case RuleType.MaxPositionSize:
                var mp = (MaxPositionSizeParams)ruleParams;
                MaxQuantity = mp.MaxQuantity.ToString(CultureInfo.InvariantCulture);
                break;
            case RuleType.SizeAboveMedian:
                var sam = (SizeAboveMedianParams)ruleParams;
                Factor = sam.Factor.ToString(CultureInfo.InvariantCulture);
                LookbackTrades = sam.LookbackTrades.ToString(CultureInfo.InvariantCulture);
                break;
            case RuleType.RevengeTrade:
                var rv = (RevengeTradeParams)ruleParams;
                MinutesAfterLoss = rv.MinutesAfterLoss.ToString(CultureInfo.InvariantCulture);
                break;
            case RuleType.MaxTradesPerDay:
                var mt = (MaxTradesPerDayParams)ruleParams;
                MaxCount = mt.MaxCount.ToString(CultureInfo.InvariantCulture);
                break;
            case RuleType.TradingHours:
                var th = (TradingHoursParams)ruleParams;
                // Formatted as "HH:mm" so the text reads back through TimeOnly.Parse in
                // BuildParams; any seconds are dropped, for example 09:30:45 is shown as "09:30".
                FromTime = th.From.ToString("HH:mm", CultureInfo.InvariantCulture);
                ToTime = th.To.ToString("HH:mm", CultureInfo.InvariantCulture);
                TimeZoneId = th.TimeZoneId;
                break;
            case RuleType.EntryWithoutPlan:
                var ep = (EntryWithoutPlanParams)ruleParams;
                RequirePattern = ep.RequirePattern;
                RequireChecklist = ep.RequireChecklist;
                break;
            case RuleType.SizeUpAfterLosses:
                var sul = (SizeUpAfterLossesParams)ruleParams;
                ConsecutiveLosses = sul.ConsecutiveLosses.ToString(CultureInfo.InvariantCulture);
                break;
        }
    }

    /// <summary>
    /// Costruisce l'oggetto params della regola dallo stato corrente del form.
    /// Throws <see cref="FormatException"/> / <see cref="OverflowException"/>
    /// / <see cref="ArgumentOutOfRangeException"/> / <see cref="TimeZoneNotFoundException"/> se un
    /// valore non parsa.
    /// </summary>
    private object BuildParams(RuleType type)
    {
        // Every rejected value surfaces as FormatException, OverflowException,
        // ArgumentOutOfRangeException or TimeZoneNotFoundException, the four types the add and
        // save commands catch and show as one validation message.
        switch (type)
        {
            case RuleType.MaxPositionSize:
            {
                // Invariant parsing means a dot is the decimal separator: "2.5" gives 2.5 whatever
                // the UI culture, "abc" throws FormatException, and "0" parses but is rejected on
                // the next line.
                var qty = double.Parse(MaxQuantity, CultureInfo.InvariantCulture);
                if (qty <= 0) throw new ArgumentOutOfRangeException(nameof(qty));
                return new MaxPositionSizeParams(qty);
            }
            case RuleType.SizeAboveMedian:
            {
                var factor = double.Parse(Factor, CultureInfo.InvariantCulture);
                var lookback = int.Parse(LookbackTrades, CultureInfo.InvariantCulture);
                // Both values must be positive; for example factor "2.0" with lookback "0" is
                // rejected as a whole.
                if (factor <= 0 || lookback <= 0) throw new ArgumentOutOfRangeException();
                return new SizeAboveMedianParams(factor, lookback);
            }
            case RuleType.RevengeTrade:
            {
                var mins = int.Parse(MinutesAfterLoss, CultureInfo.InvariantCulture);
                if (mins <= 0) throw new ArgumentOutOfRangeException(nameof(mins));
                return new RevengeTradeParams(mins);
            }
            case RuleType.MaxTradesPerDay:
            {
                var count = int.Parse(MaxCount, CultureInfo.InvariantCulture);
                if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
                return new MaxTradesPerDayParams(count);
            }
            case RuleType.TradingHours:
            {
                // Unparseable text such as "25:00" throws FormatException. No ordering between
                // from and to is enforced here.
                var from = TimeOnly.Parse(FromTime, CultureInfo.InvariantCulture);
                var to = TimeOnly.Parse(ToTime, CultureInfo.InvariantCulture);
                var tz = TimeZoneId.Trim();
                // Turns a blank id into one of the caught exception types before the system lookup
                // runs.
                if (string.IsNullOrEmpty(tz)) throw new ArgumentOutOfRangeException(nameof(tz));
                // The result is discarded; the lookup only serves to throw
                // TimeZoneNotFoundException for an id the system does not know, while the trimmed
                // text is what gets stored.
                _ = TimeZoneInfo.FindSystemTimeZoneById(tz); // verifica che la tz esista sul sistema
                return new TradingHoursParams(from, to, tz);
            }
            case RuleType.EntryWithoutPlan:
                // Built straight from the two toggles, so this type can never fail validation.
                return new EntryWithoutPlanParams(RequirePattern, RequireChecklist);
            case RuleType.SizeUpAfterLosses:
            {
                var losses = int.Parse(ConsecutiveLosses, CultureInfo.InvariantCulture);
                if (losses <= 0) throw new ArgumentOutOfRangeException(nameof(losses));
                return new SizeUpAfterLossesParams(losses);
            }
            default:
                // Reached only for a RuleType value not handled above; it uses a caught exception
                // type, so it shows as a form error.
                throw new ArgumentOutOfRangeException(nameof(type));
        }
    }

    /// <summary>
    /// Title header form add/edit. Calcolato da <see cref="EditingItem"/>.
    /// </summary>
    public string FormHeader => IsEditing
        ? Strings.Format(Strings.LabelEditRule, EditingItem!.Name)
        : Strings.SectionAddRule;

    /// <summary>
    /// Convenienza per View per mostrare Add vs Save vs Cancel buttons.
    /// </summary>
    public bool IsEditing => EditingItem is not null;

    /// <summary>
    /// Raised only after a permit has been granted, by StartAdd or SelectForEdit, so the view opens
    /// the modal only when writing is allowed.
    /// </summary>
    public event EventHandler? DialogOpenRequested;

    /// <summary>
    /// La VM segnala che il modal deve chiudersi.
    /// </summary>
    public event EventHandler? CloseRequested;
}
