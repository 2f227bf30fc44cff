/*
 * Opens every dialog and view with its view model on the headless platform, the view models built
 * as the program builds them on a fresh journal, and fails on a binding or property error the
 * open logs (a path that meets a null on its way, such as a guide no profile has, is no error).
 * A second test checks that every resource key the views and App.axaml name is defined in both
 * the light and the dark theme, and that the window icon loads.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using TradingJournal.App.Licensing;
using TradingJournal.App.Licensing.Email;
using TradingJournal.App.ViewModels;
using TradingJournal.App.Views;
using TradingJournal.Core.Licensing.Wire;
using TradingJournal.Core.Updates;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

public sealed class ViewLoadTests : IDisposable
{
    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// Each entry maps a view name to a builder that takes the main view model and a trade id. Most
    /// wrap a ready control with Done. The bulk edit and trade entry builders capture the form the
    /// main view model hands to its interaction, answer false so nothing is saved, and bind the
    /// captured form to the view.
    /// </summary>
    private static readonly Dictionary<string, Func<MainWindowViewModel, int, Task<Control>>> Views = new()
    {
        ["AccountCopyDialog"] = (vm, _) => Done(new AccountCopyDialog { DataContext = new AccountCopyDialogViewModel(
            vm.Accounts, vm.AccountId, vm.AccountCopy, vm.DefaultTradingDayRules, () => vm.WriteGate.CanStartWrite) }),
        ["AutoTagsDialog"] = (vm, trade) => Done(new AutoTagsDialog(vm.GetAutoTagsViewModel(trade))),
        ["BulkTradeEditDialog"] = async (vm, trade) =>
        {
            BulkTradeEditDialogViewModel? form = null;
            vm.BulkEditInteraction = opened => { form = opened; return Task.FromResult(false); };
            // Every trade is selected so the bulk edit command has rows to open its form for.
            vm.SetSelectedTrades(vm.Trades.Select(row => row.TradeId));
            await vm.BulkEditCommand.ExecuteAsync(null);
            return new BulkTradeEditDialog { DataContext = form };
        },
        ["ColumnLayoutDialog"] = (_, _) => Done(new ColumnLayoutDialog { DataContext = new ColumnLayoutViewModel(
            ["symbol", "net"], new Dictionary<string, string> { ["symbol"] = "Symbol", ["net"] = "Net" },
            new HashSet<string> { "symbol" }, ["symbol", "net"]) }),
        ["ConfirmDialog"] = (_, _) => Done(new ConfirmDialog { DataContext = new ConfirmDialogViewModel("Title", "Message", "OK") }),
        ["DeviceConfirmationDialog"] = (_, _) => Done(new DeviceConfirmationDialog { DataContext = new DeviceConfirmationDialogViewModel(
            null!, "KEY", new DeviceConfirmation(new DeviceConfirmationMail(EmailMailState.Accepted, "o***@example.com",
                DateTimeOffset.UtcNow.AddHours(1), null), DateTimeOffset.UtcNow)) }),
        ["EmailConfirmationDialog"] = (_, _) => Done(new EmailConfirmationDialog { DataContext = new EmailConfirmationDialogViewModel(
            EmailConfirmationStatus.Empty, null!, () => true, () => 0) }),
        ["ExportHelpDialog"] = (_, _) => Done(new ExportHelpDialog()),
        ["GlobalFilterBar"] = (vm, _) => Done(new GlobalFilterBar { DataContext = vm.Filter }),
        ["ImportWizardWindow"] = (vm, _) => Done(new ImportWizardWindow { DataContext = new ImportWizardViewModel(vm.Orchestrator,
            vm.ImportProfiles, vm.ImportProfiles.GetAll(), vm.Accounts, vm.AccountId, vm.ImportBatches,
            vm.DefaultTradingDayRules, vm.DisciplineService, vm.AutoTagService) }),
        ["LicenseKeyDialog"] = (_, _) => Done(new LicenseKeyDialog { DataContext = LicenseKeyDialogViewModel.Unavailable() }),
        ["LicenseNoticeDialog"] = (_, _) => Done(new LicenseNoticeDialog { DataContext = LicenseNoticeDialogViewModel.Revoked(true) }),
        ["RestoreDismissedAutoTagsDialog"] = (vm, _) => Done(new RestoreDismissedAutoTagsDialog(vm.GetDismissedAutoTagsViewModel())),
        ["RestoreDismissedViolationsDialog"] = (vm, _) => Done(new RestoreDismissedViolationsDialog(vm.GetDismissedViolationsViewModel())),
        ["RuleFormDialog"] = (vm, _) => Done(new RuleFormDialog { DataContext = vm.Rules }),
        ["ScreenshotsDialog"] = (vm, trade) => Done(new ScreenshotsDialog(vm.GetScreenshotsViewModel(trade))),
        ["StrategyFormDialog"] = (_, _) => Done(new StrategyFormDialog { DataContext = new StrategyFormDialogViewModel(new Dictionary<string, bool>()) }),
        ["TagCreationDialog"] = (vm, _) => Done(new TagCreationDialog { DataContext = new TagCreationDialogViewModel(
            vm.AccountId, vm.LocalizedTagGroups, vm.Tags.GetActive(vm.AccountId), vm.Tags, vm.WriteGate) }),
        ["TagRemovalPickerDialog"] = (vm, _) => Done(new TagRemovalPickerDialog { DataContext = new TagRemovalPickerViewModel(
            vm.LocalizedTagGroups, vm.Tags.GetActive(vm.AccountId), new Dictionary<int, IReadOnlyList<int>>(), new HashSet<int>()) }),
        ["TradeEntryDialog"] = async (vm, _) =>
        {
            TradeEntryDialogViewModel? form = null;
            vm.TradeEntryInteraction = opened => { form = opened; return Task.FromResult(false); };
            await vm.AddTradeCommand.ExecuteAsync(null);
            return new TradeEntryDialog { DataContext = form };
        },
        ["TrialNoticeDialog"] = (_, _) => Done(new TrialNoticeDialog { DataContext = new TrialNoticeDialogViewModel(3) }),
        ["UpdateAvailableDialog"] = (_, _) => Done(new UpdateAvailableDialog { DataContext = new UpdateAvailableDialogViewModel(
            new AppVersion(1, 0, 0), [new FeedRelease { Version = new AppVersion(1, 1, 0), ReleasedOn = new DateOnly(2025, 1, 2),
                DownloadUrl = "https://downloads.example/1.1.0", Notes = ["A note."] }]) }),
        ["ViolationsDialog"] = (vm, trade) => Done(new ViolationsDialog(vm.GetViolationsViewModel(trade))),
    };

    /// <summary>
    /// Each dictionary key becomes one case of the theory.
    /// </summary>
    public static TheoryData<string> Names => new(Views.Keys);

    private static Task<Control> Done(Control view) => Task.FromResult(view);

    [AvaloniaTheory]
    [MemberData(nameof(Names))]
    public async Task Opens_with_its_view_model(string name)
    {
        // Logger.Sink is static, so it is set only for the open and reset to null before the
        // assertion.
        var sink = new ErrorSink();
        Logger.Sink = sink;
        // Two trades exist. The first one's id is passed to the builders whose dialogs belong to a
        // single trade.
        var trade = _journal.Trade(_journal.DefaultAccountId, DateTimeOffset.UtcNow.AddDays(-1));
        _journal.Trade(_journal.DefaultAccountId, DateTimeOffset.UtcNow.AddDays(-2));
        var view = await Views[name](TestMainWindow.Build(_journal), trade);

        // A view that is itself a window is shown directly; any other control becomes the content
        // of a new window.
        var window = view as Window ?? new Window { Content = view };
        window.Show();
        // RunJobs processes the queued dispatcher work, so bindings are evaluated and can log
        // before the window closes.
        Dispatcher.UIThread.RunJobs();
        window.Close();
        Logger.Sink = null;

        // The failure message lists every collected error, one per line.
        Assert.True(sink.Errors.Count == 0, string.Join("\n", sink.Errors));
    }

    [AvaloniaFact]
    public void Every_named_resource_is_defined_in_both_themes_and_the_icon_loads()
    {
        var src = Path.Combine(RepositoryRoot(), "TradingJournal.App", "src");
        // The scanned files are every file in Views plus App.axaml, one file skipped.
        var files = Directory.GetFiles(Path.Combine(src, "Views")).Append(Path.Combine(src, "App.axaml"))
            // MainWindow.Dashboard.axaml is a repeat left out of the build.
            .Where(file => Path.GetFileName(file) != "MainWindow.Dashboard.axaml");
        // Group 1 captures a key in DynamicResource or StaticResource markup. Group 2 captures a
        // key passed as a string literal to GetResourceObservable, ResourceExtension or
        // FindResource. Only \w+ keys are matched.
        var named = new Regex(@"\{(?:Dynamic|Static)Resource (\w+)\}|(?:GetResourceObservable|ResourceExtension|FindResource)\(""(\w+)""\)");
        // These are keys the file defines itself through x:Key or Resources.Add. Names found among
        // them are not looked up.
        var local = new Regex(@"x:Key=""(\w+)""|Resources\.Add\(""(\w+)""");
        var missing = new List<string>();
        foreach (var file in files)
        {
            var text = File.ReadAllText(file);
            var own = local.Matches(text).Select(Key).ToHashSet();
            // Each distinct key the file names but does not define is looked up in the
            // application's resources for Light and Dark. Every miss is recorded with its file,
            // key and theme.
            foreach (var key in named.Matches(text).Select(Key).Where(key => !own.Contains(key)).Distinct())
                foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
                    if (!Application.Current!.TryGetResource(key, theme, out _))
                        missing.Add($"{Path.GetFileName(file)}: {key} ({theme})");
        }

        Assert.Empty(missing);
        Assert.NotNull(new WindowIcon(AssetLoader.Open(new Uri("avares://FendeNex/Assets/app.ico"))));
    }

    /// <summary>
    /// Both regexes place the key in one of two alternatives, so the first group that matched is
    /// used.
    /// </summary>
    private static string Key(Match match) => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;

    /// <summary>
    /// The walk goes up from the test output folder until a folder holds TradingJournal.sln.
    /// Without one it reaches the filesystem root, whose Parent is null, and the loop throws.
    /// </summary>
    private static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "TradingJournal.sln")))
            folder = folder.Parent!;
        return folder.FullName;
    }

    /// <summary>Collects what bindings and properties log as warnings or errors, but a null met on a path.</summary>
    internal sealed class ErrorSink : ILogSink
    {
        public List<string> Errors { get; } = [];

        /// <summary>
        /// Only Warning and higher levels in the Binding and Property areas are taken.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area is LogArea.Binding or LogArea.Property;

        /// <summary>
        /// This overload forwards to the one below with no property values.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        /// <summary>
        /// A message is kept unless one of its property values equals the string "Value is null.".
        /// Kept messages are stored as area, source, template and values.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area) && !propertyValues.Contains("Value is null."))
                Errors.Add($"{area} {source}: {messageTemplate} {string.Join(", ", propertyValues)}");
        }
    }
}
