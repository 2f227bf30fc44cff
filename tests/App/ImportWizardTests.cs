/*
 * The import wizard's view models on a fresh journal, beyond the import and rollback that
 * ViewModelImportTests covers: a file with the wrong columns and unreadable dates ends in the
 * code's own messages and writes nothing; each built-in profile has its export guide; an IBKR
 * Flex Query goes through the wizard with the columns the mapping step does not show, and its
 * mapping saved as a new profile is stored once however often the mapping step is passed.
 */
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each test gets a fresh TestJournal, disposed after it, so the export file, profiles and trades
/// written by one test never reach another.
/// </summary>
public sealed class ImportWizardTests : IDisposable
{
    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// Every repository shares the journal's factory, so what the wizard writes shows up in the
    /// fresh repositories the assertions open afterwards.
    /// </summary>
    private ImportWizardViewModel Wizard()
    {
        var f = _journal.Factory;
        var trades = new TradeRepository(f);
        var batches = new ImportBatchRepository(f);
        var profiles = new ImportProfileRepository(f);
        return new ImportWizardViewModel(
            new ImportOrchestrator(new InstrumentRepository(f), trades, new ExecutionRepository(f), batches, new AccountRepository(f)),
            profiles, profiles.GetAll(), new AccountRepository(f).GetActive(), _journal.DefaultAccountId, batches, TradingDayRules.Cme,
            new DisciplineService(trades, new DisciplineRuleRepository(f), new RuleViolationRepository(f), new TagRepository(f), new ChecklistRepository(f)),
            new AutoTagService(trades, new TagRuleRepository(f), new AutoTagResultRepository(f)),
            systemTimeZoneId: "UTC");
    }

    /// <summary>
    /// Writes the lines to export.csv in the journal directory, loads it, passes the file step,
    /// picks the profile by display name and passes the profile step, so the wizard it returns
    /// stands on the mapping step; Single throws if no option or more than one has that name.
    /// </summary>
    private async Task<ImportWizardViewModel> ToMapping(string profileName, params string[] lines)
    {
        var path = Path.Combine(_journal.Directory, "export.csv");
        File.WriteAllLines(path, lines);
        var wizard = Wizard();
        wizard.FileStep.LoadFile(path);
        await wizard.NextCommand.ExecuteAsync(null);
        wizard.ProfileStep.SelectedProfile = wizard.ProfileStep.Profiles.Single(option => option.DisplayName == profileName);
        await wizard.NextCommand.ExecuteAsync(null);
        return wizard;
    }

    [Fact]
    public async Task A_file_with_other_columns_and_unreadable_dates_stops_with_the_reasons_and_writes_nothing()
    {
        var wizard = await ToMapping(BuiltInProfileHelp.TradingViewProfileName,
            "Symbol,Side,Qty,Price,Status,Commission,Order ID,Time",
            "CME_MINI:ES1!,Buy,1,5000,Filled,1.5,o1,04.03.2024 10:00",
            "CME_MINI:ES1!,Sell,1,5004,Filled,1.5,o2,04.03.2024 10:30");

        // The profile's "Fill Price" and "Closing Time" are not in the file.
        var mapping = wizard.MappingStep;
        Assert.Equal(TradingJournal.App.Resources.Strings.HintProfileColumnsNotFound, mapping.MappingWarning);
        // Next stays disabled while the profile's own columns are missing from the file.
        Assert.False(wizard.NextCommand.CanExecute(null));

        // Mapping the two missing fields to the file's headers lets Next through, but the
        // profile's date format is kept, so the dates, written day first with dots, fail to parse
        // at validation.
        mapping.LeftMappings.Single(row => row.FieldKey == "price").SelectedHeader = "Price";
        mapping.LeftMappings.Single(row => row.FieldKey == "datetime").SelectedHeader = "Time";
        await wizard.NextCommand.ExecuteAsync(null);

        var validation = wizard.ValidationStep;
        Assert.Equal(WizardStep.Validation, wizard.CurrentStep);
        // Both rows fail, so no trade is ready and both are counted as skipped.
        Assert.Equal("0 trades ready to import, 2 skipped due to errors.", validation.ResultSummary);
        Assert.Equal(
        [
            "Cannot read the date \"04.03.2024 10:00\" with the format yyyy-MM-dd HH:mm:ss.",
            "Cannot read the date \"04.03.2024 10:30\" with the format yyyy-MM-dd HH:mm:ss.",
        ], validation.Errors.Select(ParseErrorText.Describe));
        // With nothing valid Next stays disabled, and neither a trade nor an import batch has been
        // stored by the steps so far.
        Assert.False(wizard.NextCommand.CanExecute(null));
        Assert.Empty(new TradeRepository(_journal.Factory).GetAll(_journal.DefaultAccountId));
        Assert.Empty(new ImportBatchRepository(_journal.Factory).GetAll(_journal.DefaultAccountId));
    }

    [Fact]
    public void Each_built_in_profile_opens_its_own_export_guide()
    {
        // Only the built-in profiles need a guide; the count check at the end fails if their
        // number is not two.
        var profiles = new ImportProfileRepository(_journal.Factory).GetAll().Where(profile => profile.IsBuiltin).ToList();
        var step = Wizard().ProfileStep;

        // No profile is selected yet, so no guide is shown.
        Assert.Null(step.Help);
        foreach (var profile in profiles)
        {
            // Each selection must bring up a guide under the profile's name with at least one
            // step, and the separate export help dialog opened with that name must select the same
            // guide.
            step.SelectedProfile = step.Profiles.Single(option => option.Profile?.Id == profile.Id);
            Assert.Equal(profile.Name, step.Help?.ProfileName);
            Assert.NotEmpty(step.Help!.Steps);
            Assert.Equal(profile.Name, new ExportHelpDialogViewModel(profile.Name).Selected.ProfileName);
        }

        Assert.Equal(2, profiles.Count);
    }

    [Fact]
    public async Task An_ibkr_flex_query_imports_through_the_wizard()
    {
        var wizard = await ToMapping(BuiltInProfileHelp.IbkrProfileName,
            "ClientAccountID,CurrencyPrimary,Symbol,DateTime,Buy/Sell,Quantity,TradePrice,IBCommission,IBExecID,LevelOfDetail",
            "U1234,USD,ESH4,20240304;100000,BUY,2,5000,-2.5,x1,EXECUTION",
            "U1234,USD,ESH4,20240304;101000,SELL,-1,5010,-1.25,x2,EXECUTION",
            "U1234,USD,ESH4,20240304;102000,SELL,-1,5020,-1.25,x3,EXECUTION",
            "U1234,USD,ESH4,20240304;102000,SELL,-2,5020,-2.5,,ORDER");

        // The built-in profile maps every column the file needs, so the mapping step can proceed
        // with no manual mapping.
        Assert.True(wizard.MappingStep.CanProceed);
        wizard.MappingStep.SaveAsNewProfile = true;
        wizard.MappingStep.NewProfileName = "My flex query";
        await wizard.NextCommand.ExecuteAsync(null);
        // Back on the mapping and on again: the profile saved as new is stored once.
        wizard.BackCommand.Execute(null);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.Single(new ImportProfileRepository(_journal.Factory).GetAll(), profile => profile.Name == "My flex query");
        // The ORDER summary line is not an execution.
        Assert.Equal("1 trade ready to import, 1 skipped due to errors.", wizard.ValidationStep.ResultSummary);
        // Two more Next steps carry the wizard on from validation through the import, after which
        // the trade is stored.
        await wizard.NextCommand.ExecuteAsync(null);
        await wizard.NextCommand.ExecuteAsync(null);

        var trade = Assert.Single(new TradeRepository(_journal.Factory).GetAll(_journal.DefaultAccountId));
        // Buy 2 at 5000, then sell 1 at 5010 and 1 at 5020: average exit 5015, gross 15 points × 2
        // contracts × $50 = $1,500 (150,000 minor); commission 2.50 + 1.25 + 1.25 = $5.00 (500
        // minor), so the ORDER line adds neither quantity nor commission.
        Assert.Equal((2.0, 5015.0, 150_000L, 500L), (trade.Quantity, trade.AvgExitPrice, trade.GrossPnlMinor, trade.CommissionMinor));
    }
}
