/*
 * Opens the journal database and migrates its schema in two stages around an attachment backfill.
 * It then settles licensing as a sunset, a running licence runtime or a trial, and builds the main
 * window's view model, whose write gate follows both trial and licence status. When the main
 * window opens, the start-up notices run in a fixed order as one task, `_startupWindows`. Later
 * licence notices and the email prompt await that task, so their modal dialogs never stack on the
 * start-up ones. Runtime and email events are posted to the interface thread, and each handler
 * first checks `IsSunset`, because entering the sunset closes the licensing dialogs and disposes
 * the email coordinator.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using TradingJournal.App.Demo;
using TradingJournal.App.Licensing;
using TradingJournal.App.Licensing.Activation;
using TradingJournal.App.Licensing.Email;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.App.Licensing.Sunset;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.App.Resources;
using TradingJournal.App.Settings;
using TradingJournal.App.Updates;
using TradingJournal.App.ViewModels;
using TradingJournal.App.Views;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Data;
using TradingJournal.Data.Migrations;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;

namespace TradingJournal.App;

public partial class App : Application
{
	// The schema version the attachment backfill runs against, before the rest of the migrations.
private const int AttachmentDataVersion = 21;

/// <summary>
/// Set by OpenDatabase. TrialAfterRelease relies on it being set, and the exit handler in
/// OpenInstallationIncomplete checkpoints through it.
/// </summary>
SqliteConnectionFactory? _connectionFactory;
/// <summary>
/// The demo journal's record from DemoJournalSession.Open. Every IsDemoJournal check here receives
/// it, and DemoPresence needs it to close the demo journal.
/// </summary>
DemoJournalRecord? _demoRecord;
AppScopedSettings? _settings;
TrialService? _trialService;
LicensingRuntime? _runtime;
EmailConfirmationCoordinator? _emailConfirmation;
          /// <summary>
          /// Created in OpenLicensing. `IsSunset` holds only once it reports the sunset accepted,
          /// so every handler below can test it cheaply.
          /// </summary>
          SunsetChecker? _sunsetChecker;
              bool IsSunset => _sunsetChecker is { IsAccepted: true };
/// <summary>
/// Drives `UpdatesOpen`. It is first set from the start-up status and then rewritten on every
/// status change.
/// </summary>
LicenseRuntimeState _licenceState;
// Whether the record last read as unreadable. Only the change into that state is announced.
bool _licenceUnreadable;
/// <summary>
/// A notice held until the main window opens. ShowStartupWindows clears it before showing it, so it
/// appears once.
/// </summary>
LicenceNotice? _licenceNoticeDue;
EmailConfirmationDialog? _emailDialog;
/// <summary>
/// Days left to report in the trial notice. Null means no notice is due, and it is cleared before
/// the dialog opens.
/// </summary>
int? _noticeDaysLeft;
/// <summary>
/// Takes precedence over the days-left notice: when set, ShowTrialNotice shows only the read-only
/// notice.
/// </summary>
bool _readOnlyNoticeDue;
bool _checkUpdatesOnStartup;
/// <summary>
/// Passed to StartupUpdateNotice.DecideAsync, and set once a start-up check has gone on to open the
/// update details.
/// </summary>
bool _updateNoticeShown;
UpdateSettings? _updateSettings;
UpdateService? _updateService;
/// <summary>
/// The last Normal-state rectangle at a usable size. The close handler saves it instead of
/// measuring a maximised window.
/// </summary>
WindowPlacement? _normalPlacement;
const uint WmTimeChange = 0x001E;      // WM_TIMECHANGE
const uint WmPowerBroadcast = 0x0218;  // WM_POWERBROADCAST
const int PbtApmResumeSuspend = 7;     // PBT_APMRESUMESUSPEND
const int PbtApmResumeAutomatic = 18;  // PBT_APMRESUMEAUTOMATIC
/// <summary>
/// Dialogs currently open through ShowLicensingWindow, kept so that EnterSunset can close them all.
/// </summary>
readonly List<Window> _licensingWindows = [];
/// <summary>
/// Stays Unavailable until OpenLicensing assigns the start-up status. BuildWriteGate seeds the gate
/// with it.
/// </summary>
LicenseRuntimeStatus _runtimeStatus = LicenseRuntimeStatus.Unavailable;
bool _opensJournal = true;
// Two dialogs modal to the same window cannot be open together, so each notice is queued only once at a time.
readonly HashSet<LicenceNotice> _licenceNotices = [];
          /// <summary>
          /// Already complete until the main window opens, so anything awaiting it earlier
          /// continues at once. OnMainWindowOpened then replaces it with the real start-up
          /// sequence.
          /// </summary>
          Task _startupWindows = Task.CompletedTask;

/// <summary>
/// Registers the dialog only while it is shown. The finally block removes it even when EnterSunset
/// closes it or the dialog throws.
/// </summary>
async Task ShowLicensingWindow(Window dialog, Window owner)
{
	_licensingWindows.Add(dialog);

	try
	{
		await dialog.ShowDialog(owner);
	}
	finally
	{
		_licensingWindows.Remove(dialog);
	}
}

public override void Initialize()
{
	AvaloniaXamlLoader.Load(this);
}

/// <summary>
/// The start-up sequence: the language, the journal in its two migration stages, licensing, the
/// write gate, the main window with its view model and placement, updates and the licence
/// runtime. The due notices are read from the trial status here and shown once the window opens.
/// </summary>
public override void OnFrameworkInitializationCompleted()
{
	if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
	{
		IReadOnlyList<string> args = desktop.Args ?? [];
		var settings = _settings = AppScopedSettings.ForCurrentUser();
		string language = UiLanguage.ResolveAndRemember(settings.Get("ui.language"),
			CultureInfo.CurrentUICulture, code => settings.Set("ui.language", code));
		UiLanguage.Apply(UiLanguage.Resolve(language, CultureInfo.CurrentUICulture));
		UiTheme.ApplyStored(settings.Get("ui.theme"));

		var (factory, schemaVersion, uiState) = OpenDatabase(args, language);
		var (license, trial) = OpenLicensing(args, factory);

		if (_runtimeStatus.State == LicenseRuntimeState.InstallationIncomplete)
		{
			OpenInstallationIncomplete(desktop);
			base.OnFrameworkInitializationCompleted();
			return;
		}

		var gate = BuildWriteGate(trial!);
		var window = new MainWindow
		{
			Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FendeNex/Assets/app.ico"))),
		};
		window.DataContext = BuildMainWindowViewModel(factory, new AvaloniaClipboardImageService(() => window.Clipboard),
			schemaVersion, uiState, trial!, license, gate);
		window.LicenseKeyInteraction = ShowLicenseKeyDialog;

		// A revoked licence keeps the journal closed to writes and is announced at start.
		_licenceNoticeDue = NoticeFor(_runtimeStatus, revocation: !_opensJournal);
		_readOnlyNoticeDue = trial is { IsExpired: true } && !gate.CanStartWrite;
		_noticeDaysLeft = trial is { ShouldWarn: true, IsExpired: false } ? trial.DaysLeft : null;

		RestoreWindowPlacement(window, settings);
		WireUpdates(args, factory, window);
		window.Opened += OnMainWindowOpened;
		desktop.MainWindow = window;
		StartLicensing(window);
		desktop.Exit += (_, _) => _connectionFactory?.CheckpointAndRelease();
	}

	base.OnFrameworkInitializationCompleted();
}

(LicenseState? License, TrialStatus Trial) OpenLicensing(IReadOnlyList<string> args,
	SqliteConnectionFactory factory)
{
	// Both are captured by the callbacks below. `opened` stays null unless the runtime callback
	// ran, which is why the trial callbacks read its server anchor through `?.`.
	LicensingRuntime? opened = null;
	EmailConfirmationCoordinator? email = null;
	// The stored sunset state is loaded before LicensingStart.Open and passed to it as its last
	// argument.
	_sunsetChecker = SunsetChecker.ForCurrentUser();
	bool sunset = _sunsetChecker.LoadStored();
	var start = LicensingStart.Open(LicensingConfiguration.Production,
		configuration =>
		{
			// For the demo journal, the database path is left out of the paths the runtime is
			// given.
			bool demoJournal = DemoJournalSession.IsDemoJournal(factory.DatabasePath, _demoRecord, factory);
			email = OpenEmailConfirmation(configuration);

			return opened = LicensingRuntime.ForCurrentUser(configuration,
				demoJournal
					? [DbPathResolver.DefaultDirectory, FileStore.DefaultDirectory]
					: [factory.DatabasePath, DbPathResolver.DefaultDirectory, FileStore.DefaultDirectory],
				// The demo journal has no records to draw a time floor from; every other journal
				// may use its own.
				demoJournal ? null : () => new TradeRepository(factory).GetLatestWrittenAt(),
				email);
		},
		() => OpenTrial(args, factory, opened?.ServerAnchor),
		() => LicensingDecision.StartedTrial(
			[new RegistryStore("Ident", "Software\\Selbeno\\Proof"), new FileStore(FileStore.PathFor("ident.dat"))],
			new ClockBounds(AppInfo.BuildDate, opened?.ServerAnchor), DateTimeOffset.UtcNow),
		sunset);

	// Copies the start-up outcome into the fields read by the write gate, the update gate and
	// StartLicensing.
	_runtime = start.Runtime;
	_runtimeStatus = start.Status;
	_licenceState = start.Status.State;
	_opensJournal = start.OpensJournal;

	// A sunset opens no runtime and so none to own the coordinator a successful open begins.
	if (_runtime is null)
	{
		// `email` is still null here if the runtime callback never ran.
		email?.Dispose();
	}
	else
	{
		_emailConfirmation = email;
	}

	return (null, start.Trial);
}

/// <summary>
/// The coordinator reads the transaction id and email procedure from the runtime store each time it
/// asks, not once. It gets NotRead unless the snapshot holds a record, and it uses the tick-count
/// clock and the machine name.
/// </summary>
static EmailConfirmationCoordinator OpenEmailConfirmation(LicensingConfiguration configuration)
{
	var store = RuntimeStore.ForCurrentUser();

	return new EmailConfirmationCoordinator(
		new LicensingTransport(configuration.BaseAddress, LicensingTransport.CreateHandler()),
		configuration.Trust,
		UnbiasedActiveClock.Instance,
		Task.Delay,
		() =>
		{
			var snapshot = store.Read();
			return snapshot is { State: RuntimeStoreState.Ready, Record: { } record }
				? new EmailBlockReading.Ready(record.TransactionId, record.EmailProcedure)
				: new EmailBlockReading.NotRead();
		},
		() => Environment.MachineName,
		EmailClock);
}

/// <summary>
/// Does nothing in the sunset. The key dialog uses the runtime's activation coordinator when a
/// runtime exists, and otherwise one made for the current user.
/// </summary>
async Task ShowLicenseKeyDialog(Window owner)
{
	if (IsSunset)
	{
		return;
	}

	var model = LicenseKeyDialogViewModel.ForConfiguration(LicensingConfiguration.Production, configuration =>
	{
		ILicenseActivation? activation = _runtime?.Activation;
		return activation ?? ActivationCoordinator.ForCurrentUser(configuration);
	}, _runtime?.EmailProcedure);

	await ShowLicensingWindow(new LicenseKeyDialog
	{
		DataContext = model,
	}, owner);

	// A key that arrived needing device confirmation continues in its own dialog.
	if (model.DeviceConfirmation is { } confirmation)
	{
		// The confirmation is disposed even when a sunset reached during the key dialog skips the
		// confirmation dialog.
		using (confirmation)
		{
			if (!IsSunset)
			{
				await ShowLicensingWindow(new DeviceConfirmationDialog { DataContext = confirmation }, owner);
			}
		}
	}

	// Wakes the runtime so it reads the new state now, rather than after its interval.
	_runtime?.Wake();
}


/// <summary>
/// Replaces `_trialService` on every call. The trial is bounded by the build date and by the server
/// anchor when one is known.
/// </summary>
TrialStatus OpenTrial(IReadOnlyList<string> args, SqliteConnectionFactory factory,
	DateTimeOffset? serverAnchor = null)
{
	_trialService = DemoJournalSession.Trial(
		[new RegistryStore("Ident", "Software\\Selbeno\\Proof"), new FileStore(FileStore.PathFor("ident.dat"))],
		new ClockBounds(AppInfo.BuildDate, serverAnchor),
		() => DateTimeOffset.UtcNow, factory, _demoRecord);
	return _trialService.Evaluate();
}

/// <summary>
/// Unsubscribes first, so the start-up windows run only once. The task is stored before it is
/// awaited, so other code can wait on it.
/// </summary>
async void OnMainWindowOpened(object? sender, EventArgs args)
{
	if (sender is not Window window)
	{
		return;
	}

	window.Opened -= OnMainWindowOpened;
	_startupWindows = ShowStartupWindows(window);
	await _startupWindows;
}

/// <summary>
/// A due licence notice comes first, then the trial notice, then the update check. Each is awaited,
/// so only one modal dialog is open at a time.
/// </summary>
async Task ShowStartupWindows(Window window)
{
	if (_licenceNoticeDue is { } due)
	{
		_licenceNoticeDue = null;
		await ShowLicenceNotice(window, due);
	}

	await ShowTrialNotice(window);
	await CheckForUpdates(window);
}

// Where the main window belongs on the next start, kept in the person's own
// settings. Restored on open and rewritten on close. Where there is nothing
// remembered, the window keeps its start-up placement.
void RestoreWindowPlacement(Window window, AppScopedSettings settings)
{
	// The position is in pixels; the width and height are the window's own size values.
	if (WindowPlacement.TryParse(settings.Get("ui.window.placement"),
		out var remembered))
	{
		window.WindowStartupLocation = WindowStartupLocation.Manual;
		window.Position = new PixelPoint(remembered.X, remembered.Y);
		window.Width = remembered.Width;
		window.Height = remembered.Height;
		// Remembered as non-maximised so the next close does not inherit this one.
		_normalPlacement = remembered with { Maximised = false };

		// The size is set before maximising, so un-maximising returns to the remembered rectangle.
		if (remembered.Maximised)
		{
			window.WindowState = WindowState.Maximized;
		}

		// The remembered position may lie on a screen that is no longer there.
		window.Opened += (_, _) => PullOntoAScreen(window);
	}

	// Moves and layout passes, which include resizes, both refresh the remembered Normal
	// rectangle.
	window.PositionChanged += (_, _) => RecordNormalPlacement(window);
	window.LayoutUpdated += (_, _) => RecordNormalPlacement(window);
	window.Closing += (_, _) =>
	{
		// The rectangle the window was last seen in its Normal state, not a read
		// taken now.
		var placement = (_normalPlacement ?? Measure(window)) with { Maximised = window.WindowState == WindowState.Maximized };
		settings.Set("ui.window.placement", placement.ToString());
	};
}

// Only the Normal state is worth remembering, and only at a usable size.
void RecordNormalPlacement(Window window)
{
	// A maximised or minimised window is skipped, so its size never replaces the Normal one.
	if (window.WindowState != WindowState.Normal)
	{
		return;
	}

	var placement = Measure(window);

	// For example, 800×600 is recorded, while 600×400 is ignored and the earlier rectangle is
	// kept.
	if (placement.Width >= WindowPlacement.MinimumWidth && placement.Height >= WindowPlacement.MinimumHeight)
	{
		_normalPlacement = placement;
	}
}

// The window's own position, with its size taken from whichever of its sources holds a real number.
static WindowPlacement Measure(Window window) => new(
	window.Position.X, window.Position.Y,
	double.IsFinite(window.Width) ? window.Width : window.Bounds.Width,
	double.IsFinite(window.Height) ? window.Height : window.Bounds.Height,
	false);

// Where there is no screen list to check against, the remembered position is trusted.
static void PullOntoAScreen(Window window)
{
	// A maximised window is left where it is.
	if (window.WindowState == WindowState.Maximized)
	{
		return;
	}

	var screens = window.Screens;

	if (screens is null || screens.All.Count == 0)
	{
		return;
	}

	// The window's size is in device-independent units and the screen bounds are in pixels, so the
	// render scaling is passed along.
	var bounds = screens.All.Select(screen => screen.Bounds).ToList();
	var measured = Measure(window);

	if (measured.IsReachableOn(bounds, window.RenderScaling))
	{
		return;
	}

	// Reachable by nothing on offer: centred on the primary screen's working area, at the size the remembered one held.
	var work = (screens.Primary ?? screens.All[0]).WorkingArea;
	// For example, a width of 1000 at scaling 1.5 gives 1500 pixels; on a 1920-pixel working area
	// that places x at work.X + 210.
	int width = (int)Math.Round(measured.Width * window.RenderScaling);
	int height = (int)Math.Round(measured.Height * window.RenderScaling);
	// Math.Max(0, …) pins a window larger than the working area to its top-left corner instead of
	// pushing it off the area.
	window.Position = new PixelPoint(
		work.X + Math.Max(0, (work.Width - width) / 2),
		work.Y + Math.Max(0, (work.Height - height) / 2));
}

async Task ShowTrialNotice(Window window)
{
	// A true result from the read-only notice leads straight to the key dialog, and no days-left
	// notice follows.
	if (_readOnlyNoticeDue)
	{
		_readOnlyNoticeDue = false;
		var notice = new TrialNoticeDialog { DataContext = TrialNoticeDialogViewModel.ReadOnly() };

		if (await notice.ShowDialog<bool>(window))
		{
			await ShowLicenseKeyDialog(window);
		}

		return;
	}


	if (_noticeDaysLeft is not { } daysLeft)
	{
		return;
	}


	// Cleared before the dialog opens, so a second pass cannot show it again.
	_noticeDaysLeft = null;
	var dialog = new TrialNoticeDialog
	{
		DataContext = new TrialNoticeDialogViewModel(daysLeft),
	};

	await dialog.ShowDialog(window);
	// The trial service records the warning only after the dialog has closed.
	_trialService?.RecordWarningShown();
}

void WireUpdates(IReadOnlyList<string> args, SqliteConnectionFactory factory, MainWindow window)
{
	// The settings and service are kept in fields for CheckForUpdates and CheckOnRequest. Until
	// this runs, both of those return at once.
	var updateSettings = UpdateSettingsFor(_settings);
	_updateSettings = updateSettings;
	// TRADINGJOURNAL_UPDATE_FEED points the check at another feed folder, such as the local stand-in.
	string feedUrl = Environment.GetEnvironmentVariable("TRADINGJOURNAL_UPDATE_FEED") ?? "https://updates.example/proof/1/";
	_updateService = new UpdateService(new HttpUpdateFeedSource(), feedUrl, AppInfo.VersionNumber,
		UpdateFeedTrustStore.Current);

	// The window receives the suppression read and write functions.
	window.UpdateSuppressionQuery = updateSettings.IsSuppressed;
	window.UpdateSuppression = updateSettings.SetSuppression;

	if (window.DataContext is MainWindowViewModel viewModel)
	{
		viewModel.Settings.WireUpdates(
			updateSettings.ReadCheckOnStartup(),
			updateSettings.WriteCheckOnStartup,
			() => CheckOnRequest(window));

		// The Settings page shows what the last stored feed said.
		if (UpdatesOpen)
		{
			// The stored feed is interpreted only while the licence state keeps updates open.
			viewModel.ReportUpdate(
				_updateService
					.Interpret(updateSettings.ReadLastFeed(),
						CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
					.Newer);
		}
	}

	// Read again and kept for the start-up check, which runs later from ShowStartupWindows.
	_checkUpdatesOnStartup = updateSettings.ReadCheckOnStartup();
}

/// <summary>
/// Recomputed from `_licenceState` on every read, so it always follows the latest status.
/// </summary>
bool UpdatesOpen => UpdateLicenceGate.IsOpen(_licenceState);

async Task CheckForUpdates(Window window)
{
	if (_updateService is null || _updateSettings is null)
	{
		return;
	}

	// Copied into locals for use by the callbacks.
	var settings = _updateSettings;
	var service = _updateService;
	string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

	// The gate is passed as a function so it can be asked again later. The fetch callback records
	// the attempt before it checks, and a null decision means no notice.
	if (await StartupUpdateNotice.DecideAsync(
		() => UpdatesOpen,
		_checkUpdatesOnStartup,
		_updateNoticeShown,
		settings.IsDue(DateTimeOffset.UtcNow, language),
		async () =>
		{
			settings.RecordAttempt(DateTimeOffset.UtcNow, language);
			return await Check(window);
		},
		() => service.Interpret(settings.ReadLastFeed(), language),
		settings.MayAnnounce) is null)
	{
		return;
	}

	_updateNoticeShown = true;

	// Only the real main window knows how to open the update details.
	if (window is MainWindow main)
	{
		// Only reached when the decision was not null.
		await main.UpdateDetailsInteraction();
	}
}

// What the Settings page's button answers: a message for the line above it.
async Task<string> CheckOnRequest(MainWindow window)
{
	if (_updateService is null)
	{
		// An empty string puts no message on the Settings page.
		return string.Empty;
	}

	var result = await ManualUpdateCheck.RunAsync(
		() => UpdatesOpen,
		() => _updateSettings?.RecordAttempt(DateTimeOffset.UtcNow, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName),
		() => Check(window));

	// RunAsync answers null when the gate is closed, which is shown as the revoked status.
	if (result is null)
	{
		return Strings.StatusUpdatesRevoked;
	}
	switch (result.Outcome)
	{
		case UpdateCheckOutcome.UpToDate:
			return Strings.StatusUpdatesUpToDate;

		case UpdateCheckOutcome.UpdateAvailable:

			// The notice names the newer release; the details say the rest.
			await window.UpdateDetailsInteraction();
			// No status text, because the details view takes over.
			return string.Empty;

		default:
			return Strings.StatusUpdatesFailed;
	}
}

// The one place the feed is read, whichever path asked for it.
async Task<UpdateCheckResult> Check(Window window)
{
	// The `!` holds because both callers return early without a service.
	var result = await _updateService!.CheckAsync(
		CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

	// Checked again afterwards: the licence state may have closed updates while the check was in flight.
	if (!UpdatesOpen)
	{
		return result;
	}

	// The raw feed is stored so that later runs can interpret it without fetching again.
	if (result.Feed is { } body)
	{
		_updateSettings?.WriteLastFeed(body);
	}

	if (window.DataContext is MainWindowViewModel viewModel)
	{
		viewModel.ReportUpdate(result.Newer);
	}

	return result;
}

(SqliteConnectionFactory Factory, int SchemaVersion, UiStateRepository UiState) OpenDatabase(
	IReadOnlyList<string> args, string language)
{
	// The demo session chooses the database path from the arguments and the language.
	var store = DemoRecordStore();
	var opened = DemoJournalSession.Open(args, language, store);
	_demoRecord = opened.Record;
	var migrated = Migrated(opened.Path);
	_connectionFactory = migrated.Factory;
	var uiState = new UiStateRepository(migrated.Factory);

	// `_settings` must already be assigned before this runs.
	AppScopedSettingsMigration.Run(_settings!, uiState,
		new AppSettingsRepository(migrated.Factory),
		UpdateSettingsFor(_settings),
		FeedCache(),
		DemoJournalSession.IsDemoJournal(migrated.Factory.DatabasePath, _demoRecord, migrated.Factory));

	return (migrated.Factory, migrated.SchemaVersion, uiState);
}

// Schema up to the attachment data version, then the attachment backfill, then the rest of the schema.
(SqliteConnectionFactory Factory, int SchemaVersion) Migrated(string path)
{
	// Two separate connections are used. The first is closed before the backfill opens its own
	// through the factory.
	var factory = new SqliteConnectionFactory(path);
	var runner = new MigrationRunner();

	using (var connection = factory.Open())
	{
		// Migrates only up to AttachmentDataVersion (21); the remaining migrations run after the
		// backfill.
		runner.MigrateTo(connection, AttachmentDataVersion);
	}

	new AttachmentBackfill(factory, AttachmentThumbnail.Create).Run();

	using var finalConnection = factory.Open();
	// Migrate's result is handed back as the schema version.
	return (factory, runner.Migrate(finalConnection));
}

MainWindowViewModel BuildMainWindowViewModel(SqliteConnectionFactory factory,
	IClipboardImageService clipboard, int schemaVersion, UiStateRepository uiState,
	TrialStatus trial, LicenseState? license, JournalWriteGate gate)
{
	// All the repositories share the one factory. The active instruments are read once, here.
	var instruments = new InstrumentRepository(factory).GetActive();
	var appSettings = new AppSettingsRepository(factory);
	var attachments = new AttachmentService(new AttachmentRepository(factory));
	var accounts = new AccountRepository(factory);
	var trades = new TradeRepository(factory);
	var tags = new TagRepository(factory);
	var checklists = new ChecklistRepository(factory);
	var executions = new ExecutionRepository(factory);
	var batches = new ImportBatchRepository(factory);
	var profiles = new ImportProfileRepository(factory);
	var importOrchestrator = new ImportOrchestrator(new InstrumentRepository(factory), trades, executions,
		batches, accounts);
	var disciplineRules = new DisciplineRuleRepository(factory);
	var violations = new RuleViolationRepository(factory);
	// Built before AccountService, because that service takes it.
	var discipline = new DisciplineService(trades, disciplineRules, violations, tags, checklists);
	// The accounts page goes through the same service the wizard uses.
	var accountService = new AccountService(accounts, trades, appSettings, discipline);
	var tagRules = new TagRuleRepository(factory);
	var tagResults = new AutoTagResultRepository(factory);
	var autoTags = new AutoTagService(trades, tagRules, tagResults);
	// Built last, because it depends on the account service, discipline and auto-tags.
	var accountCopyService = new AccountCopyService(factory, accounts, accountService, discipline, autoTags);
	var insightRules = new InsightRuleRepository(factory);

	return new MainWindowViewModel(factory.DatabasePath, schemaVersion, instruments, accounts, accountService,
		accountCopyService, trades, tags, new StrategyRepository(factory), checklists, attachments, clipboard,
		appSettings.GetTradingDayRules(), importOrchestrator, profiles, batches, discipline, disciplineRules,
		violations, autoTags, tagRules, tagResults, insightRules, new BulkTradeEditService(factory), uiState,
		trial, _settings!, license, DemoPresence(factory), gate)
	{
		// The accepted version lives beside the licence's evidence, never in the
		// database.
		AcceptedTerms = TermsRecord.Load(),
	};
}

JournalWriteGate BuildWriteGate(TrialStatus trial)
{
	// Callbacks from the gate are posted to the interface thread. Later runtime status changes
	// reach it through UpdateLicense.
	var gate = new JournalWriteGate(trial, _runtimeStatus,
		action => Dispatcher.UIThread.Post(action));

	if (_runtime is not null)
	{
		_runtime.StatusChanged += gate.UpdateLicense;
	}

	// The trial clock starts only after the licence handler is attached.
	gate.StartTrialClock(TimeProvider.System);
	return gate;
}

// So the launcher never offers a second copy of the demo journal.
DemoJournalPresence DemoPresence(SqliteConnectionFactory factory)
{
	string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
	// Computed once. The action closes the demo and restarts when it is open, and otherwise opens
	// the demo and restarts.
	bool isOpen = DemoJournalSession.IsDemoJournal(factory.DatabasePath, _demoRecord, factory);
	return new DemoJournalPresence(isOpen, DemoJournalLauncher.IsAvailable(language),
		() =>
		{
			var store = DemoRecordStore();

			if (isOpen && _demoRecord is { } record)
			{
				DemoJournalLauncher.Close(store, record, AppRestart.Restart);
				return;
			}

			DemoJournalLauncher.Open(store, language, () => AppRestart.Restart(false));
		});
}

void StartLicensing(Window window)
{
	var runtime = _runtime;

	// With no runtime, nothing here runs, including the sunset watch and the wake hook.
	if (runtime is null)
	{
		return;
	}

	// The sunset outranks an already-open runtime.
	if (_sunsetChecker is { IsAccepted: true })
	{
		EnterSunset(window);
		return;
	}

	// All handlers are attached before Start, so the first events are not missed.
	runtime.TerminalAnswerRead += status => Dispatcher.UIThread.Post(() => OnTerminalAnswer(window, status));
	runtime.StatusChanged += status => Dispatcher.UIThread.Post(() => OnLicenceStatusChanged(window, status));
	var email = _emailConfirmation;

	if (email is not null)
	{
		email.Changed += status => Dispatcher.UIThread.Post(() => OnEmailStatus(window, status, email));
		// These events may fire off the interface thread, so the handlers do nothing but post.
		email.WindowRequested += _ => Dispatcher.UIThread.Post(() => RequestEmailDialog(window, email));
	}

	runtime.Start();
	// The sunset check runs beside the licence poll, never inside it.
	var sunsetChecker = _sunsetChecker;

	if (sunsetChecker is not null)
	{
		// The task is discarded and runs with no cancellation. Its callback posts EnterSunset to
		// the interface thread.
		_ = sunsetChecker.RunAsync(() => Dispatcher.UIThread.Post(() => EnterSunset(window)),
			CancellationToken.None);
	}
	// Clock changes and resume from suspend wake the runtime rather than leaving it to wait out its interval.
	Win32Properties.AddWndProcHookCallback(window, (nint _, uint message, nint wParam, nint _, ref bool _) =>
	{
		// Returns zero and leaves the handled flag untouched, so Avalonia still processes these
		// messages as usual.
		if (message == WmTimeChange || (message == WmPowerBroadcast &&
			((int)wParam == PbtApmResumeSuspend || (int)wParam == PbtApmResumeAutomatic)))
		{
			runtime.Wake();
		}

		return IntPtr.Zero;
	});
}

// Nothing of licensing runs again: the dialogs close, the write gate takes the
// sunset access, and the main window shows the sunset.
void EnterSunset(Window window)
{
	// Nothing happens without a valid declaration.
	var declared = _sunsetChecker?.Declaration;

	if (declared is not { IsValid: true })
	{
		return;
	}

	// Stays null without a runtime. The gate is then left as it is, but the sunset is still shown.
	SunsetAccess? access = null;
	var runtime = _runtime;

	if (runtime is not null)
	{
		runtime.EnterSunset();
		var (verified, sealed_, sealSha) = runtime.ReceiptOnRecord();
		access = SunsetAccess.From(declared, verified, sealed_, sealSha);
	}

	_emailDialog?.Close();

	// Iterates over a copy, because each closed dialog's ShowLicensingWindow removes it from the
	// list.
	foreach (var dialog in _licensingWindows.ToList())
	{
		dialog.Close();
	}

	// Set to null so that nothing later reaches the disposed coordinator through this field.
	_emailConfirmation?.Dispose();
	_emailConfirmation = null;

	if (window.DataContext is MainWindowViewModel viewModel)
	{
		if (access is not null)
		{
			viewModel.WriteGate.UpdateSunset(access);
		}

		viewModel.ShowSunset();
	}
}

// The licensee on the record, for the two states that carry one.
static LicenseState? LicenceOnRecord(LicenseRuntimeStatus status)
{
	// Only these two states carry a licensee. The receipt must pass the trust check, and both ids
	// must match it exactly (ordinal comparison), or the result is null.
	if (status.State is not (LicenseRuntimeState.Licensed or LicenseRuntimeState.GraceExhausted))
	{
		return null;
	}

	var configuration = LicensingConfiguration.Production;

	if (configuration is null)
	{
		return null;
	}

	var record = RuntimeStore.ForCurrentUser().Read().Record;
	var verified = record?.Receipt?.Check(configuration.Trust);

	if (verified is null ||
		!string.Equals(record!.Subject.LicenseId, verified.LicenseId, StringComparison.Ordinal) ||
		!string.Equals(record.Subject.ActivationId, verified.ActivationId, StringComparison.Ordinal))
	{
		return null;
	}

	return LicenseState.From(verified.ActivatedAt, verified.BuyerName, verified.BuyerEmail, verified.ActivationCode);
}

void OnTerminalAnswer(Window window, LicenseRuntimeStatus status)
{
	if (IsSunset)
	{
		return;
	}

	// No window for the routine outcomes.
	if (status.State == LicenseRuntimeState.Revoked)
	{
		QueueLicenceNotice(window, LicenceNotice.Revoked);
	}
	else if (status.State == LicenseRuntimeState.ActivationAbsent)
	{
		QueueLicenceNotice(window, LicenceNotice.ActivationAbsent);
	}
}

void OnLicenceStatusChanged(Window window, LicenseRuntimeStatus status)
{
	if (IsSunset)
	{
		return;
	}

	// The view model is told before `_licenceState` changes.
	if (window.DataContext is MainWindowViewModel viewModel)
	{
		viewModel.ShowLicence(status, LicenceOnRecord(status));
	}

	// Captured first, so updates are withdrawn only on a change from open to closed.
	bool updatesOpenBefore = UpdatesOpen;
	_licenceState = status.State;

	if (updatesOpenBefore && !UpdatesOpen && window is MainWindow mainWindow)
	{
		mainWindow.WithdrawUpdates();
	}

	// Announced only on the change into the unreadable state.
	bool unreadable = IsUnreadable(status);

	// For example, the sequence Unreadable, Unreadable, Licensed, Unreadable announces on the
	// first and the fourth.
	if (unreadable && !_licenceUnreadable)
	{
		QueueLicenceNotice(window, LicenceNotice.Unreadable);
	}

	_licenceUnreadable = unreadable;
}


/// <summary>
/// Milliseconds since system start. It does not move when the wall clock is changed.
/// </summary>
static long EmailClock() => Environment.TickCount64;

void OnEmailStatus(Window window, EmailConfirmationStatus status,
	EmailConfirmationCoordinator email)
{
	// A late delivery after the sunset would announce pending email outside the sunset page.
	if (IsSunset)
	{
		return;
	}

	if (window.DataContext is MainWindowViewModel viewModel)
	{
		viewModel.ShowEmailConfirmation(status, email, EmailClock);
	}

	// A visible dialog follows the same status.
	if (_emailDialog?.DataContext is EmailConfirmationDialogViewModel dialog)
	{
		dialog.Update(status);
	}
}

// An already open prompt is brought forward instead of opening a second one.
async void RequestEmailDialog(Window window, EmailConfirmationCoordinator email)
{
	if (IsSunset)
	{
		return;
	}

	if (_emailDialog is { } open)
	{
		open.Activate();
		return;
	}

	// Waits for the start-up notices, whose modal dialogs cannot stack with this one.
	await _startupWindows;

	// Checked again because a sunset may have arrived while this waited.
	if (IsSunset)
	{
		return;
	}

	await ShowEmailDialog(window, email.Status, email, EmailClock);
}

async void QueueLicenceNotice(Window window, LicenceNotice notice)
{
	// Add returns false when the same notice is already waiting or showing, so a duplicate is
	// dropped. The finally block frees it for the next one.
	if (!_licenceNotices.Add(notice))
	{
		return;
	}

	try
	{
		// The notice opens only once the start-up notices are through.
		await _startupWindows;

		// A notice for a window that is no longer visible is dropped, not kept.
		if (!window.IsVisible)
		{
			return;
		}

		await ShowLicenceNotice(window, notice);
	}
	finally
	{
		_licenceNotices.Remove(notice);
	}
}

/// <summary>
/// False without a runtime and for Unreadable. A true result leads ShowLicenceNotice to reopen the
/// trial.
/// </summary>
bool LetActivationGo(LicenceNotice notice, bool doNotShowAgain) => _runtime is not null && notice switch
	{
		LicenceNotice.Revoked => _runtime.CloseRevoked(doNotShowAgain),
		LicenceNotice.ActivationAbsent => _runtime.CloseActivationAbsent(),
		_ => false,
	};

/// <summary>
/// Depends on `_connectionFactory` having been set by OpenDatabase.
/// </summary>
TrialStatus TrialAfterRelease(MainWindowViewModel viewModel) => OpenTrial(null, _connectionFactory!, _runtime?.ServerAnchor);

/// <summary>
/// Only NeedsSupport with one of these two support reasons counts. A null status is false.
/// </summary>
static bool IsUnreadable(LicenseRuntimeStatus? status) =>
	status is { State: LicenseRuntimeState.NeedsSupport } and ({ Support: SupportReason.StoreUnreadable }
		or { Support: SupportReason.UnverifiedRevocationAssertion });

/// <summary>
/// A Revoked state yields a notice only when `revocation` is true; otherwise it falls through to
/// the unreadable test, which gives null.
/// </summary>
static LicenceNotice? NoticeFor(LicenseRuntimeStatus status, bool revocation) => status.State switch
{
	LicenseRuntimeState.Revoked when revocation => LicenceNotice.Revoked,
	LicenseRuntimeState.ActivationAbsent => LicenceNotice.ActivationAbsent,
	_ => IsUnreadable(status) ? LicenceNotice.Unreadable : null,
};

void OpenInstallationIncomplete(IClassicDesktopStyleApplicationLifetime desktop)
{
	// The database is checkpointed and released on exit even on this path.
	desktop.Exit += (_, _) => _connectionFactory?.CheckpointAndRelease();

	// Standing alone rather than modal over a main window that was never created.
	desktop.MainWindow = new LicenseNoticeDialog
	{
		DataContext = LicenseNoticeDialogViewModel.InstallationIncomplete(),
		ShowInTaskbar = true,
		WindowStartupLocation = WindowStartupLocation.CenterScreen,
		Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FendeNex/Assets/app.ico"))),
	};
}

async Task ShowLicenceNotice(Window window, LicenceNotice notice)
{
	// This runs deferred; a sunset reached in the meantime refuses the notice.
	if (IsSunset)
	{
		return;
	}

	// Read at the opening, because the decision may have changed while this waited.
	var viewModel = window.DataContext as MainWindowViewModel;
	var previousDecision = viewModel?.WriteGate.Decision;

	// The notices' trial sentence holds only while the gate allows writes for the Trial reason,
	// the one a revoked or absent activation leaves writable. The Unreadable notice does not use
	// this.
	bool licenceSaved = previousDecision is { CanStartWrite: true }
		&& previousDecision.Reason == AccessReason.Trial;

	var model = notice switch
	{
		LicenceNotice.Revoked => LicenseNoticeDialogViewModel.Revoked(licenceSaved),
		LicenceNotice.ActivationAbsent => LicenseNoticeDialogViewModel.ActivationAbsent(licenceSaved),
		_ => LicenseNoticeDialogViewModel.Unreadable(),
	};

	await ShowLicensingWindow(new LicenseNoticeDialog { DataContext = model }, window);

	// A sunset reached while the dialog was open stops the acknowledgement from releasing
	// anything.
	if (IsSunset)
	{
		return;
	}

	if (model.Acknowledged && LetActivationGo(notice, model.DoNotShowAgain) && viewModel is not null)
	{
		ReopenTrial(viewModel);
	}
}

async Task ShowEmailDialog(Window owner, EmailConfirmationStatus status, IEmailConfirmationActions actions,
	Func<long> monotonic)
{
	// At most one prompt exists at a time. It opens only over a visible window and never in the
	// sunset.
	if (_emailDialog is not null || !owner.IsVisible || IsSunset)
	{
		return;
	}

	var model = new EmailConfirmationDialogViewModel(status, actions,
		() => owner.DataContext is MainWindowViewModel viewModel && viewModel.IsTrialRunning, monotonic);

	try
	{
		var dialog = new EmailConfirmationDialog { DataContext = model };
		_emailDialog = dialog;

		try
		{
			await dialog.ShowDialog(owner);
		}
		finally
		{
			// Cleared before the model is disposed, so a new request can open a fresh dialog.
			_emailDialog = null;
		}
	}
	finally
	{
		model?.Dispose();
	}
}

void ReopenTrial(MainWindowViewModel viewModel)
{
	if (IsSunset)
	{
		return;
	}

	// The trial is evaluated afresh and handed to the gate before its clock restarts.
	var status = TrialAfterRelease(viewModel);
	viewModel.WriteGate.UpdateTrial(status);

	// Started from the next dispatch, once the dialog has finished closing.
	Dispatcher.UIThread.Post(() => viewModel.WriteGate.StartTrialClock(TimeProvider.System));

	viewModel.ShowTrial(status);
}

DemoJournalStore DemoRecordStore() =>
	DemoJournalStore.Default();

UpdateFeedCache FeedCache() => new();

/// <summary>
/// The settings are paired with a registry key path; the second argument is null.
/// </summary>
UpdateSettings UpdateSettingsFor(AppScopedSettings settings) =>
	new(settings, null, "Software\\Selbeno\\Proof");

/// <summary>
/// The notices that can be queued. Each value also serves as its own key in `_licenceNotices`.
/// </summary>
enum LicenceNotice
{
	Revoked,
	ActivationAbsent,
	Unreadable,
}
}
