/*
 * Builds MainWindowViewModel on a test journal the way App.BuildMainWindowViewModel joins it: the
 * same repositories and services over one connection factory, a trial, app-scoped settings in the
 * journal's folder, and a write gate over the trial with no licensing configuration.
 */
using TradingJournal.App;
using TradingJournal.App.Demo;
using TradingJournal.App.Licensing;
using TradingJournal.App.Settings;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Licensing;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Wires the same repositories and services App uses into one MainWindowViewModel, all sharing the
/// test journal's connection factory so that whatever the view model writes, a test can read back
/// through its own repositories. Optional arguments let a test supply its own trial, write gate,
/// clipboard or demo presence; anything left null gets the default chosen here.
/// </summary>
internal static class TestMainWindow
{
    /// <summary>A trial with ten days left, begun four days ago.</summary>
    public static TrialStatus RunningTrial { get; } = new()
    {
        StartedAt = DateTimeOffset.UtcNow.AddDays(-4), DaysLeft = 10, ShouldWarn = false,
    };

    public static MainWindowViewModel Build(TestJournal journal, TrialStatus? trial = null,
        JournalWriteGate? gate = null, IClipboardImageService? clipboard = null,
        DemoJournalPresence? demo = null)
    {
        var factory = journal.Factory;
        trial ??= RunningTrial;
        // The gate's last argument runs each action it is handed at once, on the caller's thread.
        gate ??= new JournalWriteGate(trial, LicenseRuntimeStatus.Unavailable, action => action());
        var instruments = new InstrumentRepository(factory).GetActive();
        var appSettings = new AppSettingsRepository(factory);
        var accounts = new AccountRepository(factory);
        var trades = new TradeRepository(factory);
        var tags = new TagRepository(factory);
        var checklists = new ChecklistRepository(factory);
        var executions = new ExecutionRepository(factory);
        var batches = new ImportBatchRepository(factory);
        // The import orchestrator gets its own InstrumentRepository. The other services share the
        // repositories created above.
        var importOrchestrator = new ImportOrchestrator(new InstrumentRepository(factory), trades, executions,
            batches, accounts);
        var disciplineRules = new DisciplineRuleRepository(factory);
        var violations = new RuleViolationRepository(factory);
        // One DisciplineService instance is handed to the account service, the copy service and
        // the view model, so they all recalculate through the same object.
        var discipline = new DisciplineService(trades, disciplineRules, violations, tags, checklists);
        var accountService = new AccountService(accounts, trades, appSettings, discipline);
        var tagRules = new TagRuleRepository(factory);
        var tagResults = new AutoTagResultRepository(factory);
        var autoTags = new AutoTagService(trades, tagRules, tagResults);
        var accountCopyService = new AccountCopyService(factory, accounts, accountService, discipline, autoTags);

        // The arguments follow the constructor's order. A null clipboard becomes a
        // NullClipboardImageService, and a null demo becomes a DemoJournalPresence with an empty
        // callback.
        return new MainWindowViewModel(factory.DatabasePath, 22, instruments, accounts, accountService,
            accountCopyService, trades, tags, new StrategyRepository(factory), checklists,
            new AttachmentService(new AttachmentRepository(factory)), clipboard ?? new NullClipboardImageService(),
            appSettings.GetTradingDayRules(), importOrchestrator, new ImportProfileRepository(factory), batches,
            discipline, disciplineRules, violations, autoTags, tagRules, tagResults, new InsightRuleRepository(factory),
            new BulkTradeEditService(factory), new UiStateRepository(factory), trial,
            new AppScopedSettings(Path.Combine(journal.Directory, AppScopedSettings.FileName)), null,
            demo ?? new DemoJournalPresence(false, true, () => { }), gate);
    }
}
