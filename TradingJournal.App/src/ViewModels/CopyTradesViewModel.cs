/*
 * Holds the trade part of a copy: whether trades are copied at all, which instruments, and which
 * period. Every instrument toggle, period change or checkbox change goes through Recount. Recount
 * rebuilds the TradeSelection and asks the supplied count function how many source trades it
 * keeps. It then notifies the dependent properties before calling the owner's callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Trading;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

public sealed partial class CopyTradesViewModel : ObservableObject
{
    private readonly Func<TradeSelection, int> _count;
    private readonly Action _onChanged;
    private readonly int _total;

    public CopyTradesViewModel(int total, IReadOnlyList<CopyItemViewModel> instruments,
        TradingDayRules sourceRules, (string? From, string? To) sourceTradeDays,
        Func<TradeSelection, int> count, Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        ArgumentNullException.ThrowIfNull(sourceRules);
        ArgumentNullException.ThrowIfNull(count);
        ArgumentNullException.ThrowIfNull(onChanged);
        _total = total;
        _count = count;
        _onChanged = onChanged;
        Instruments = instruments;
        foreach (CopyItemViewModel instrument in Instruments)
        {
            // This replaces any callback the item already had, so these items report only to this
            // view model.
            instrument.Changed = Recount;
        }
        Period = new PeriodFilterViewModel(Recount);
        Period.SetTradeDays(sourceRules, ParseDay(sourceTradeDays.From), ParseDay(sourceTradeDays.To));
        // Nothing is checked yet, so the match count starts at the full total without calling the
        // count function.
        _matched = total;
    }

    public PeriodFilterViewModel Period { get; }

    /// <summary>Every instrument the account traded, so it can be narrowed down.</summary>
    public IReadOnlyList<CopyItemViewModel> Instruments { get; }

    public string InstrumentsSummary
    {
        get
        {
            List<CopyItemViewModel> chosen = Instruments.Where(instrument => instrument.IsSelected).ToList();
            if (chosen.Count == 0)
            {
                return Strings.LabelCopyInstrumentsNone;
            }

            if (chosen.Count == Instruments.Count)
            {
                return Strings.Format(Strings.LabelCopyInstrumentsAll, Instruments.Count);
            }

            // With 2 of 6 chosen, the short labels are joined by commas. With 4 of 6 chosen, only
            // the counts are shown.
            if (chosen.Count > 3)
            {
                return Strings.Format(Strings.LabelCopyInstrumentsSome, chosen.Count, Instruments.Count);
            }

            return string.Join(", ", chosen.Select(instrument => instrument.ShortLabel));
        }
    }

    /// <summary>The instrument header is all-or-nothing, so <c>Copy all</c> can always carry the account.</summary>
    public bool? AllInstruments
    {
        get
        {
            int chosen = Instruments.Count(instrument => instrument.IsSelected);
            // For example, 4 instruments with 2 chosen reads as null. The setter turns null into
            // false and clears all instruments, and each item's change triggers Recount.
            return chosen == 0 ? false : chosen == Instruments.Count ? true : null;
        }
        set
        {
            bool target = value ?? false;
            foreach (CopyItemViewModel instrument in Instruments)
            {
                instrument.IsSelected = target;
            }
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanded))]
    private bool _isChecked;

    /// <summary>How many of the source's trades the chosen period and instruments keep.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label))]
    private int _matched;
    public bool IsAvailable => _total > 0;

    public bool IsExpanded => IsChecked;

    public string Label => Matched == _total
        ? Strings.Format(Strings.LabelCopyTrades, _total)
        : Strings.Format(Strings.LabelCopyTradesPartial, Matched, _total);

    public TradeSelection? Selection
    {
        get
        {
            // An unchecked section copies no trades, so it yields no selection and Recount falls
            // back to the total.
            if (!IsChecked)
            {
                return null;
            }
            (string? from, string? to) = Period.Bounds();
            List<int> instrumentIds = Instruments.Where(instrument => instrument.IsSelected).Select(instrument => instrument.Id).ToList();
            return new TradeSelection(from, to, instrumentIds);
        }
    }

    private static DateOnly? ParseDay(string? day)
        => day is null ? null : DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void Recount()
    {
        TradeSelection? selection = Selection;
        // Selection is read once, and the count function is only called while trades are checked.
        Matched = selection is null ? _total : _count(selection);
        OnPropertyChanged(nameof(Selection));
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(InstrumentsSummary));
        OnPropertyChanged(nameof(AllInstruments));
        _onChanged();
    }

    partial void OnIsCheckedChanged(bool value)
    {
        foreach (CopyItemViewModel instrument in Instruments)
        {
            // Checking selects every instrument and unchecking clears them all. Each changed item
            // already calls Recount, and the call below also covers the case where no item
            // changed.
            instrument.IsSelected = value;
        }
        Recount();
    }
}
