/*
 * Keeps a cursor day and a period kind, and turns them into an inclusive yyyy-MM-dd window that
 * Apply passes to PeriodCalculator.Filter. Every cursor move (calendar, month and year pickers,
 * step commands, anchor presses) goes through AfterCursorMoved, which syncs the pickers, works out
 * which anchor is lit, raises notifications and calls the owner's callback. The owner must call
 * SetTradeDays once trades are known: it sets today and the earliest and latest trading days,
 * which bound stepping and enable "last available". The anchor highlight uses two fields, _pressed
 * for the remembered choice and _lit for what is shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

/// <summary>The period the page's filter row asks the journal for.</summary>
public sealed partial class PeriodFilterViewModel : ObservableObject
{
    /// <summary>
    /// Called after every change that alters what the journal should show; the constructor rejects
    /// null.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Starts as the UTC calendar date; SetTradeDays replaces it with the trading day its caller
    /// supplies or derives from the rules.
    /// </summary>
    private DateOnly _today = DateOnly.FromDateTime(DateTime.UtcNow.Date);

    /// <summary>
    /// Null before SetTradeDays or when there are no trades; this bounds stepping back and the
    /// first year offered.
    /// </summary>
    private DateOnly? _earliestTradeDay;
    /// <summary>
    /// Used only by the anchor arithmetic, so "last available" can land on the newest trade's day.
    /// </summary>
    private DateOnly? _lastTradeDay;
    /// <summary>
    /// Any day inside the shown period; for week and month kinds every day of that period names the
    /// same window.
    /// </summary>
    private DateOnly _cursor;
    /// <summary>
    /// Kept while it still fits the cursor, so when two anchors name the same period, the one the
    /// user chose stays lit.
    /// </summary>
    private PeriodAnchor? _pressed;
    /// <summary>
    /// Only exposed through Anchor, which hides it for kinds without anchors.
    /// </summary>
    private PeriodAnchor? _lit;

    /// <summary>
    /// Assigned for real in the constructor; later sets run OnSelectedKindChanged.
    /// </summary>
    [ObservableProperty] private PeriodKindOption _selectedKind = null!;
    [ObservableProperty] private DateTimeOffset? _customFrom;
    [ObservableProperty] private DateTimeOffset? _customTo;
    /// <summary>
    /// Both backing fields are also written directly by SyncMonthPickers, so moving the cursor does
    /// not run the setters that would reset it to the 1st.
    /// </summary>
    private int _selectedYear;
    private MonthOption _selectedMonth = null!;

    /// <summary>The years the arbitrary-period picker offers, earliest first.</summary>
    /// <remarks>
    /// <see cref="ObservableCollection{T}"/> on purpose: the picker is an
    /// editable combo box and binds back into this collection.
    /// </remarks>
    public ObservableCollection<int> Years { get; } = new();

    /// <summary>The anchors the journal offers for the open kind.</summary>
    public ObservableCollection<PeriodAnchorViewModel> AnchorOptions { get; } = new();

    public PeriodFilterViewModel(Action changed)
    {
        // No default is substituted for a missing callback; construction fails instead.
        ArgumentNullException.ThrowIfNull(changed);
        _changed = changed;

        // The order here is the dropdown's display order.
        Kinds =
        [
            new(PeriodKind.TradingDay, Strings.PeriodTradingDay),
            new(PeriodKind.TradingWeek, Strings.PeriodTradingWeek),
            new(PeriodKind.TradingMonth, Strings.PeriodTradingMonth),
            new(PeriodKind.AllTime, Strings.PeriodAllTime),
            new(PeriodKind.CustomRange, Strings.PeriodCustom),
        ];

        var months = new List<MonthOption>();
        // Index month - 1 maps January (1) to slot 0 of the culture's month names, in the UI
        // culture.
        months.AddRange(Enumerable.Range(1, 12).Select(month =>
            new MonthOption(month, CultureInfo.CurrentUICulture.DateTimeFormat.MonthNames[month - 1])));
        Months = [.. months];

        // Until the journal says otherwise, no trade exists yet: show all time,
        // with the cursor on today.
        _selectedKind = Kinds.Single(k => k.Kind == PeriodKind.AllTime);
        // The cursor, month and year must be set before RebuildYears, which reads _cursor and
        // _today.
        _cursor = _today;
        _selectedMonth = Months[_today.Month - 1];
        _selectedYear = _today.Year;
        RebuildYears();
        RebuildAnchors();
    }

    /// <summary>What the period dropdown offers, in display order.</summary>
    public IReadOnlyList<PeriodKindOption> Kinds { get; }

    /// <summary>The months the arbitrary-period pickers offer.</summary>
    public IReadOnlyList<MonthOption> Months { get; }

    /// <summary>The period the user chose.</summary>
    public PeriodKind Kind => SelectedKind.Kind;

    /// <summary>The lit anchor, when the open kind has one.</summary>
    public PeriodAnchor? Anchor => HasAnchorLevel ? _lit : null;

    /// <summary>Does the open kind anchor on "current" / "previous"?</summary>
    public bool HasAnchorLevel => Kind is PeriodKind.TradingDay or PeriodKind.TradingWeek or PeriodKind.TradingMonth;

    /// <summary>Does the open kind take two dates of its own?</summary>
    public bool IsCustomRange => Kind == PeriodKind.CustomRange;

    /// <summary>Day and week show the calendar.</summary>
    public bool ShowsDayPicker => Kind is PeriodKind.TradingDay or PeriodKind.TradingWeek;

    /// <summary>Month shows a month picker and a year picker.</summary>
    public bool ShowsMonthPickers => Kind == PeriodKind.TradingMonth;

    /// <summary>The calendar's caption: the week's range, or the cursor's day.</summary>
    public string CalendarCaption => Kind == PeriodKind.TradingWeek
        ? WeekRangeCaption
        : _cursor.ToString("d MMMM yyyy", CultureInfo.CurrentUICulture);

    /// <summary>Is the open kind a week?</summary>
    public bool IsWeekKind => Kind == PeriodKind.TradingWeek;

    /// <summary>
    /// Re-announced by OnCustomFromChanged, since it is computed and not stored.
    /// </summary>
    public string CustomFromCaption => Caption(CustomFrom);

    public string CustomToCaption => Caption(CustomTo);

    /// <summary>A written day — or a dash for a time no one chose.</summary>
    private static string Caption(DateTimeOffset? value)
        => value?.ToString("d MMMM yyyy", CultureInfo.CurrentUICulture) ?? "—";

    /// <summary>The cursor's week, written out.</summary>
    public string WeekRangeCaption
    {
        get
        {
            // PeriodCalculator gives the week holding the cursor; FormatWeekRange picks the
            // caption shape.
            var (monday, sunday) = PeriodCalculator.WeekBounds(_cursor);
            return FormatWeekRange(monday, sunday);
        }
    }

    /// <summary>Whatever is parked in the calendar.</summary>
    public DateTimeOffset? ArbitraryDate
    {
        // Midnight at offset zero, so the calendar reads back the cursor's date unchanged whatever
        // the local zone.
        get => new(_cursor.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        set
        {
            // A cleared calendar leaves the cursor where it was, with no callback.
            if (value is not { } chosen)
                return;

            // Takes the date part in the value's own offset, with no zone conversion.
            var day = DateOnly.FromDateTime(chosen.Date);
            // Re-setting the same day exits before any notification, so the getter's round trip
            // through the binding cannot loop.
            if (day == _cursor)
                return;

            _cursor = day;
            AfterCursorMoved();
        }
    }

    /// <summary>The year the arbitrary-period picker is on.</summary>
    /// <remarks>
    /// Not <c>[ObservableProperty]</c>: the picker edits this live (it is an
    /// editable combo box). A new year puts the cursor on the first day of the
    /// picked month.
    /// </remarks>
    public int SelectedYear
    {
        get => _selectedYear;
        set
        {
            // The same year or 0 changes nothing and fires no callback.
            if (value == _selectedYear || value == 0)
                return;

            _selectedYear = value;
            // For example, year 2023 with March picked puts the cursor on 2023-03-01.
            _cursor = new DateOnly(value, _selectedMonth.Number, 1);
            AfterCursorMoved();
        }
    }

    /// <summary>The month the arbitrary-period picker is on.</summary>
    public MonthOption SelectedMonth
    {
        get => _selectedMonth;
        set
        {
            // Null or the month already shown are ignored; the cursor moves to the 1st of the new
            // month in the current year.
            if (value is null || value.Number == _selectedMonth.Number)
                return;

            _selectedMonth = value;
            _cursor = new DateOnly(_selectedYear, value.Number, 1);
            AfterCursorMoved();
        }
    }

    /// <summary>
    /// Only day, week and month step; PeriodCalculator sets the lower bound from the earliest trade
    /// day.
    /// </summary>
    public bool CanStepBack => HasAnchorLevel && PeriodCalculator.CanStepBack(Kind, _cursor, _earliestTradeDay);

    /// <summary>
    /// The upper bound is today, not the last trade day.
    /// </summary>
    public bool CanStepForward => HasAnchorLevel && PeriodCalculator.CanStepForward(Kind, _cursor, _today);

    /// <summary>Anything beyond "all time" narrows the journal.</summary>
    public bool IsFiltering => Kind != PeriodKind.AllTime;

    /// <summary>
    /// The generated StepBackCommand reads CanStepBack; NotifyShape and SetTradeDays re-query it
    /// after changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStepBack))] private void StepBack() => StepBy(-1);

    [RelayCommand(CanExecute = nameof(CanStepForward))] private void StepForward() => StepBy(1);

    private void StepBy(int direction)
    {
        // Direction is -1 or +1; PeriodCalculator decides how far one step goes for the kind.
        _cursor = PeriodCalculator.Step(Kind, _cursor, direction);
        AfterCursorMoved();
    }

    /// <summary>Takes the first and the last trading day from the trades.</summary>
    public void SetTradeDays(IReadOnlyList<Trade> trades, TradingDayRules rules)
    {
        ArgumentNullException.ThrowIfNull(trades);
        // Two scans of the list; an empty list gives null for both ends.
        SetTradeDays(rules, EdgeTradingDay(trades, latest: false), EdgeTradingDay(trades, latest: true));
    }

    /// <param name="rules">How a time becomes a trading day — fixed by argument, never ambient.</param>
    public void SetTradeDays(TradingDayRules rules, DateOnly? earliest, DateOnly? latest)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // Today becomes the trading day of the current UTC instant under the rules; ParseExact
        // throws if the string is not yyyy-MM-dd.
        var today = DateOnly.ParseExact(
            TradingDayCalculator.Calculate(DateTimeOffset.UtcNow, rules).TradingDay,
            "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);

        SetTradeDays(today, earliest, latest);
    }

    /// <summary>The earliest or the latest trading day among the trades.</summary>
    /// <remarks>
    /// TradingDay is a string ("yyyy-MM-dd") and ordinal comparison keeps that order.
    /// </remarks>
    private static DateOnly? EdgeTradingDay(IReadOnlyList<Trade> trades, bool latest)
    {
        string? best = null;
        foreach (var trade in trades)
        {
            // Only a strictly later (or earlier) day replaces best, so ties keep the first trade
            // seen.
            if (best is not null && (latest
                ? string.CompareOrdinal(trade.TradingDay, best) <= 0
                : string.CompareOrdinal(trade.TradingDay, best) >= 0))
                continue;

            best = trade.TradingDay;
        }

        // No trades means null, which SetTradeDays reads as "no earliest/latest".
        return best is null
            ? null
            : DateOnly.ParseExact(best, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    /// <summary>The same, against a trading day the caller has already worked out.</summary>
    public void SetTradeDays(DateOnly today, DateOnly? earliest, DateOnly? latest)
    {
        _today = today;
        _earliestTradeDay = earliest;
        _lastTradeDay = latest;

        // Without an anchor level the cursor rides today.
        if (!HasAnchorLevel)
            _cursor = today;

        // A lit button that still names the same period moves with it: once
        // the newest trade lands, "last available" is that trade's own day,
        // and the button must already sit there rather than switch on later.
        if (_lit is { } anchor && PeriodCalculator.AnchorDay(Kind, anchor, today, latest) is { } moved)
            _cursor = moved;

        // The earliest trade year may widen the year list; the pickers follow a moved cursor.
        SyncMonthPickers();

        // "Last available" can only be pressed once some trade exists.
        foreach (var option in AnchorOptions)
            if (option.Anchor == PeriodAnchor.LastAvailable)
                option.IsEnabled = latest is not null;

        // Runs after the cursor and bounds are final, so the lit button matches the new today and
        // latest day.
        Relight();

        // The cursor may have moved, so its captions are re-announced too.
        OnPropertyChanged(nameof(CalendarCaption));
        OnPropertyChanged(nameof(WeekRangeCaption));
        OnPropertyChanged(nameof(Anchor));
        OnPropertyChanged(nameof(CanStepBack));
        OnPropertyChanged(nameof(CanStepForward));
        StepBackCommand.NotifyCanExecuteChanged();
        StepForwardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The journal list as this filter shows it.</summary>
    public IReadOnlyList<Trade> Apply(IReadOnlyList<Trade> trades)
    {
        ArgumentNullException.ThrowIfNull(trades);

        var (from, to) = Bounds();
        // All time hands back the same list instance; a custom range with neither date still goes
        // through Filter.
        return from is null && to is null && Kind != PeriodKind.CustomRange
            ? trades
            : PeriodCalculator.Filter(trades, from, to);
    }

    /// <summary>The window (<c>yyyy-MM-dd</c>, both inclusive), or no limit at all.</summary>
    public (string? From, string? To) Bounds()
    {
        if (Kind == PeriodKind.AllTime)
            return (null, null);

        // Either end may be null, meaning that side is open; the date part is written in the
        // value's own offset.
        if (Kind == PeriodKind.CustomRange)
            return (CustomFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    CustomTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        // When the calculator gives no window, the filter has no limit.
        return PeriodCalculator.Bounds(Kind, _cursor) is { } bounds
            ? (bounds.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                bounds.Item2.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            : (null, null);
    }

    private void SelectAnchor(PeriodAnchor anchor)
    {
        // An anchor the calculator gives no day for leaves the cursor, the press and the highlight
        // untouched.
        if (PeriodCalculator.AnchorDay(Kind, anchor, _today, _lastTradeDay) is not { } day)
            return;

        // Recorded before AfterCursorMoved so Relight prefers this anchor over others that fit the
        // same period.
        _pressed = anchor;
        _cursor = day;
        AfterCursorMoved();
    }

    private void AfterCursorMoved()
    {
        // Pickers sync first so the notifications carry settled values, Relight runs before
        // NotifyShape reports Anchor, and the callback runs last on a settled state.
        SyncMonthPickers();
        Relight();
        NotifyShape();
        _changed();
    }

    /// <summary>
    /// Does the cursor now stand in the period the anchor names?
    /// </summary>
    /// <remarks>
    /// Week and month compare by the period, not by the day.
    /// </remarks>
    private bool SamePeriod(DateOnly left, DateOnly right) => Kind switch
    {
        PeriodKind.TradingWeek => PeriodCalculator.WeekStart(left) == PeriodCalculator.WeekStart(right),
        PeriodKind.TradingMonth => left.Year == right.Year && left.Month == right.Month,
        _ => left == right,
    };

    /// <summary>
    /// Re-derives the highlight from the cursor's own history.
    /// </summary>
    /// <remarks>
    /// A press remembers its anchor, and that memory wins while it still fits.
    /// Otherwise the first anchor that fits lights; anything that settles no
    /// anchor lights none at all.
    /// </remarks>
    private void Relight()
    {
        // Kinds without anchors clear both the press and the highlight.
        if (!HasAnchorLevel)
        {
            _lit = null;
            _pressed = null;
            return;
        }

        // For example, after pressing Previous, the cursor stays in that period until stepping
        // takes it out.
        if (_pressed is { } pressed && Fits(pressed))
        {
            Light(pressed);
            return;
        }

        // Preference order when nothing pressed fits: Current, then Previous, then LastAvailable;
        // the winner becomes the new press.
        foreach (var anchor in new[] { PeriodAnchor.Current, PeriodAnchor.Previous, PeriodAnchor.LastAvailable })
        {
            if (!Fits(anchor))
                continue;

            _pressed = anchor;
            Light(anchor);
            return;
        }

        // A cursor no anchor reaches, e.g. after stepping further back, lights no button.
        _pressed = null;
        Light(null);
    }

    /// <summary>Would the anchor's own arithmetic land on this period?</summary>
    private bool Fits(PeriodAnchor anchor)
        => PeriodCalculator.AnchorDay(Kind, anchor, _today, _lastTradeDay) is { } day
            && SamePeriod(day, _cursor);

    private void Light(PeriodAnchor? anchor)
    {
        // Each option is told whether it is the one; null turns them all off.
        _lit = anchor;
        foreach (var option in AnchorOptions)
            option.Tell(option.Anchor == anchor);       // one toggle at a time, none too
    }

    private void SyncMonthPickers()
    {
        // Writes backing fields, not properties, so the setters do not reset the cursor to the 1st
        // of the month.
        _selectedYear = _cursor.Year;
        _selectedMonth = Months[_cursor.Month - 1];
        RebuildYears();
        OnPropertyChanged(nameof(SelectedYear));
        OnPropertyChanged(nameof(SelectedMonth));
        OnPropertyChanged(nameof(ArbitraryDate));
    }

    /// <summary>
    /// Earliest trade year (today's, before the first load) through the current
    /// year, widened to take in the cursor.
    /// </summary>
    /// <remarks>
    /// Rebuilds only when the range really changed: wiping and refilling a
    /// collection the arbitrary-period picker is editable on knocks its
    /// half-typed year out from under the typist.
    /// </remarks>
    private void RebuildYears()
    {
        // Example: earliest trade in 2021, today 2024, cursor in 2019 gives 2019 to 2024; with no
        // trades the start is today's year.
        var earliest = _earliestTradeDay?.Year ?? _today.Year;
        var from = Math.Min(earliest, _cursor.Year);
        var to = Math.Max(_today.Year, _cursor.Year);

        var years = Enumerable.Range(from, to - from + 1).ToList();
        // The same list leaves the collection untouched, with no Clear and no refill.
        if (Years.SequenceEqual(years))
            return;

        Years.Clear();
        foreach (var year in years)
            Years.Add(year);
    }

    private void NotifyShape()
    {
        // Every computed property that depends on the kind or the cursor is raised, since none are
        // stored.
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(Anchor));
        OnPropertyChanged(nameof(HasAnchorLevel));
        OnPropertyChanged(nameof(IsCustomRange));
        OnPropertyChanged(nameof(ShowsDayPicker));
        OnPropertyChanged(nameof(ShowsMonthPickers));
        OnPropertyChanged(nameof(WeekRangeCaption));
        OnPropertyChanged(nameof(CalendarCaption));
        OnPropertyChanged(nameof(IsWeekKind));
        OnPropertyChanged(nameof(ArbitraryDate));
        OnPropertyChanged(nameof(IsFiltering));
        OnPropertyChanged(nameof(CanStepBack));
        OnPropertyChanged(nameof(CanStepForward));
        StepBackCommand.NotifyCanExecuteChanged();
        StepForwardCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedKindChanged(PeriodKindOption value)
    {
        // The cursor keeps its day across a kind change; only the anchors, pickers and derived
        // properties are refreshed.
        RebuildAnchors();
        SyncMonthPickers();
        NotifyShape();
        _changed();
    }

    partial void OnCustomFromChanged(DateTimeOffset? value)
    {
        // The caption is computed, so its change is raised by hand before the callback.
        OnPropertyChanged(nameof(CustomFromCaption));
        _changed();
    }

    partial void OnCustomToChanged(DateTimeOffset? value)
    {
        // Same as CustomFrom: refresh the computed caption, then tell the owner.
        OnPropertyChanged(nameof(CustomToCaption));
        _changed();
    }

    /// <summary>
    /// Refills the anchor buttons for the open kind (none for all time and a custom range); a day
    /// names its anchors today and yesterday.
    /// </summary>
    private void RebuildAnchors()
    {
        AnchorOptions.Clear();
        if (!HasAnchorLevel)
        {
            Relight();
            return;
        }

        var day = Kind == PeriodKind.TradingDay;
        AnchorOptions.Add(new PeriodAnchorViewModel(PeriodAnchor.Current,
            day ? Strings.PeriodAnchorToday : Strings.PeriodAnchorCurrent, SelectAnchor));
        AnchorOptions.Add(new PeriodAnchorViewModel(PeriodAnchor.Previous,
            day ? Strings.PeriodAnchorYesterday : Strings.PeriodAnchorPrevious, SelectAnchor));
        AnchorOptions.Add(new PeriodAnchorViewModel(PeriodAnchor.LastAvailable,
            Strings.PeriodAnchorLastAvailable, SelectAnchor) { IsEnabled = _lastTradeDay is not null });
        Relight();
    }

    /// <summary>The week caption.</summary>
    internal static string FormatWeekRange(DateOnly from, DateOnly to)
    {
        // One culture for all three branches: mixing CurrentCulture and
        // CurrentUICulture splits the caption across cultures whenever the two
        // differ, which is exactly when nobody notices.
        var culture = CultureInfo.CurrentUICulture;
        // Genitive abbreviated names, indexed by month - 1.
        var months = culture.DateTimeFormat.AbbreviatedMonthGenitiveNames;

        // A week from 30 Dec to 5 Jan crosses years and writes both years; one that crosses only a
        // month writes the year once; otherwise the month appears once.
        if (from.Year != to.Year)
            return string.Format(culture, Strings.FormatWeekRangeAcrossYears,
                from.Day, months[from.Month - 1], from.Year,
                to.Day, months[to.Month - 1], to.Year);

        if (from.Month != to.Month)
            return string.Format(culture, Strings.FormatWeekRangeAcrossMonths,
                from.Day, months[from.Month - 1],
                to.Day, months[to.Month - 1], to.Year);

        return string.Format(culture, Strings.FormatWeekRange,
            from.Day, to.Day, months[from.Month - 1], from.Year);
    }
}
