/*
 * The analysis pages through the main window's view model, joined as the program joins it, on a
 * journal of twelve closed ES trades over four days: performance (curves, markers, metrics),
 * slices by tag group and confluence, insight cards and rule switches, and the discipline
 * dashboard, and the performance plots' gestures in the main window; each page follows the
 * strategy filter and the account, and an account with no closed trades shows the empty states.
 *
 * The trades, one contract each ($50 a point) unless noted, opened 30 minutes apart and held ten:
 *   day 1 (2024-03-04): #1 +200 (ORB, Breakout), #2 -100 (ORB, Pullback), #3 +150 (ORB, Breakout)
 *   day 2 (2024-03-05): #4 -250 (Pullback, FOMO), #5 -50 (Pullback, FOMO), #6 +300 (Breakout),
 *                       #7 +100 (Pullback; 4th trade of the day)
 *   day 3 (2024-03-06): #8 +400 (two contracts, Breakout), #9 -150 (Pullback, FOMO), #10 0
 *   day 4 (2024-03-07): #11 +50, #12 -200 (FOMO)
 * Starting balance 10,000 USD; net +450.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using ScottPlot.Avalonia;
using TradingJournal.App.ViewModels;
using TradingJournal.App.Views;
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

public sealed class AnalysisTests : IDisposable
{
    private readonly TestJournal _journal = new();
    private readonly int _account;
    private readonly int _orb;
    private readonly int _breakout;
    private readonly int _pullback;
    private readonly int _fomo;

    public AnalysisTests()
    {
        var f = _journal.Factory;
        _account = _journal.DefaultAccountId;
        new AccountRepository(f).Update(_account, "Default", "USD", 1_000_000, null, null);
        var tags = new TagRepository(f);
        var groups = tags.GetGroups().ToDictionary(group => group.Code, group => group.Id);
        _breakout = tags.Create(_account, groups["pattern"], "Breakout");
        _pullback = tags.Create(_account, groups["pattern"], "Pullback");
        _fomo = tags.Create(_account, groups["mistake"], "FOMO");
        _orb = new StrategyRepository(f).Create(_account, "ORB");
        var checklists = new ChecklistRepository(f);
        var plan = checklists.AddItem(_orb, "Plan written", true, 0);
        var level = checklists.AddItem(_orb, "At a level", true, 1);

        (double Exit, double Qty, int? Strategy, int[] Tags)[] trades =
        [
            (5004, 1, _orb, [_breakout]), (4998, 1, _orb, [_pullback]), (5003, 1, _orb, [_breakout]),
            (4995, 1, null, [_pullback, _fomo]), (4999, 1, null, [_pullback, _fomo]), (5006, 1, null, [_breakout]),
            (5002, 1, null, [_pullback]),
            (5004, 2, null, [_breakout]), (4997, 1, null, [_pullback, _fomo]), (5000, 1, null, []),
            (5001, 1, null, []), (4996, 1, null, [_fomo]),
        ];
        int[] dayOf = [4, 4, 4, 5, 5, 5, 5, 6, 6, 6, 7, 7];
        var ids = new int[trades.Length];
        for (var i = 0; i < trades.Length; i++)
        {
            var opened = new DateTimeOffset(2024, 3, dayOf[i], 14, 30, 0, TimeSpan.Zero).AddMinutes(30 * i);
            ids[i] = Trade(_account, opened, trades[i].Exit, trades[i].Qty, trades[i].Strategy);
            tags.SetTradeTags(ids[i], trades[i].Tags);
        }

        checklists.SaveResults(ids[0], [(plan, true), (level, true)]);
        checklists.SaveResults(ids[1], [(plan, true), (level, true)]);
        checklists.SaveResults(ids[2], [(plan, true), (level, false)]);

        var rules = new DisciplineRuleRepository(f);
        rules.Insert(new DisciplineRule
        {
            AccountId = _account, RuleType = RuleType.MaxTradesPerDay, Name = "Max trades a day",
            Params = new MaxTradesPerDayParams(3), Severity = "warning",
        });
        rules.Insert(new DisciplineRule
        {
            AccountId = _account, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(1), Severity = "critical",
        });
        new DisciplineService(new TradeRepository(f), rules, new RuleViolationRepository(f), tags, checklists)
            .RecalculateForAccount(_account);
    }

    public void Dispose() => _journal.Dispose();

    private int Trade(int accountId, DateTimeOffset opened, double exit, double quantity = 1, int? strategyId = null,
        bool open = false) =>
        new TradeRepository(_journal.Factory).Insert(TradeFactory.Create(new TradeInput
        {
            AccountId = accountId, StrategyId = strategyId, Direction = TradeDirection.Long,
            OpenedAt = opened, ClosedAt = open ? null : opened.AddMinutes(10), Quantity = quantity,
            EntryPrice = 5000, ExitPrice = open ? null : exit, StopLossPrice = 4990,
        }, _journal.Instrument("ES"), TradingDayRules.Cme));

    [Fact]
    public void Performance_draws_the_curves_and_fills_the_metrics_panel()
    {
        var vm = TestMainWindow.Build(_journal);

        Assert.Equal([1_020_000L, 1_010_000, 1_025_000, 1_000_000, 995_000, 1_025_000, 1_035_000, 1_075_000,
            1_060_000, 1_060_000, 1_065_000, 1_045_000], vm.EquityPoints.Select(point => point.EquityMinor));
        Assert.Equal([0L, 10_000, 0, 25_000, 30_000, 0, 0, 0, 15_000, 15_000, 10_000, 30_000],
            vm.UnderwaterPoints.Select(point => point.DrawdownMinor));
        Assert.Equal(12, vm.PnlHistogramBuckets.Sum(bucket => bucket.Count));
        Assert.Equal((-25_000L, 40_000L), (vm.PnlHistogramBuckets[0].RangeMinMinor, vm.PnlHistogramBuckets[^1].RangeMaxMinor));
        Assert.Equal([("2024-03-04", 3, 25_000L), ("2024-03-05", 4, 10_000), ("2024-03-06", 3, 25_000), ("2024-03-07", 2, -15_000)],
            vm.TradesPerDayPoints.Select(day => (day.TradingDay, day.TradeCount, day.NetPnlMinor)));
        // The fourth trade of day 2 breaks the warning rule, the two-contract trade the critical one.
        Assert.Equal(7, Assert.Single(vm.WarningViolationMarkerPoints).Index);
        Assert.Equal(8, Assert.Single(vm.CriticalViolationMarkerPoints).Index);

        var m = vm.Metrics!;
        Assert.Equal(("450.00 USD", "12", "50.00%", "200.00 USD", "150.00 USD", "1.60", "37.50 USD"),
            (m.NetPnl, m.TradeCount, m.WinRate, m.AverageWin, m.AverageLoss, m.ProfitFactor, m.Expectancy));
        Assert.Equal(("3", "2", "0.00 USD", "0.00%"), (m.LongestWinStreak, m.LongestLossStreak, m.Commission, m.CommissionShare));
        // Deepest fall: 300 under the 10,250 peak after #5, won back at #6; four trades under water at the end.
        Assert.Equal(("300.00 USD", "2.93%", "4 trades", "1 trade"), (m.MaxDrawdown, m.MaxDrawdownPercent, m.LongestDrawdown, m.Recovery));
        // Top three wins 400 + 300 + 200 of 1,200; after each of four losses the next trade opened 20 minutes later.
        Assert.Equal(("75.00%", "20 min", false), (m.TopThreeShare, m.AvgTimeToNextTradeAfterLoss, m.ShowStartingBalanceHint));
    }

    [AvaloniaFact]
    public void The_performance_plots_take_the_gestures_and_switch_auto_scale()
    {
        var vm = TestMainWindow.Build(_journal);
        var window = new MainWindow { DataContext = vm, Width = 1400, Height = 900 };
        window.Show();
        vm.SelectedPageIndex = 1;
        Dispatcher.UIThread.RunJobs();
        var equity = window.FindControl<AvaPlot>("EquityPlot")!;
        var auto = window.AutoScaleOf(equity)!;
        Point At(AvaPlot plot, double x, double y) => plot.TranslatePoint(new Point(x, y), window)!.Value;
        void Click(Point point, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            window.MouseDown(point, MouseButton.Left, modifiers);
            window.MouseUp(point, MouseButton.Left, modifiers);
        }

        // A press makes the plot the active one; a vertical drag then turns its auto-scale off.
        var middle = At(equity, equity.Bounds.Width / 2, equity.Bounds.Height / 2);
        window.MouseDown(middle, MouseButton.Left);
        window.MouseMove(middle + new Point(0, 30), RawInputModifiers.LeftMouseButton);
        window.MouseUp(middle + new Point(0, 30), MouseButton.Left);
        Assert.Equal(new Thickness(2), window.FindControl<Border>("EquityPlotFrame")!.BorderThickness);
        Assert.False(auto.IsEnabled);

        // The badge below the plot's corner turns it back on, Shift and the wheel off again, and a
        // double click on the value axis on.
        // The headless platform draws nothing, so the plot is rendered once at its size, as on screen.
        equity.Plot.RenderInMemory((int)equity.Bounds.Width, (int)equity.Bounds.Height);
        var render = equity.Plot.RenderManager.LastRender;
        var badge = PerformancePlotAutoIndicator.Rect(render.FigureRect, render.DataRect)!.Value;
        var scale = equity.DisplayScale;
        Click(At(equity, (badge.Left + badge.Right) / 2 / scale, (badge.Top + badge.Bottom) / 2 / scale));
        Assert.True(auto.IsEnabled);
        window.MouseWheel(middle, new Vector(0, 1), RawInputModifiers.Shift);
        Assert.False(auto.IsEnabled);
        var axis = At(equity, (render.DataRect.Left - 10) / scale, (render.DataRect.Top + render.DataRect.Bottom) / 2 / scale);
        Click(axis);
        Click(axis);
        Assert.True(auto.IsEnabled);

        // A plain wheel pans the trades axis.
        var before = equity.Plot.Axes.GetLimits();
        window.MouseWheel(middle, new Vector(0, 1));
        Assert.True(equity.Plot.Axes.GetLimits().Left > before.Left);

        // Pressing another plot moves the frame there.
        var underwater = window.FindControl<AvaPlot>("UnderwaterPlot")!;
        Click(At(underwater, underwater.Bounds.Width / 2, underwater.Bounds.Height / 2));
        Assert.Equal(new Thickness(0), window.FindControl<Border>("EquityPlotFrame")!.BorderThickness);
        Assert.Equal(new Thickness(2), window.FindControl<Border>("UnderwaterPlotFrame")!.BorderThickness);
    }

    [Fact]
    public void Violation_markers_switched_off_stay_off_in_the_next_window()
    {
        var vm = TestMainWindow.Build(_journal);
        Assert.True(vm.ShowViolationMarkers);

        vm.ShowViolationMarkers = false;

        Assert.False(TestMainWindow.Build(_journal).ShowViolationMarkers);
    }

    [Fact]
    public void Slices_show_a_group_s_tags_a_confluence_and_remember_the_excluded_tags()
    {
        var slices = TestMainWindow.Build(_journal).Slices;
        slices.SelectedGroup = slices.AvailableGroups.Single(group => group.Code == "pattern");

        // The most used tag leads.
        Assert.Equal([("Pullback", 5, "20.00%", "-450.00 USD"), ("Breakout", 4, "100.00%", "1050.00 USD")],
            slices.SliceRows.Select(row => (row.TagName, row.TradeCount, row.WinRate, row.NetPnl)));
        Assert.Equal("600.00 USD", slices.CrossTagSummary!.NetPnl);
        slices.SliceRows.Single(row => row.TagName == "Pullback").IsIncludedInSummary = false;
        Assert.Equal((4, "1050.00 USD"), (slices.CrossTagSummary!.TradeCount, slices.CrossTagSummary.NetPnl));

        foreach (var option in slices.ConfluenceGroups.SelectMany(group => group.Tags)
                     .Where(option => option.Id == _pullback || option.Id == _fomo))
        {
            option.IsSelected = true;
        }

        // #4, #5 and #9 carry both.
        var confluence = slices.ConfluenceResult!;
        Assert.Equal(("Pullback + FOMO", 3, "0.00%", "-450.00 USD"),
            (confluence.TagName, confluence.TradeCount, confluence.WinRate, confluence.NetPnl));

        var again = TestMainWindow.Build(_journal).Slices;
        Assert.False(again.SliceRows.Single(row => row.TagName == "Pullback").IsIncludedInSummary);
    }

    [Fact]
    public void Insights_show_the_engine_s_cards_and_follow_the_rule_switches()
    {
        var insights = TestMainWindow.Build(_journal).Insights;

        // Pullback wins 1 of 5 against 6 of 12 overall, 2.5 times less often (30 points, scored 3);
        // the three best wins hold 75% of the 1,200 won (scored 1.875).
        Assert.Equal(
        [
            "Costliest tag: \"Pullback\". These trades cost you 450 USD, and your trades as a whole win three times as often.",
            "Your three best trades make 75% of the gross profit of 6 winning trades.",
        ], insights.Cards.Select(card => card.Text));

        // A read-only journal puts the switch back and saves nothing.
        var ended = new TrialStatus { StartedAt = DateTimeOffset.UtcNow.AddDays(-20), DaysLeft = 0, ShouldWarn = false };
        var refused = TestMainWindow.Build(_journal, ended).Insights.Rules.Single(rule => rule.Name == "Costliest pattern");
        refused.IsEnabled = false;
        Assert.True(refused.IsEnabled);
        Assert.Equal(2, TestMainWindow.Build(_journal).Insights.Cards.Count);

        insights.Rules.Single(rule => rule.Name == "Costliest pattern").IsEnabled = false;
        Assert.Single(insights.Cards);
        foreach (var rule in insights.Rules)
        {
            rule.IsEnabled = false;
        }

        Assert.Equal(InsightsEmptyReason.RulesOff, insights.EmptyReason);
        Assert.Equal(InsightsEmptyReason.RulesOff, TestMainWindow.Build(_journal).Insights.EmptyReason);
    }

    [Fact]
    public void Discipline_shows_the_gauge_and_the_breakdowns()
    {
        var d = TestMainWindow.Build(_journal).Discipline;

        // Good units 3 + 3 + 1 = 7; bad 1 unchecked item + 0.5 warning + 1 critical = 2.5.
        Assert.Equal(7 / 9.5 * 100, d.VerdictPercent!.Value, 6);
        Assert.Equal(("74 %", "good"), (d.VerdictPercentText, d.LevelNameInSentence));
        Assert.Equal(("10 of 12 (83 %)", "2 of 3 (67 %)", "7 good, 2.5 bad"), (d.CleanValue, d.ChecklistValue, d.UnitsValue));
        Assert.Equal([("critical", 1), ("warning", 1)], d.BySeverity.Select(row => (row.Severity, row.Count)));
        Assert.Equal(["Max size", "Max trades a day"], d.ByRule.Select(row => row.RuleName));
        Assert.Equal([2, 1, 9], d.ByChecklistState.Select(row => row.Count));
        var orb = Assert.Single(d.ByStrategy);
        Assert.Equal(("ORB", 3, 2), (orb.StrategyName, orb.TradeCount, orb.CompleteCount));
    }

    [Fact]
    public void The_analysis_follows_the_strategy_filter_and_the_account()
    {
        var vm = TestMainWindow.Build(_journal);
        vm.Filter.SelectedStrategy = vm.Filter.Strategies.Single(option => option.StrategyId == _orb);

        Assert.Equal(("3", "250.00 USD"), (vm.Metrics!.TradeCount, vm.Metrics.NetPnl));
        Assert.Empty(vm.WarningViolationMarkerPoints);
        Assert.Equal(2, vm.Slices.SliceRows.Count);
        Assert.Equal(3, Assert.Single(vm.Discipline.ByStrategy).TradeCount);

        // An account whose only trade is still open.
        var other = new AccountRepository(_journal.Factory).Create("Other", "USD");
        Trade(other, new DateTimeOffset(2024, 3, 4, 15, 0, 0, TimeSpan.Zero), 0, open: true);
        vm = TestMainWindow.Build(_journal);
        vm.SelectedAccount = vm.Accounts.Single(account => account.Id == other);

        Assert.False(vm.Metrics!.HasTrades);
        Assert.Empty(vm.EquityPoints);
        Assert.Empty(vm.PnlHistogramBuckets);
        Assert.True(vm.Slices.IsEmpty);
        Assert.True(vm.Insights.HasNoClosedTrades);
        Assert.False(vm.Discipline.HasTrades);
    }
}
