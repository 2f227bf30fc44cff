/*
 * Reviews one trade through MainWindowViewModel on a test journal, with the view models the
 * trade's badges open: its violations dismissed and restored from the dismissed list, its
 * auto-tags dismissed and restored the same way, and its screenshots, edited in the trade's form
 * (a file, a refused file, a paste from the clipboard, a role, a removal) and then shown and
 * opened full size from the screenshots dialog's view model.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own TestJournal from the field
/// initializer, and Dispose releases it when the test ends.
/// </summary>
public sealed class TradeReviewTests : IDisposable
{
    /// <summary>
    /// Every trade in this class opens at this fixed UTC instant, so results do not depend on the
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset Monday = new(2024, 3, 4, 15, 0, 0, TimeSpan.Zero);

    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    [Fact]
    public void AViolationIsDismissedFromItsTradeAndRestored()
    {
        var accountId = _journal.DefaultAccountId;
        // This is a critical rule with parameter 1. The trade below has quantity 2, which breaks
        // the rule; those two numbers appear again in the expected detail summary.
        new DisciplineRuleRepository(_journal.Factory).Insert(new DisciplineRule
        {
            AccountId = accountId, RuleType = RuleType.MaxPositionSize, Name = "Max size",
            Params = new MaxPositionSizeParams(1), Severity = "critical",
        });
        var tradeId = _journal.Trade(accountId, Monday, quantity: 2);
        // The violation is evaluated through one view model and read through a second one built
        // afterwards. The assertions therefore see what a freshly built view model loads from the
        // journal.
        TestMainWindow.Build(_journal).DisciplineService.EvaluateSingle(tradeId);
        var vm = TestMainWindow.Build(_journal);
        Assert.True(Assert.Single(vm.Trades).HasCriticalViolation);
        Assert.True(vm.Discipline.HasViolations);

        var violations = vm.GetViolationsViewModel(tradeId);
        var item = Assert.Single(violations.Items);
        // The expected summary is built from the localised resource, with quantity 2 first and the
        // rule parameter 1 second, so the test follows the resource text rather than a fixed
        // sentence.
        Assert.Equal(("Max size", "critical", Strings.Format(Strings.ViolationMaxPositionSize, 2, 1)),
            (item.RuleName, item.Severity, item.DetailSummary));

        // One dismiss command must update three places: the dialog's list, the trade row's flag
        // and the discipline panel. The three assertions below check all of them.
        item.DismissCommand.Execute(null);

        Assert.False(violations.HasItems);
        Assert.False(Assert.Single(vm.Trades).HasAnyViolation);
        Assert.False(vm.Discipline.HasViolations);

        // The dismissed list comes from the main view model. Restoring its single entry must bring
        // back both the row's critical flag and the panel's critical state.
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
        // The account's NoStopLoss rule is enabled by updating a copy with IsEnabled set. Single
        // throws if the account has no such rule or more than one.
        tagRules.Update(tagRules.GetAll(accountId).Single(rule => rule.RuleType == TagRuleType.NoStopLoss) with { IsEnabled = true });
        // A trade with no stop loss is the kind of trade this rule tags.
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
        // While the tag is dismissed, the row's Mistake text is empty. After the restore, it reads
        // the rule name followed by an asterisk.
        Assert.Equal("", row.Mistake);

        var dismissed = vm.GetDismissedAutoTagsViewModel();
        Assert.Equal("No stop loss", Assert.Single(dismissed.Items).RuleName);
        dismissed.Items[0].RestoreCommand.Execute(null);

        Assert.False(dismissed.HasItems);
        row = Assert.Single(vm.Trades);
        Assert.True(row.HasAutoTags);
        Assert.Equal("No stop loss*", row.Mistake);
    }

    [AvaloniaFact]
    public async Task ScreenshotsAreEditedInTheFormAndShownInTheirDialog()
    {
        var tradeId = _journal.Trade(_journal.DefaultAccountId, Monday);
        // The headless window is shown so it can supply the clipboard that the paste reads from.
        var window = new Window();
        window.Show();
        // A 2x1 image on the clipboard, so the paste is no duplicate of the 1x1 file.
        await window.Clipboard!.SetBitmapAsync(new WriteableBitmap(new Avalonia.PixelSize(2, 1), new Avalonia.Vector(96, 96)));
        var chart = Path.Combine(_journal.Directory, "chart.png");
        // chart.png holds the PNG bytes from TradeEntryTests and notes.png holds plain text.
        // Picking both therefore gives one accepted file and one refusal.
        File.WriteAllBytes(chart, TradeEntryTests.Png);
        var notes = Path.Combine(_journal.Directory, "notes.png");
        File.WriteAllText(notes, "not an image");
        // The delegate hands the window's clipboard to the clipboard service each time it is
        // called.
        var vm = TestMainWindow.Build(_journal, clipboard: new AvaloniaClipboardImageService(() => window.Clipboard));
        string? refusal = null;
        // This delegate runs instead of the trade form's dialog. It drives the form's screenshot
        // commands, saves, and returns IsSaved as the dialog's answer.
        vm.TradeEntryInteraction = async form =>
        {
            var shots = form.Entry.Attachments;
            // The picker returns the text file before the chart. ErrorMessage, read right after,
            // therefore names notes.png, while chart.png is still added.
            shots.OpenFileInteraction = () => Task.FromResult<IReadOnlyList<PickedFile>>(
                [new("notes.png", File.OpenRead(notes)), new("chart.png", File.OpenRead(chart))]);
            await shots.AddFromFileCommand.ExecuteAsync(null);
            refusal = shots.ErrorMessage;
            await shots.PasteFromClipboardCommand.ExecuteAsync(null);
            // Index 1 is the pasted image, added after chart.png. Giving it the Exit role while
            // the chart keeps Entry produces the Entry, Exit order asserted later.
            shots.Attachments[1].Role = AttachmentRole.Exit;
            await form.SaveCommand.ExecuteAsync(null);
            return form.IsSaved;
        };
        // EditCommand is cast to IAsyncRelayCommand so the test can await it.
        // TradeEntryTests.Settle is awaited before any result is read.
        await ((IAsyncRelayCommand)vm.Trades.Single().EditCommand).ExecuteAsync(null);
        await TradeEntryTests.Settle(vm);

        Assert.Equal(Strings.Format(Strings.ErrorScreenshotLoad, "notes.png", "'notes.png' could not be decoded as an image."), refusal);
        var dialog = vm.GetScreenshotsViewModel(tradeId);
        Assert.Equal([AttachmentRole.Entry, AttachmentRole.Exit], dialog.Attachments.Select(a => a.Role));
        Assert.Equal("chart.png", dialog.Attachments[0].OriginalName);
        // The thumbnails AttachmentThumbnail made are JPEG.
        Assert.Equal([0xFF, 0xD8], new AttachmentRepository(_journal.Factory).GetThumbnail(dialog.Attachments[1].Id)[..2]);
        Assert.NotNull(dialog.Attachments[1].Thumbnail);

        // Opening full size is expected to write the image to the temp folder under a name built
        // from the attachment id. Its pixel size is compared with that of the source chart.
        dialog.Attachments[0].OpenFullSizeCommand.Execute(null);
        Assert.Equal(new Bitmap(chart).PixelSize, new Bitmap(Path.Combine(Path.GetTempPath(), "FendeNex", $"screenshot-{dialog.Attachments[0].Id}.png")).PixelSize);

        // The form removes the pasted one again.
        vm.TradeEntryInteraction = async form =>
        {
            // Index 1 is again the pasted image, so after this save only chart.png is left.
            form.Entry.Attachments.Attachments[1].DeleteCommand.Execute(null);
            await form.SaveCommand.ExecuteAsync(null);
            return form.IsSaved;
        };
        await ((IAsyncRelayCommand)vm.Trades.Single().EditCommand).ExecuteAsync(null);
        await TradeEntryTests.Settle(vm);
        Assert.Equal("chart.png", Assert.Single(vm.GetScreenshotsViewModel(tradeId).Attachments).OriginalName);
        window.Close();
    }
}
