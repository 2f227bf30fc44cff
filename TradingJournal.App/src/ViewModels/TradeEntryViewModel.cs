/*
 * Keeps the text of a trade-entry form, checks it and turns it into a TradeInput with UTC times,
 * and keeps a live profit and risk preview in step with every edit. Any property change that is
 * not a preview output calls UpdatePreview, which runs TryBuild with a dummy account id and fills
 * the preview only when the whole form is valid and has an exit price. Times are typed and shown
 * in the account's time zone, held in _timeZone and swapped by SetAccount or SetTradingDayRules.
 * Tag pickers, the strategy picker and the attachments panel are reset or loaded together with the
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

public sealed partial class TradeEntryViewModel : ObservableObject
{
    /// <summary>Textual value of the trading-time fields: <c>yyyy-MM-dd HH:mm</c>, v časovém pásmu účtu.</summary>
    public const string TimeFormat = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// Properties written by UpdatePreview itself. OnPropertyChanged ignores them, so setting a
    /// preview output does not start another preview, which would recurse without end.
    /// </summary>
    private static readonly string[] PreviewProperties = ["GrossText", "NetText", "RiskText", "RMultipleText", "ShowNoStopHint", "PriceGridWarning"];

    private TradingDayRules _rules;
    private TimeZoneInfo _timeZone;
    /// <summary>
    /// Set true only as the constructor's second-to-last step, so no preview runs while pickers and
    /// collections are still unassigned.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Instrument restored by CancelEdit and SetAccount; SetAccount replaces it only when given a
    /// non-null one.
    /// </summary>
    private Instrument _defaultInstrument;

    [ObservableProperty] private Instrument _selectedInstrument;
    [ObservableProperty] private DirectionOption _selectedDirection;
    [ObservableProperty] private string _priceGridWarning;

    /// <summary>
    /// Null means a new trade. LoadForEdit sets it and Reset clears it, and each change
    /// re-announces the mode-dependent title and button label.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing), nameof(FormTitle), nameof(SaveButtonLabel))]
    private int? _editingTradeId;

    /// <summary>Whether the form edits a stored trade rather than entering a new one.</summary>
    public bool IsEditing => EditingTradeId is not null;

    /// <summary>Nadpis formuláře podle režimu (nový obchod / editace).</summary>
    public string FormTitle => IsEditing ? Strings.SectionEditTrade : Strings.SectionNewTrade;

    /// <summary>Popisek save tlačítka podle režimu (uložit / aktualizovat).</summary>
    public string SaveButtonLabel => IsEditing ? Strings.ActionUpdateTrade : Strings.ActionSaveTrade;

    /// <summary>
    /// Inputs are kept as raw text so half-typed values stay as typed; they are parsed only in
    /// TryBuild and the tick-grid check.
    /// </summary>
    [ObservableProperty] private string _quantity = "1";
    [ObservableProperty] private string _entryTime = string.Empty;
    [ObservableProperty] private string _exitTime = string.Empty;
    [ObservableProperty] private string _entryPrice = string.Empty;
    [ObservableProperty] private string _exitPrice = string.Empty;
    [ObservableProperty] private string _stopLoss = string.Empty;
    [ObservableProperty] private string _takeProfit = string.Empty;
    [ObservableProperty] private string _commission = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;

    /// <summary>
    /// Placeholders until the constructor's closing UpdatePreview call overwrites them.
    /// </summary>
    [ObservableProperty] private string _grossText = Strings.PreviewNotAvailable;
    [ObservableProperty] private string _netText = Strings.PreviewNotAvailable;
    [ObservableProperty] private string _riskText = Strings.PreviewNotAvailable;
    [ObservableProperty] private string _rMultipleText = Strings.PreviewNotAvailable;
    [ObservableProperty] private bool _showNoStopHint = true;

    public TradeEntryViewModel(IReadOnlyList<Instrument> instruments, TradingDayRules rules, IReadOnlyList<TagGroup> tagGroups, IReadOnlyList<Tag> activeTags, StrategyPickerViewModel strategyPicker, AttachmentsPanelViewModel attachments, Instrument defaultInstrument = null)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(tagGroups);
        ArgumentNullException.ThrowIfNull(activeTags);
        ArgumentNullException.ThrowIfNull(strategyPicker);
        ArgumentNullException.ThrowIfNull(attachments);

        _rules = rules;
        // FindSystemTimeZoneById throws when the id is unknown, so a bad account zone makes
        // construction fail.
        _timeZone = TimeZoneInfo.FindSystemTimeZoneById(rules.TimeZoneId);

        Instruments = instruments;
        Directions =
        [
            new DirectionOption(TradeDirection.Long, Strings.DirectionLong),
            new DirectionOption(TradeDirection.Short, Strings.DirectionShort)
        ];
        // Uses the explicit default, else the instrument with the lowest Id (Ids 7, 3, 5 give 3),
        // else null when the list is empty, which TryBuild then rejects. Backing fields are set
        // directly so no change notifications fire yet.
        _selectedInstrument = defaultInstrument ?? (instruments.Count > 0 ? instruments.MinBy(i => i.Id) : null);
        _defaultInstrument = _selectedInstrument;
        _selectedDirection = Directions[0];
        // Needs _timeZone already set, so the starting entry time is "now" in the account's zone.
        _entryTime = FormatLocalTime(DateTimeOffset.UtcNow);

        // One picker per group, ordered by SortOrder, each offered only the active tags carrying
        // that group's id; tags of groups not in tagGroups get no picker.
        TagPickers = tagGroups.OrderBy(g => g.SortOrder)
            .Select(g => new TagPickerViewModel(g, activeTags))
            .ToList();
        StrategyPicker = strategyPicker;
        Attachments = attachments;

        _ready = true;
        // First preview, run once every member it reads exists.
        UpdatePreview();
    }

    public IReadOnlyList<Instrument> Instruments { get; }
    public IReadOnlyList<DirectionOption> Directions { get; }
    public IReadOnlyList<TagPickerViewModel> TagPickers { get; }

    /// <summary>
    /// Interakce pro „přidat vlastní tag": ve view code-behind
    /// ukáže modal a vrátí založený tag (null = zrušeno). VM o dialogu nezná.
    /// </summary>
    public Func<IReadOnlyList<TagGroup>, IReadOnlyList<Tag>, Task<Tag?>> AddTagInteraction { get; set; }

    [RelayCommand]
    private async Task AddTagAsync()
    {
        // Without a delegate supplied by the view the command does nothing.
        if (AddTagInteraction is null)
            return;
        var groups = TagPickers.Select(p => p.Group).ToList();
        // Passes the dialog every group and every tag currently offered by any picker.
        var knownTags = TagPickers.SelectMany(p => p.AvailableTags).ToList();
        var created = await AddTagInteraction(groups, knownTags);
        // A cancelled dialog changes nothing; a created tag whose group has no picker is not
        // attached, because of the null-conditional call below.
        if (created is null)
            return;

        // Nový tag se automaticky přiloží k obchodu.
        TagPickers.FirstOrDefault(p => p.Group.Id == created.TagGroupId)?.Attach(created);
    }

    public StrategyPickerViewModel StrategyPicker { get; }
    public AttachmentsPanelViewModel Attachments { get; }

    /// <summary>Přepnutí účtu v okně — rámec je účtově závislý (časové pásmo, tagy).</summary>
    public void SetAccount(TradingDayRules rules, IReadOnlyList<Tag> activeTags, IReadOnlyList<Strategy> strategies, Instrument defaultInstrument)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(activeTags);
        ArgumentNullException.ThrowIfNull(strategies);

        _rules = rules;
        _timeZone = TimeZoneInfo.FindSystemTimeZoneById(rules.TimeZoneId);
        // A null default keeps the previous account's default instrument.
        _defaultInstrument = defaultInstrument ?? _defaultInstrument;
        foreach (var picker in TagPickers)
            picker.SyncAvailableTags(activeTags);
        StrategyPicker.SyncAvailableStrategies(strategies);
        // Runs after the zone swap, so the fresh entry time is formatted in the new account's
        // zone; it also ends any edit in progress.
        Reset();
        SelectedInstrument = _defaultInstrument;
        // TimeZoneId is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(TimeZoneId));
    }

    /// <summary>ID časového pásma účtu.</summary>
    public string TimeZoneId
    {
        get { return _rules.TimeZoneId; }
    }

    /// <summary>Změna pravidel obchodního dne pro aktivní účet.</summary>
    public void SetTradingDayRules(TradingDayRules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Unlike SetAccount, fields are not reset: time texts already typed are read in the new
        // zone the next time they are parsed.
        _rules = rules;
        _timeZone = TimeZoneInfo.FindSystemTimeZoneById(rules.TimeZoneId);
        OnPropertyChanged(nameof(TimeZoneId));
    }

    public void Reset()
    {
        // Every assignment here triggers a preview. Instrument and direction are left alone;
        // CancelEdit and SetAccount set them afterwards.
        EditingTradeId = null;
        Quantity = "1";
        EntryTime = FormatLocalTime(DateTimeOffset.UtcNow);
        ExitTime = string.Empty;
        EntryPrice = string.Empty;
        ExitPrice = string.Empty;
        StopLoss = string.Empty;
        TakeProfit = string.Empty;
        Commission = string.Empty;
        Notes = string.Empty;
        foreach (var picker in TagPickers)
            picker.ClearSelection();
        StrategyPicker.ClearSelection();
        Attachments.Clear();
    }

    /// <summary>
    /// Načte obchod do formuláře v režimu editace (<see cref="EditingTradeId"/>).
    /// </summary>
    public void LoadForEdit(Trade trade, IReadOnlyList<Tag> tags, Strategy strategy, IReadOnlyList<ChecklistResult> checklistResults)
    {
        ArgumentNullException.ThrowIfNull(trade);
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(checklistResults);

        EditingTradeId = trade.Id;
        // An instrument missing from the list yields null, which TryBuild reports as the
        // instrument error.
        SelectedInstrument = Instruments.FirstOrDefault(i => i.Id == trade.InstrumentId);
        // First throws if the stored direction matches neither option.
        SelectedDirection = Directions.First(d => d.Value == trade.Direction);
        // "0.####" with invariant culture gives a dot separator, at most four decimals and no
        // trailing zeros: 1.50000 shows as "1.5" and 1.23456 as "1.2346".
        Quantity = trade.Quantity.ToString("0.####", CultureInfo.InvariantCulture);
        EntryTime = FormatLocalTime(trade.OpenedAt);
        // Stored UTC instants are shown in the account's zone, the same zone TryBuild uses to
        // convert them back.
        ExitTime = trade.ClosedAt is { } z ? FormatLocalTime(z) : string.Empty;
        EntryPrice = trade.AvgEntryPrice.ToString("R", CultureInfo.InvariantCulture);
        ExitPrice = trade.AvgExitPrice?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty;
        StopLoss = trade.StopLossPrice?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty;
        TakeProfit = trade.TakeProfitPrice?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty;
        // Zero commission is shown empty, and TryBuild reads an empty field back as 0.
        Commission = trade.CommissionMinor == 0 ? string.Empty : MinorUnits.Format(trade.CommissionMinor);
        Notes = trade.Notes ?? string.Empty;

        foreach (var picker in TagPickers)
            picker.SetSelectedTags(tags);
        StrategyPicker.LoadForEdit(strategy, checklistResults);
        Attachments.LoadForTrade(trade.Id);
    }

    /// <summary>
    /// Zruší režim editace: pole se vrátí na výchozí hodnoty.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        // Restores the default instrument and the first direction, Long, which Reset leaves
        // untouched.
        Reset();
        SelectedInstrument = _defaultInstrument;
        SelectedDirection = Directions[0];
    }

    /// <summary>
    /// Doplní prázdný čas zavření stejnou hodnotou, jakou má platný čas otevření.
    /// </summary>
    public void PrefillExitTimeFromEntry()
    {
        // Acts only when exit is blank and entry parses; the copy is trimmed.
        if (!string.IsNullOrWhiteSpace(ExitTime) || !TryParseLocalTime(EntryTime, out _))
            return;
        ExitTime = EntryTime.Trim();
    }

    /// <summary>Výchozí hodnota výběru data a času v časovém pásmu účtu.</summary>
    public DateTime GetPickerStart(string text, bool isExit)
    {
        // Picker start order: the field's own valid time, then for the exit field the entry time,
        // then the current time in the account's zone.
        if (TryParseLocalTime(text, out var current))
            return current;
        if (isExit && TryParseLocalTime(EntryTime, out var entry))
            return entry;

        return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _timeZone).DateTime;
    }

    public static string FormatPicked(DateTime date, TimeSpan time)
    {
        var value = date.Date;
        // Only hours and minutes of the time are used: 1.02:30:45 adds 150 minutes, so days and
        // seconds are dropped.
        value = value.AddMinutes(time.Hours * 60 + time.Minutes);
        return value.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Exact format only, so a missing leading zero or added seconds fails; null text becomes null
    /// after Trim and fails too.
    /// </summary>
    private static bool TryParseLocalTime(string text, out DateTime local) => DateTime.TryParseExact(
        text?.Trim(), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out local);

    private string FormatLocalTime(DateTimeOffset utc)
    {
        // Converts the instant into the account's zone; the format drops the offset.
        return TimeZoneInfo.ConvertTime(utc, _timeZone).ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Vytvoří TradeInput z textových polí; při neplatném vstupu vrací false a chybovou hlášku.</summary>
    public bool TryBuild(int accountId, out TradeInput input, out string error)
    {
        // Both outs are set up front so every early return leaves them defined.
        input = new TradeInput();
        error = null;

        // Checks run in a fixed order and the first failure's message is returned.
        if (SelectedInstrument is null)
        {
            error = Strings.ValidationInstrument;
            return false;
        }
        if (!TryParsePositive(Quantity, out var qty))
        {
            error = Strings.ValidationQuantity;
            return false;
        }
        if (!TryParsePositive(EntryPrice, out var entry))
        {
            error = Strings.ValidationEntryPrice;
            return false;
        }
        // TryParseTimeToUtc sets its own error only for a time that does not exist in the zone; a
        // bad format leaves it null and the format message is used.
        if (!TryParseTimeToUtc(EntryTime, out var opened, out error))
        {
            error ??= Strings.Format(Strings.ValidationEntryTime, TimeFormat);
            return false;
        }
        if (!TryParseOptionalPositive(ExitPrice, out var exit))
        {
            error = Strings.ValidationExitPrice;
            return false;
        }
        // A blank exit time means the trade is still open.
        DateTimeOffset? closed = null;
        if (!string.IsNullOrWhiteSpace(ExitTime))
        {
            if (!TryParseTimeToUtc(ExitTime, out var parsedClose, out error))
            {
                error ??= Strings.Format(Strings.ValidationExitTime, TimeFormat);
                return false;
            }
            closed = parsedClose;
        }
        // Compared as UTC instants, so it holds across a clock change; an exit equal to the entry
        // is allowed.
        if (closed is { } z && z < opened)
        {
            error = Strings.ValidationExitBeforeEntry;
            return false;
        }
        if (!TryParseOptionalPositive(StopLoss, out var sl))
        {
            error = Strings.ValidationStopLoss;
            return false;
        }
        if (!TryParseOptionalPositive(TakeProfit, out var tp))
        {
            error = Strings.ValidationTakeProfit;
            return false;
        }
        // A blank commission means 0.
        var commission = 0L;
        if (!string.IsNullOrWhiteSpace(Commission) && !MinorUnits.TryParse(Commission, out commission))
        {
            error = Strings.ValidationCommission;
            return false;
        }

        // SwapMinor is not set here, so it keeps whatever TradeInput holds by default.
        input = new TradeInput
        {
            AccountId = accountId,
            StrategyId = StrategyPicker.SelectedStrategyId,
            Direction = SelectedDirection.Value,
            OpenedAt = opened,
            ClosedAt = closed,
            Quantity = qty,
            EntryPrice = entry,
            ExitPrice = exit,
            StopLossPrice = sl,
            TakeProfitPrice = tp,
            CommissionMinor = commission,
            Notes = Notes
        };
        return true;
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A null name (all properties changed) and the preview outputs do not trigger a recompute.
        if (!_ready || e.PropertyName is null || PreviewProperties.Contains(e.PropertyName))
            return;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Based on raw text, so a stop loss of only spaces still shows the hint.
        ShowNoStopHint = string.IsNullOrWhiteSpace(StopLoss);
        // Computed before and apart from validation, so a price can be flagged while other fields
        // are invalid.
        PriceGridWarning = BuildPriceGridWarning();
        // Account id 0 serves only this preview and the error text is dropped; open trades with no
        // exit price show placeholders.
        if (SelectedInstrument is null
            || !TryBuild(0, out var input, out _)
            || input.ExitPrice is null)
        {
            GrossText = Strings.PreviewNotAvailable;
            NetText = Strings.PreviewNotAvailable;
            RiskText = Strings.PreviewNotAvailable;
            RMultipleText = Strings.PreviewNotAvailable;
            return;
        }

        var gross = PnlCalculator.CalculateGrossPnlMinor(SelectedInstrument, input.Direction, input.Quantity, input.EntryPrice, input.ExitPrice.Value);
        var net = PnlCalculator.CalculateNetPnlMinor(gross, input.CommissionMinor, input.SwapMinor);
        var risk = PnlCalculator.CalculateRiskMinor(SelectedInstrument, input.Quantity, input.EntryPrice, input.StopLossPrice);

        GrossText = MinorUnits.Format(gross);
        NetText = MinorUnits.Format(net);
        // A null risk leaves both risk and R-multiple showing the placeholder.
        RiskText = risk is null ? Strings.PreviewNotAvailable : MinorUnits.Format(risk.Value);
        var r = PnlCalculator.CalculateRMultiple(net, risk);
        RMultipleText = r is null ? Strings.PreviewNotAvailable : r.Value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Varování, pokud některá cena neleží na mřížce velikosti ticku instrumentu.
    /// </summary>
    private string BuildPriceGridWarning()
    {
        var tick = SelectedInstrument?.TickSize;
        // The pattern is true for a null tick (no instrument) and for zero or negative ticks, so
        // none of these produce a warning.
        if (tick is not > 0)
            return null;

        var offending = new List<string>();
        foreach (var (name, text) in new[]
        {
            (Strings.FieldEntryPrice, EntryPrice),
            (Strings.FieldExitPrice, ExitPrice),
            (Strings.FieldStopLoss, StopLoss),
            (Strings.FieldTakeProfit, TakeProfit)
        })
        {
            // Blank, unparsable and non-positive prices are skipped; only prices that parse are
            // checked.
            if (!TryParsePositive(text, out var value))
                continue;
            if (!TickGrid.IsAligned(value, tick))
                offending.Add(name);
        }

        // The tick is shown with up to five decimals, followed by the names of the off-grid fields
        // joined by commas.
        return offending.Count == 0
            ? null
            : Strings.Format(
                Strings.WarningPriceOffTickGrid,
                tick.Value.ToString("0.#####", CultureInfo.InvariantCulture),
                string.Join(", ", offending));
    }

    /// <summary>Tolerantní parsování kladného čísla z UI (čárka i tečka jako desetinný oddělovač).</summary>
    private static bool TryParsePositive(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // A comma is swapped for a dot, so "1,5" parses as 1.5; zero, negatives and NaN fail the
        // value > 0 check.
        return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    private static bool TryParseOptionalPositive(string text, out double? value)
    {
        value = null;
        // An empty optional field is valid and null; only non-empty text that fails to parse is an
        // error.
        if (string.IsNullOrWhiteSpace(text))
            return true;
        if (!TryParsePositive(text, out var parsed))
            return false;
        value = parsed;
        return true;
    }

    private bool TryParseTimeToUtc(string text, out DateTimeOffset utc, out string error)
    {
        utc = default;
        error = null;
        if (!TryParseLocalTime(text, out var local))
            return false;
        // Marks the value as zone-local so ConvertTimeToUtc reads it in _timeZone rather than as
        // local or UTC time.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Times inside a spring-forward gap are rejected; ambiguous fall-back times pass, and
        // ConvertTimeToUtc reads them as standard time.
        if (_timeZone.IsInvalidTime(local))
        {
            error = Strings.ValidationTimeDoesNotExist;
            return false;
        }
        // The result always carries a zero offset.
        utc = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, _timeZone), TimeSpan.Zero);
        return true;
    }
}
