/*
 * The Journal tab through MainWindowViewModel as the program joins it: the trades list with its
 * tags, badges, risk and balance, sorting, the column layout, the filters, selection, the header
 * and the details pane. The journal holds three closed trades of two symbols and two strategies;
 * every preference lives in the journal's own temporary folder, and a second window built on the
 * same folder stands for the next start.
 */
using TradingJournal.App.Resources;
using TradingJournal.App.Settings;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Every test gets a new instance, so the constructor builds a fresh journal and Dispose removes it
/// afterwards. Across the three trades, only Tuesday's NQ trade is run through the discipline and
/// auto-tag checks. Only Wednesday's ES trade carries manual tags and a screenshot. Only Monday's
/// ES trade has a checklist result and notes.
/// </summary>
public sealed class JournalTabTests : IDisposable
{
    /// <summary>Monday 10:00 in New York: trading day 2024-03-04; the next trades follow a day apart.</summary>
    private static readonly DateTimeOffset Monday = new(2024, 3, 4, 15, 0, 0, TimeSpan.Zero);

    private readonly TestJournal _journal = new();
    /// <summary>
    /// A second account with no trades, so a test can reach the empty-journal state just by
    /// switching accounts.
    /// </summary>
    private readonly int _emptyAccountId;
    /// <summary>
    /// The three trade ids open a day apart in the order Monday, Tuesday, Wednesday, which the sort
    /// and period tests rely on.
    /// </summary>
    private readonly int _esMonday;
    private readonly int _nqTuesday;
    private readonly int _esWednesday;
    /// <summary>
    /// Kept so a test can add a Breakout trade after construction.
    /// </summary>
    private readonly int _breakoutId;

    /// <summary>
    /// The order of the steps matters: strategies before the trades that reference them, the
    /// checklist item before its result, and all trades before the tags, the attachment and the two
    /// evaluations that point at them.
    /// </summary>
    public JournalTabTests()
    {
        var f = _journal.Factory;
        var accountId = _journal.DefaultAccountId;
        _emptyAccountId = new AccountRepository(f).Create("Empty", "USD");
        var strategies = new StrategyRepository(f);
        // The chained assignment stores the Breakout id in the field and in the local at once.
        var breakout = _breakoutId = strategies.Create(accountId, "Breakout");
        var reversal = strategies.Create(accountId, "Reversal");
        var checklists = new ChecklistRepository(f);
        // The one required item on Breakout. Only Monday's trade gets a result for it. Tuesday is
        // a Reversal trade, which has no checklist, so its details show none.
        var plan = checklists.AddItem(breakout, "Level marked", isRequired: true, sortOrder: 0);

        // The stop is 10 points under the 5000 entry, and the exit is 2 points above it. The row
        // test expects 500.00 risk and 100.00 net for this one contract, which is 50 per point.
        _esMonday = Trade("ES", Monday, 1, 4990, breakout, "Waited for the retest");
        // There is no stop, so no risk can be computed, and the quantity of 3 exceeds the size
        // limit of 2 set below.
        _nqTuesday = Trade("NQ", Monday.AddDays(1), 3, null, reversal, null);
        _esWednesday = Trade("ES", Monday.AddDays(2), 1, 4990, reversal, null);
        // Marks the required plan item as done for Monday only.
        checklists.SaveResults(_esMonday, [(plan, true)]);

        var tags = new TagRepository(f);
        // The groups are found by Code. Single throws unless exactly one group has each code.
        var groups = tags.GetGroups();
        var pullback = tags.Create(accountId, groups.Single(g => g.Code == "pattern").Id, "Pullback");
        var calm = tags.Create(accountId, groups.Single(g => g.Code == "emotion").Id, "Calm");
        // Wednesday is expected to show Pullback under Pattern, Calm under Emotion, and an empty
        // Mistake.
        tags.SetTradeTags(_esWednesday, [pullback, calm]);
        // An Entry-role attachment, which sets the row's HasScreenshots flag and gives one item in
        // the details pane.
        new AttachmentService(new AttachmentRepository(f))
            .Add(_esWednesday, [1, 2, 3], [4], AttachmentRole.Entry, "entry.png");

        // A size rule the NQ trade breaks, and the no-stop auto-tag it earns.
        var trades = new TradeRepository(f);
        // The limit is 2 and the severity is "critical", so the three-lot NQ trade raises a
        // critical violation.
        new DisciplineRuleRepository(f).Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(2), Severity = "critical",
        });
        // Only Tuesday's trade is evaluated, so the other two show no violation.
        new DisciplineService(trades, new DisciplineRuleRepository(f), new RuleViolationRepository(f), tags, checklists)
            .EvaluateSingle(_nqTuesday);
        var tagRules = new TagRuleRepository(f);
        // The account's NoStopLoss rule is found with Single, copied with IsEnabled switched on,
        // and saved before the evaluation below.
        tagRules.Update(tagRules.GetAll(accountId).Single(r => r.RuleType == TagRuleType.NoStopLoss) with { IsEnabled = true });
        // As with discipline, only Tuesday is evaluated. Its row then reports auto-tags and a
        // Mistake ending in "*".
        new AutoTagService(trades, tagRules, new AutoTagResultRepository(f)).EvaluateSingle(_nqTuesday);
    }

    public void Dispose() => _journal.Dispose();

    /// <summary>A closed long trade held ten minutes, two points up.</summary>
    private int Trade(string symbol, DateTimeOffset openedAt, double quantity, double? stopLoss, int strategyId,
        string? notes)
    {
        // ES enters at 5000 and any other symbol at 18000. The exit is always entry + 2, so every
        // trade closes two points up.
        var entry = symbol == "ES" ? 5000 : 18000;
        // Each trade is built with its instrument and the CME trading-day rules. Insert returns
        // the new id, which the fields keep.
        return new TradeRepository(_journal.Factory).Insert(TradeFactory.Create(new TradeInput
        {
            AccountId = _journal.DefaultAccountId, StrategyId = strategyId, Direction = TradeDirection.Long,
            OpenedAt = openedAt, ClosedAt = openedAt.AddMinutes(10), Quantity = quantity,
            EntryPrice = entry, ExitPrice = entry + 2, StopLossPrice = stopLoss, Notes = notes,
        }, _journal.Instrument(symbol), TradingDayRules.Cme));
    }

    /// <summary>
    /// Returns ids in on-screen order, so sort assertions can compare sequences. Tests where order
    /// does not matter call Order() on the result.
    /// </summary>
    private static int[] Shown(MainWindowViewModel window) => window.Trades.Select(row => row.TradeId).ToArray();

    /// <summary>
    /// Single throws if the trade is not in the current list, which doubles as an assertion that it
    /// is shown.
    /// </summary>
    private static TradeListItemViewModel Row(MainWindowViewModel window, int tradeId) =>
        window.Trades.Single(row => row.TradeId == tradeId);

    /// <summary>
    /// Opens the settings file in the journal's folder, the same file the windows built by
    /// TestMainWindow read. This lets a test plant values before a window loads them.
    /// </summary>
    private AppScopedSettings Settings() => new(Path.Combine(_journal.Directory, AppScopedSettings.FileName));

    [Fact]
    public void The_list_shows_each_trade_with_its_tags_badges_and_risk_and_an_empty_account_offers_the_demo()
    {
        var window = TestMainWindow.Build(_journal);

        Assert.Equal(3, window.Trades.Count);
        var monday = Row(window, _esMonday);
        Assert.Equal(("ES", "Breakout", "500.00", "100.00"), (monday.Symbol, monday.Strategy, monday.Risk, monday.NetPnl));
        var tuesday = Row(window, _nqTuesday);
        Assert.Equal(("NQ", Strings.PreviewNotAvailable), (tuesday.Symbol, tuesday.Risk));
        Assert.EndsWith("*", tuesday.Mistake);
        Assert.True(tuesday.HasAutoTags && tuesday.HasCriticalViolation && !tuesday.HasScreenshots);
        var wednesday = Row(window, _esWednesday);
        Assert.Equal(("Pullback", "Calm", ""), (wednesday.Pattern, wednesday.Emotion, wednesday.Mistake));
        Assert.True(wednesday.HasScreenshots && !wednesday.HasAnyViolation);
        // The two ES trades at 100.00 each leave 120.00 of the expected 320.00 for the three-lot
        // NQ trade.
        Assert.Equal("320.00 USD", window.CurrentBalance);
        Assert.False(window.IsEmptyJournal);

        // Changing the account reloads the list, here with the account that has no trades.
        window.SelectedAccount = window.Accounts.Single(account => account.Id == _emptyAccountId);

        Assert.Empty(window.Trades);
        // The demo offer goes with a journal that is empty, not with a list that filters left
        // empty.
        Assert.True(window.IsEmptyJournal && window.ShowEmptyJournalDemoOffer);
        Assert.True(window.SwitchDemoJournalCommand.CanExecute(null));
    }

    [Fact]
    public void A_header_click_sorts_the_list_again_flips_it_and_the_next_start_keeps_it()
    {
        var window = TestMainWindow.Build(_journal);

        // The first click on Opened sorts ascending (Monday, Tuesday, Wednesday), and the second
        // click reverses it.
        window.SortOpened.SortCommand.Execute(null);
        Assert.Equal([_esMonday, _nqTuesday, _esWednesday], Shown(window));
        window.SortOpened.SortCommand.Execute(null);
        Assert.Equal([_esWednesday, _nqTuesday, _esMonday], Shown(window));
        // "▼" marks the active column when it is descending, and "●" marks a column that is not
        // sorting.
        Assert.Equal(("▼", "●"), (window.SortOpened.SortGlyph, window.SortNet.SortGlyph));

        // A second window on the same folder stands for the next start and must restore the
        // descending Opened sort.
        var next = TestMainWindow.Build(_journal);
        Assert.Equal([_esWednesday, _nqTuesday, _esMonday], Shown(next));
        Assert.True(next.SortOpened.IsActive && next.SortOpened.IsDescending);
    }

    [Fact]
    public void The_column_layout_previews_live_resets_saves_and_is_kept_with_the_widths()
    {
        var window = TestMainWindow.Build(_journal);
        string[] defaults = ["Day", "Symbol", "Net"];
        // The layout starts in the order Net, Day, Symbol, with Net and Day visible, and the
        // defaults are Day, Symbol, Net. Moving Net down from the first row gives the Day, Net,
        // Symbol order asserted below.
        var layout = new ColumnLayoutViewModel(["Net", "Day", "Symbol"],
            defaults.ToDictionary(key => key, key => key + " label"), new HashSet<string> { "Net", "Day" }, defaults);
        var previews = 0;
        var closed = 0;
        layout.LayoutChanged += (_, _) => previews++;
        layout.CloseRequested += (_, _) => closed++;

        layout.Rows[2].IsVisible = true;
        layout.SelectedRow = layout.Rows[0];
        layout.MoveDownCommand.Execute(null);
        Assert.Equal(["Day", "Net", "Symbol"], layout.OrderedKeys);
        layout.ResetCommand.Execute(null);
        Assert.Equal(defaults, layout.OrderedKeys);
        // Three previews, one LayoutChanged for each of the three edits above: the visibility
        // change, the move and the reset.
        Assert.Equal((3, 3), (previews, layout.VisibleCount));
        // After the reset, Rows[1] is Symbol. Hiding it leaves Day and Net visible, in that order.
        layout.Rows[1].IsVisible = false;
        layout.SaveCommand.Execute(null);
        Assert.True(layout.IsConfirmed);
        Assert.Equal(1, closed);

        // Only visible keys are saved, in layout order, which is why the next window loads Day,
        // Net.
        window.SaveVisibleColumnKeys(layout.OrderedKeys.Where(layout.VisibleKeys.Contains).ToList());
        window.SaveColumnWidths(new Dictionary<string, double> { ["Net"] = 120 });
        var next = TestMainWindow.Build(_journal);
        Assert.Equal(["Day", "Net"], next.LoadVisibleColumnKeys());
        Assert.Equal(120, next.LoadColumnWidths()["Net"]);
    }

    [Fact]
    public void Symbol_strategy_and_period_filters_cut_the_list_and_the_analysis()
    {
        var window = TestMainWindow.Build(_journal);
        var filter = window.Filter;

        // ES keeps Monday and Wednesday.
        filter.SelectedSymbol = filter.Symbols.Single(option => option.Symbol == "ES");
        Assert.Equal([_esMonday, _esWednesday], Shown(window).Order());
        // Adding Reversal drops Monday, which is a Breakout trade.
        filter.SelectedStrategy = filter.Strategies.Single(option => option.Label == "Reversal");
        Assert.Equal([_esWednesday], Shown(window));
        Assert.Single(window.EquityPoints);
        // The first option of each picker clears that filter, since Tuesday's NQ trade becomes
        // reachable again below.
        filter.SelectedSymbol = filter.Symbols[0];
        filter.SelectedStrategy = filter.Strategies[0];

        var period = filter.Period;
        period.SelectedKind = period.Kinds.Single(kind => kind.Kind == PeriodKind.TradingDay);
        // The last available trading day is the newest day with trades, here Wednesday.
        period.AnchorOptions.Single(anchor => anchor.Anchor == PeriodAnchor.LastAvailable).IsSelected = true;
        Assert.Equal([_esWednesday], Shown(window));
        // One step back lands on Tuesday. The metrics follow the period, counting one trade.
        period.StepBackCommand.Execute(null);
        Assert.Equal([_nqTuesday], Shown(window));
        Assert.Equal("1", window.Metrics!.TradeCount);

        period.SelectedKind = period.Kinds.Single(kind => kind.Kind == PeriodKind.CustomRange);
        // The range runs from 5 March to 6 March at midnight UTC. Wednesday's trade at 15:00 on 6
        // March is still included, so the To date counts as a whole day.
        period.CustomFrom = new DateTimeOffset(2024, 3, 5, 0, 0, 0, TimeSpan.Zero);
        period.CustomTo = new DateTimeOffset(2024, 3, 6, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal([_nqTuesday, _esWednesday], Shown(window).Order());

        filter.ToggleBarCommand.Execute(null);
        Assert.True(window.IsFilterBarOnScreen);
        // IsFilterBarOnScreen also depends on the page. Page 5 hides the bar, while the stored
        // IsBarVisible stays on for the next start.
        window.SelectedPageIndex = 5;
        Assert.False(window.IsFilterBarOnScreen);
        Assert.True(TestMainWindow.Build(_journal).Filter.IsBarVisible);
    }

    [Fact]
    public void A_custom_range_ending_before_it_starts_shows_the_filtered_empty_state()
    {
        var window = TestMainWindow.Build(_journal);
        var period = window.Filter.Period;

        period.SelectedKind = period.Kinds.Single(kind => kind.Kind == PeriodKind.CustomRange);
        // From lies after To, which matches no trade at all.
        period.CustomFrom = new DateTimeOffset(2024, 3, 6, 0, 0, 0, TimeSpan.Zero);
        period.CustomTo = new DateTimeOffset(2024, 3, 4, 0, 0, 0, TimeSpan.Zero);

        Assert.Empty(window.Trades);
        // This is the filtered empty state, not the empty journal, so the demo offer logic does
        // not apply.
        Assert.True(window.IsEmptyForFilters && !window.IsEmptyJournal);
        Assert.Empty(window.EquityPoints);
    }

    [Fact]
    public void A_lit_last_month_with_trades_moves_to_a_newer_trade_and_its_pickers_follow()
    {
        var window = TestMainWindow.Build(_journal);
        var period = window.Filter.Period;
        period.SelectedKind = period.Kinds.Single(kind => kind.Kind == PeriodKind.TradingMonth);
        period.AnchorOptions.Single(anchor => anchor.Anchor == PeriodAnchor.LastAvailable).IsSelected = true;
        // The lit last-available anchor resolves to March 2024, the newest month with trades.
        Assert.Equal((2024, 3), (period.SelectedYear, period.SelectedMonth.Number));

        // The trade is written straight to the repository, so the window learns of it only at the
        // next reload.
        var april = Trade("ES", Monday.AddMonths(1), 1, 4990, _breakoutId, null);
        // Changing the filter reloads the list. The lit anchor then moves to the newest month,
        // April, and the year and month pickers follow.
        window.Filter.SelectedSymbol = window.Filter.Symbols.Single(option => option.Symbol == "ES");

        Assert.Equal([april], Shown(window));
        Assert.Equal((2024, 4), (period.SelectedYear, period.SelectedMonth.Number));
    }

    [Fact]
    public void One_selected_trade_fills_the_details_two_enable_bulk_edit_and_a_reload_keeps_what_is_shown()
    {
        var window = TestMainWindow.Build(_journal);
        IReadOnlyList<int>? restored = null;
        // Captures the ids the window asks the view to select again after a reload.
        window.SelectionRestoreRequested += (_, ids) => restored = ids;

        window.SetSelectedTrades([_esMonday]);
        Assert.Equal("Breakout", window.TradeDetails?.StrategyName);
        Assert.False(window.BulkEditCommand.CanExecute(null));

        // With two trades selected, the details pane empties and bulk edit becomes available.
        window.SetSelectedTrades([_esMonday, _nqTuesday]);
        Assert.Null(window.TradeDetails);
        Assert.True(window.HasBulkSelection && window.BulkEditCommand.CanExecute(null));

        // The ES filter drops Tuesday's NQ trade. Only Monday, which is still shown, is restored,
        // and its details return.
        window.Filter.SelectedSymbol = window.Filter.Symbols.Single(option => option.Symbol == "ES");
        Assert.Equal([_esMonday], restored);
        Assert.Equal([_esMonday], window.SelectedTradeIds);
        Assert.Equal("Breakout", window.TradeDetails?.StrategyName);
    }

    [Fact]
    public void The_header_collapses_and_stays_collapsed_at_the_next_start()
    {
        var window = TestMainWindow.Build(_journal);

        window.ToggleHeaderCommand.Execute(null);

        // The tooltip switches to the expand action once the header is collapsed.
        Assert.Equal((true, Strings.ActionExpandHeader), (window.IsHeaderCollapsed, window.HeaderToggleTip));
        Assert.True(TestMainWindow.Build(_journal).IsHeaderCollapsed);
    }

    [Fact]
    public void The_details_pane_width_is_kept_for_the_next_start()
    {
        TestMainWindow.Build(_journal).SaveTradeDetailsWidthShare(0.4);

        Assert.Equal(0.4, TestMainWindow.Build(_journal).TradeDetailsWidthShare);
    }

    [Fact]
    public void Unreadable_stored_preferences_leave_the_defaults()
    {
        // Each value is one the window rejects: an unknown sort direction, a width share of 1, a
        // word that is not a boolean, and broken JSON.
        var settings = Settings();
        settings.Set("ui.trades.sort", "Net:sideways");
        settings.Set("ui.trades.details_width", "1");
        settings.Set("ui.header.collapsed", "yes");
        settings.Set("ui.trades.visible_columns.v2", "[not json");

        var window = TestMainWindow.Build(_journal);

        // No sort column is active.
        Assert.DoesNotContain(new[] { window.SortDay, window.SortOpened, window.SortNet }, column => column.IsActive);
        Assert.Equal(MainWindowViewModel.DefaultTradeDetailsWidthShare, window.TradeDetailsWidthShare);
        Assert.False(window.IsHeaderCollapsed);
        Assert.Null(window.LoadVisibleColumnKeys());
    }

    [Fact]
    public void The_details_pane_shows_strategy_checklist_tags_notes_violations_auto_tags_and_screenshots()
    {
        var window = TestMainWindow.Build(_journal);

        window.SetSelectedTrades([_esMonday]);
        var monday = window.TradeDetails!;
        Assert.Equal(("Breakout", "Waited for the retest"), (monday.StrategyName, monday.Notes));
        // The one checklist item is checked, because of the result saved for Monday in the
        // constructor.
        Assert.True(Assert.Single(monday.ChecklistItems).IsChecked);
        Assert.False(monday.HasTags || monday.Violations.HasItems || monday.Screenshots.HasScreenshots);

        window.SetSelectedTrades([_nqTuesday]);
        var tuesday = window.TradeDetails!;
        // One critical violation, from the size rule.
        Assert.True(Assert.Single(tuesday.Violations.Items).IsCritical);
        Assert.Single(tuesday.AutoTags.Items);
        // Reversal has no checklist, and Tuesday's trade has no notes.
        Assert.False(tuesday.HasNotes || tuesday.HasChecklist);

        window.SetSelectedTrades([_esWednesday]);
        var wednesday = window.TradeDetails!;
        // The tags are grouped by tag group, with Pullback before Calm.
        Assert.Equal(["Pullback", "Calm"], wednesday.TagGroups.SelectMany(group => group.TagNames));
        Assert.Single(wednesday.Screenshots.Items);
    }
}
