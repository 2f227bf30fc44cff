/*
 * Adds, edits and bulk-edits trades through MainWindowViewModel on a test journal, each dialog
 * answered by its view model as the window's interactions answer it: the trade form with its tags,
 * strategy checklist, pasted screenshot and the rules run on save; an edit that re-evaluates a later
 * trade; and a bulk edit with a new tag and a tag removed.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each test seeds rules, strategies or tags through the repositories, builds the view model over
/// its own journal, and puts in place the interaction the command will call. That interaction fills
/// the form and saves it from inside the call, then returns the form's answer. After the command,
/// Settle waits for the queued re-evaluation and runs the posted reload, so the rows read
/// afterwards show the rules' results. The Avalonia headless fact gives the tests a UI dispatcher
/// that Settle can drain.
/// </summary>
public sealed class TradeEntryTests : IDisposable
{
    /// <summary>A 1x1 PNG.</summary>
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>
    /// Seeded trades open at this fixed UTC instant; AddHours(1) puts a second trade on the same
    /// day.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2024, 3, 4, 15, 0, 0, TimeSpan.Zero);

    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// Returns the same PNG on every call, so pasting always attaches one screenshot.
    /// </summary>
    private sealed class ClipboardWithImage : IClipboardImageService
    {
        public Task<byte[]?> TryGetImageAsPngAsync() => Task.FromResult<byte[]?>(Png);
    }

    /// <summary>What the window's "new tag" interaction does, with the name typed into the dialog.</summary>
    private static Func<IReadOnlyList<TagGroup>, IReadOnlyList<Tag>, Task<Tag?>> NewTag(
        MainWindowViewModel vm, string groupCode, string typed) => (groups, knownTags) =>
    {
        // The groups and known tags come from the form that opens the dialog, not from the window.
        var creation = new TagCreationDialogViewModel(vm.AccountId, groups, knownTags, vm.Tags, vm.WriteGate);
        creation.SelectedGroup = groups.Single(group => group.Code == groupCode);
        creation.InputName = typed;
        creation.CreateOrUseCommand.Execute(null);
        return Task.FromResult(creation.Result);
    };

    /// <summary>
    /// Waits for the re-evaluation the save queued and runs the reload it posts to the UI thread,
    /// while the journal is still there.
    /// </summary>
    internal static async Task Settle(MainWindowViewModel vm)
    {
        // The reload is posted to the dispatcher only after this completes, so RunJobs has to come
        // second.
        await vm.Reevaluation.WhenIdleAsync();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task AddTradeSavesTheFormAndRunsTheRules()
    {
        var f = _journal.Factory;
        var accountId = _journal.DefaultAccountId;
        // A maximum of 1 with critical severity, so the quantity of 2 entered below sets
        // HasCriticalViolation.
        new DisciplineRuleRepository(f).Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(1), Severity = "critical",
        });
        var tagRules = new TagRuleRepository(f);
        // The seeded NoStopLoss auto-tag rule is turned on. The form sets no stop loss, so the
        // saved trade gets an auto tag.
        tagRules.Update(tagRules.GetAll(accountId).Single(rule => rule.RuleType == TagRuleType.NoStopLoss) with { IsEnabled = true });
        var strategyId = new StrategyRepository(f).Create(accountId, "Breakout");
        // A required item on the strategy. Checking it in the form should store a result with
        // IsMet true.
        var itemId = new ChecklistRepository(f).AddItem(strategyId, "Trend agrees", true, 0);
        var vm = TestMainWindow.Build(_journal, clipboard: new ClipboardWithImage());
        string? refused = null;
        vm.TradeEntryInteraction = async form =>
        {
            var entry = form.Entry;
            entry.SelectedInstrument = entry.Instruments.Single(instrument => instrument.Symbol == "ES");
            entry.Quantity = "2";
            entry.EntryTime = "2024-03-04 10:00";
            entry.ExitTime = "2024-03-04 10:10";
            entry.ExitPrice = "5002";
            entry.StrategyPicker.SelectedStrategy = entry.StrategyPicker.AvailableStrategies.Single(s => s.Id == strategyId);
            entry.StrategyPicker.ChecklistItems.Single().IsChecked = true;
            // A new tag from the form, then the same name typed otherwise: the tag is reused.
            entry.AddTagInteraction = NewTag(vm, "pattern", "Opening Drive");
            await entry.AddTagCommand.ExecuteAsync(null);
            entry.AddTagInteraction = NewTag(vm, "pattern", "opening-drive");
            await entry.AddTagCommand.ExecuteAsync(null);
            await entry.Attachments.PasteFromClipboardCommand.ExecuteAsync(null);

            // No entry price: the form's own message, and nothing is saved.
            await form.SaveCommand.ExecuteAsync(null);
            refused = form.ErrorMessage;
            Assert.Empty(vm.Trades);

            entry.EntryPrice = "5000";
            // 2 contracts times 2 points (5002 - 5000) gives 200.00, so each ES point counts for
            // 50 here.
            Assert.Equal("200.00", entry.GrossText);
            await form.SaveCommand.ExecuteAsync(null);
            // IsSaved is the dialog's answer, which tells the window whether to reload.
            return form.IsSaved;
        };

        await vm.AddTradeCommand.ExecuteAsync(null);
        await Settle(vm);

        Assert.Equal(Strings.ValidationEntryPrice, refused);
        Assert.Equal(Strings.MessageTradeSaved, vm.StatusMessage);
        var row = Assert.Single(vm.Trades);
        Assert.Equal(("ES", "Opening Drive", "Breakout"), (row.Symbol, row.Pattern, row.Strategy));
        // The auto tag appears in the Mistake column.
        Assert.Equal("No stop loss*", row.Mistake);
        Assert.True(row.HasCriticalViolation && row.HasAutoTags && row.HasScreenshots);
        Assert.Single(vm.Tags.GetAll(accountId), tag => tag.Name == "Opening Drive");
        Assert.Equal((itemId, true), new ChecklistRepository(f).GetResultsForTrade(row.TradeId)
            .Select(result => (result.ChecklistItemId, result.IsMet)).Single());
    }

    [AvaloniaFact]
    public async Task EditingATradeReevaluatesTheTradesAfterIt()
    {
        var accountId = _journal.DefaultAccountId;
        // One trade a day is allowed, so two trades on the same day put a violation on the second.
        new DisciplineRuleRepository(_journal.Factory).Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxTradesPerDay, Name = "One a day",
            Params = new MaxTradesPerDayParams(1),
        });
        var first = _journal.Trade(accountId, Monday);
        var second = _journal.Trade(accountId, Monday.AddHours(1));
        var vm = TestMainWindow.Build(_journal);
        // Trades seeded through the journal skip the window, so the rules are run on them here
        // before the edit.
        vm.DisciplineService.EvaluateTrades(accountId, [first, second]);
        var violations = new RuleViolationRepository(_journal.Factory);
        Assert.Single(violations.GetActiveByTradeId(second));
        vm.TradeEntryInteraction = async form =>
        {
            // The form opens on the first trade with its stored values.
            Assert.Equal("5000", form.Entry.EntryPrice);
            // The first trade moves to the next day, so the second is alone on its day.
            form.Entry.EntryTime = form.Entry.EntryTime.Replace("2024-03-04", "2024-03-05");
            form.Entry.ExitTime = form.Entry.ExitTime.Replace("2024-03-04", "2024-03-05");
            await form.SaveCommand.ExecuteAsync(null);
            return form.IsSaved;
        };

        // EditCommand is cast to IAsyncRelayCommand so the test can await the whole edit.
        await ((IAsyncRelayCommand)vm.Trades.Single(row => row.TradeId == first).EditCommand).ExecuteAsync(null);
        await Settle(vm);

        // The saved edit moved the trade by exactly one day. Re-evaluation then clears the
        // violation on the second trade.
        Assert.Equal(Monday.AddDays(1), vm.Trades.Single(row => row.TradeId == first).OpenedAt);
        Assert.Empty(violations.GetActiveByTradeId(second));
        // After saving, the form leaves edit mode.
        Assert.Null(vm.Entry.EditingTradeId);
    }

    [AvaloniaFact]
    public async Task BulkEditSetsTheStrategyAddsANewTagAndRemovesOne()
    {
        var f = _journal.Factory;
        var accountId = _journal.DefaultAccountId;
        var strategyId = new StrategyRepository(f).Create(accountId, "Breakout");
        var tags = new TagRepository(f);
        // FOMO is created in the group with id 4 and put only on the first trade.
        var fomo = tags.Create(accountId, 4, "FOMO");
        var first = _journal.Trade(accountId, Monday);
        var second = _journal.Trade(accountId, Monday.AddHours(1));
        tags.SetTradeTags(first, [fomo]);
        var vm = TestMainWindow.Build(_journal);
        vm.BulkEditInteraction = async form =>
        {
            form.IsStrategySectionOn = true;
            form.StrategyPicker.SelectedStrategy = form.StrategyPicker.AvailableStrategies.Single(s => s.Id == strategyId);
            form.AddTagInteraction = NewTag(vm, "pattern", "Opening Drive");
            await form.AddTagCommand.ExecuteAsync(null);
            // Ticks the FOMO row and confirms. A picker that was not confirmed would return no
            // ids.
            form.RemovalPickerInteraction = picker =>
            {
                picker.Groups.SelectMany(group => group.Rows).Single(row => row.Name == "FOMO").IsChecked = true;
                picker.ConfirmCommand.Execute(null);
                return Task.FromResult(picker.IsConfirmed ? picker.SelectedTagIds : []);
            };
            await form.PickTagsToRemoveCommand.ExecuteAsync(null);
            // Both trades gain Opening Drive, but only the first carries FOMO, so one trade loses
            // a tag.
            Assert.Equal((2, 1), (form.TradesGainingTags, form.TradesLosingTags));
            form.ApplyCommand.Execute(null);
            return form.IsConfirmed;
        };

        vm.SetSelectedTrades([first, second]);
        await vm.BulkEditCommand.ExecuteAsync(null);
        await Settle(vm);

        Assert.Equal(Strings.Format(Strings.MessageBulkEditApplied, 2), vm.StatusMessage);
        // Both rows have the strategy and the new tag, and Emotion is empty, so FOMO is gone from
        // the first trade.
        Assert.All(vm.Trades, row => Assert.Equal(("Breakout", "Opening Drive", ""), (row.Strategy, row.Pattern, row.Emotion)));
    }
}
