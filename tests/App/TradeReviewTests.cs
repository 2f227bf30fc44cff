/*
 * Reviews one trade through MainWindowViewModel on a test journal, with the view models the
 * trade's badges open: its violations dismissed and restored from the dismissed list, and its
 * auto-tags dismissed and restored the same way.
 */
using TradingJournal.App.Resources;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

public sealed class TradeReviewTests : IDisposable
{
    private static readonly DateTimeOffset Monday = new(2024, 3, 4, 15, 0, 0, TimeSpan.Zero);

    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    [Fact]
    public void AViolationIsDismissedFromItsTradeAndRestored()
    {
        var accountId = _journal.DefaultAccountId;
        new DisciplineRuleRepository(_journal.Factory).Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(1), Severity = "critical",
        });
        var tradeId = _journal.Trade(accountId, Monday, quantity: 2);
        TestMainWindow.Build(_journal).DisciplineService.EvaluateSingle(tradeId);
        var vm = TestMainWindow.Build(_journal);
        Assert.True(Assert.Single(vm.Trades).HasCriticalViolation);
        Assert.True(vm.Discipline.HasViolations);

        var violations = vm.GetViolationsViewModel(tradeId);
        var item = Assert.Single(violations.Items);
        Assert.Equal(("Max size", "critical", Strings.Format(Strings.ViolationMaxPositionSize, 2, 1)),
            (item.RuleName, item.Severity, item.DetailSummary));

        item.DismissCommand.Execute(null);

        Assert.False(violations.HasItems);
        Assert.False(Assert.Single(vm.Trades).HasAnyViolation);
        Assert.False(vm.Discipline.HasViolations);

        var dismissed = vm.GetDismissedViolationsViewModel();
        Assert.Equal(tradeId, Assert.Single(dismissed.Items).TradeId);
        dismissed.Items[0].RestoreCommand.Execute(null);

        Assert.False(dismissed.HasItems);
        Assert.True(Assert.Single(vm.Trades).HasCriticalViolation);
        Assert.True(vm.Discipline.HasCritical);
    }

    [Fact]
    public void AnAutoTagIsDismissedFromItsTradeAndRestored()
    {
        var accountId = _journal.DefaultAccountId;
        var tagRules = new TagRuleRepository(_journal.Factory);
        tagRules.Update(tagRules.GetAll(accountId).Single(rule => rule.RuleType == TagRuleType.NoStopLoss) with { IsEnabled = true });
        var tradeId = _journal.Trade(accountId, Monday, stopLoss: null);
        TestMainWindow.Build(_journal).AutoTagService.EvaluateSingle(tradeId);
        var vm = TestMainWindow.Build(_journal);
        Assert.True(Assert.Single(vm.Trades).HasAutoTags);

        var autoTags = vm.GetAutoTagsViewModel(tradeId);
        Assert.Equal("No stop loss", Assert.Single(autoTags.Items).RuleName);

        autoTags.Items[0].DismissCommand.Execute(null);

        Assert.False(autoTags.HasItems);
        var row = Assert.Single(vm.Trades);
        Assert.False(row.HasAutoTags);
        Assert.Equal("", row.Mistake);

        var dismissed = vm.GetDismissedAutoTagsViewModel();
        Assert.Equal("No stop loss", Assert.Single(dismissed.Items).RuleName);
        dismissed.Items[0].RestoreCommand.Execute(null);

        Assert.False(dismissed.HasItems);
        row = Assert.Single(vm.Trades);
        Assert.True(row.HasAutoTags);
        Assert.Equal("No stop loss*", row.Mistake);
    }
}
