/*
 * Imports a TradingView order history through the import wizard's view models, joined with real
 * repositories on a fresh journal as the program joins them, and rolls the import back from the
 * import history: refused while the journal is read-only, done once it is writable.
 */
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Builds the import wizard over real repositories on a fresh TestJournal, writes a small
/// TradingView order file, and advances the wizard with NextCommand through the file, profile,
/// mapping, validation and confirm steps. The same batch repository then feeds
/// ImportHistoryViewModel, whose writable check reads a local flag, so the one imported batch can
/// be refused a rollback and then rolled back. Each test instance gets its own journal file,
/// deleted on Dispose.
/// </summary>
public sealed class ViewModelImportTests : IDisposable
{
    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    [Fact]
    public async Task ImportsThroughTheWizardAndRollsBackFromTheHistory()
    {
        var f = _journal.Factory;
        var path = Path.Combine(_journal.Directory, "orders.csv");
        // The buy at 5000 and sell at 5004 pair into one round trip; the cancelled third order has
        // no fill under the Filled status filter, so validation is expected to count one valid
        // item.
        File.WriteAllLines(path,
        [
            "Symbol,Side,Qty,Fill Price,Status,Commission,Order ID,Closing Time",
            "CME_MINI:ES1!,Buy,1,5000,Filled,1.5,o1,2024-03-04 10:00:00",
            "CME_MINI:ES1!,Sell,1,5004,Filled,1.5,o2,2024-03-04 10:30:00",
            "CME_MINI:ES1!,Sell,1,5010,Cancelled,0,o3,2024-03-04 10:40:00",
        ]);
        var trades = new TradeRepository(f);
        var batches = new ImportBatchRepository(f);
        var profiles = new ImportProfileRepository(f);
        var accountId = _journal.DefaultAccountId;
        var wizard = new ImportWizardViewModel(
            new ImportOrchestrator(new InstrumentRepository(f), trades, new ExecutionRepository(f), batches, new AccountRepository(f)),
            profiles, profiles.GetAll(), new AccountRepository(f).GetActive(), accountId, batches, TradingDayRules.Cme,
            new DisciplineService(trades, new DisciplineRuleRepository(f), new RuleViolationRepository(f), new TagRepository(f), new ChecklistRepository(f)),
            new AutoTagService(trades, new TagRuleRepository(f), new AutoTagResultRepository(f)),
            systemTimeZoneId: "UTC");

        wizard.FileStep.LoadFile(path);
        await wizard.NextCommand.ExecuteAsync(null);
        // Single throws if the built-in TradingView profile is missing or listed twice, so the
        // test fails here rather than in a later step.
        wizard.ProfileStep.SelectedProfile = wizard.ProfileStep.Profiles
            .Single(option => option.DisplayName == BuiltInProfileHelp.TradingViewProfileName);
        await wizard.NextCommand.ExecuteAsync(null);

        // The profile's columns and status filter are laid over the file; both fills fit New York
        // and UTC, so the account's zone is taken.
        Assert.Equal(WizardStep.Mapping, wizard.CurrentStep);
        Assert.True(wizard.MappingStep.CanProceed);
        Assert.Equal("Filled", wizard.MappingStep.SelectedRequiredStatus);
        Assert.Equal("America/New_York", wizard.MappingStep.SelectedTimezone.Id);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal(1, wizard.ValidationStep.ValidationResult!.ValidCount);
        await wizard.NextCommand.ExecuteAsync(null);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Equal((1, true), (wizard.ConfirmStep.RowsImported, wizard.ImportedSomething));

        // The history asks this lambda whether the journal is writable, so flipping the flag
        // changes what the same row's rollback does without rebuilding the view model.
        var writable = false;
        var history = new ImportHistoryViewModel(accountId, batches, () => writable);
        var changes = 0;
        history.TradesChanged += (_, _) => changes++;
        var row = Assert.Single(history.Items);
        Assert.Equal((1, 1, true), (row.TradeCount, row.WarningsCount, row.CanRollback));

        row.RollbackCommand.Execute(null);
        Assert.Single(trades.GetAll(accountId));
        // A refused rollback leaves the trade in place and raises no TradesChanged, so listeners
        // reloading trades are not woken.
        Assert.Equal(0, changes);

        writable = true;
        row.RollbackCommand.Execute(null);
        Assert.Empty(trades.GetAll(accountId));
        // After the rollback the batch is still listed in the history, but it can no longer be
        // rolled back again.
        Assert.False(Assert.Single(history.Items).CanRollback);
        Assert.Equal(1, changes);
    }
}
