/*
 * Drives the main journal window: it holds the current account, loads that account's trades into a
 * sortable, filterable list, and feeds the same loaded data to the metrics, charts, slices,
 * insights and discipline panels. Almost every change ends in ReloadTrades, which rebuilds the
 * rows and every derived panel from the repositories and then asks the view to restore the
 * selection. Such changes include an account switch, a save, a bulk edit, an import, a filter
 * change, a rule or tag edit, a background re-evaluation and a change in write access. Switching
 * accounts goes through PointEverythingAtTheCurrentAccount, which must refresh the trading-day
 * rules and the auto-tag type maps before anything reads them. Licensing, trial, sunset and e-mail
 * confirmation state are kept here and exposed as computed properties that are re-announced in
 * batches, while UI preferences are stored through the app settings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using TradingJournal.App.Demo;
using TradingJournal.App.Licensing;
using TradingJournal.App.Licensing.Email;
using TradingJournal.App.Resources;
using TradingJournal.App.Settings;
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Discipline;
using System.Linq;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Tagging;
using TradingJournal.Core.Trading;
using TradingJournal.Core.Updates;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;

namespace TradingJournal.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly AccountRepository _accounts;
    private readonly TradeRepository _trades;
    private readonly TagRepository _tags;
    private readonly StrategyRepository _strategies;
    private readonly ChecklistRepository _checklists;
    private readonly AttachmentService _attachmentService;
    private readonly IClipboardImageService _clipboard;
    /// <summary>
    /// Instruments keyed by id, built once in the constructor and used for symbols, tick data and
    /// default instruments.
    /// </summary>
    private readonly IReadOnlyDictionary<int, Instrument> _instrumentsById;
    /// <summary>
    /// The account's effective trading-day rules, resolved from _account against _globalRules;
    /// recomputed whenever either the account or the global default changes.
    /// </summary>
    private TradingDayRules _rules;
    /// <summary>
    /// The application-wide default trading day, passed to ResolveTradingDayRules for every
    /// account.
    /// </summary>
    private TradingDayRules _globalRules;
    /// <summary>
    /// Time zone used to show trade times in the list, looked up from _rules.TimeZoneId each time
    /// _rules is resolved; an unknown id makes FindSystemTimeZoneById throw.
    /// </summary>
    private TimeZoneInfo _displayTimeZone;
    private readonly ImportOrchestrator _orchestrator;
    private readonly ImportProfileRepository _importProfiles;
    private readonly ImportBatchRepository _importBatches;
    private readonly DisciplineService _disciplineService;
    private readonly DisciplineRuleRepository _disciplineRules;
    private readonly RuleViolationRepository _violations;
    private readonly AutoTagService _autoTagService;
    private readonly BulkTradeEditService _bulkEdit;
    private readonly TagRuleRepository _tagRules;
    private readonly AutoTagResultRepository _autoTagResults;
    private readonly InsightRuleRepository _insightRules;
    private readonly UiStateRepository _uiState;
    private readonly IReadOnlyDictionary<TradeSortColumn, SortableColumnViewModel<TradeSortColumn>> _tradeSortColumns;
    /// <summary>
    /// Null means no column has been chosen, and the rows then keep the order that Filter.Apply
    /// returned.
    /// </summary>
    private TradeSortColumn? _tradesSortColumn;
    private bool _tradesSortDescending;
    /// <summary>
    /// The account everything works on, kept apart from SelectedAccount so that the change hook can
    /// compare a new selection with the account still in effect.
    /// </summary>
    private Account _account;

    [ObservableProperty]
    private Account? _selectedAccount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentBalance))]
    private long _currentBalanceMinor;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private int _selectedPageIndex;

    /// <summary>
    /// Opening the page with this index hides the filter bar and reloads the configuration
    /// sections.
    /// </summary>
    private const int SettingsPageIndex = 5;

    [ObservableProperty]
    private MetricsPanelViewModel? _metrics;

    /// <summary>
    /// The backing field is written by hand rather than generated, so the setter can persist the
    /// value and refresh HeaderToggleTip.
    /// </summary>
    private bool _isHeaderCollapsed;

    [ObservableProperty]
    private string? _updateAvailableText;

    [ObservableProperty]
    private bool _showsUpdateLink;

    private readonly AppScopedSettings _settings;
    private readonly DemoJournalPresence? _demo;
    private IEmailConfirmationActions? _emailActions;
    private IDisposable? _emailExpiry;
    /// <summary>
    /// Edit permit taken when the trade dialog opens. SaveTradeAsync checks and consumes it, and
    /// the dialog's finally block discards it.
    /// </summary>
    private OpenEditPermit? _tradePermit;
    [ObservableProperty]
    private TradeDetailsViewModel? _tradeDetails;
    /// <summary>
    /// Count of all the account's trades before filtering, so the empty states can tell a list
    /// emptied by filters from an empty journal.
    /// </summary>
    private int _accountTradeCount;
    /// <summary>
    /// Set after the first read-only reminder, so the trial-expired prompt appears at most once for
    /// this view model.
    /// </summary>
    private bool _trialReminderShown;
    /// <summary>
    /// Default share of the window width given to the trade details pane, used until a valid stored
    /// share is restored.
    /// </summary>
    public const double DefaultTradeDetailsWidthShare = 0.25;

    public bool IsHeaderCollapsed
    {
        get => _isHeaderCollapsed;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same state again
            // neither writes the setting nor raises the tooltip change.
            if (!SetProperty(ref _isHeaderCollapsed, value))
            {
                return;
            }

            // Stored as bool.ToString, "True" or "False", which RestoreHeaderCollapsed reads back
            // with bool.TryParse.
            _settings.Set("ui.header.collapsed", value.ToString());
            OnPropertyChanged(nameof(HeaderToggleTip));
        }
    }

    public string HeaderToggleTip =>
        IsHeaderCollapsed ? Strings.ActionExpandHeader : Strings.ActionCollapseHeader;

    [RelayCommand]
    private void ToggleHeader() => IsHeaderCollapsed = !IsHeaderCollapsed;

    public SortableColumnViewModel<TradeSortColumn> SortDay { get; }
    public SortableColumnViewModel<TradeSortColumn> SortOpened { get; }
    public SortableColumnViewModel<TradeSortColumn> SortClosed { get; }
    public SortableColumnViewModel<TradeSortColumn> SortSymbol { get; }
    public SortableColumnViewModel<TradeSortColumn> SortSide { get; }
    public SortableColumnViewModel<TradeSortColumn> SortQuantity { get; }
    public SortableColumnViewModel<TradeSortColumn> SortEntry { get; }
    public SortableColumnViewModel<TradeSortColumn> SortExit { get; }
    public SortableColumnViewModel<TradeSortColumn> SortNet { get; }

    /// <summary>
    /// Rule type per tag id and per rule id for the current account's auto-tag rules.
    /// LocalizeSeededTags and SeededRuleName read these maps, so LoadAutoTagTypes must run before
    /// any tag localization after an account change.
    /// </summary>
    private readonly Dictionary<int, TagRuleType> _autoTagTypeByTagId = new();
    private readonly Dictionary<int, TagRuleType> _autoTagTypeByRuleId = new();
    /// <summary>
    /// Holds only active accounts; OnAccountsChanged clears and refills it.
    /// </summary>
    public ObservableCollection<Account> Accounts { get; } = new();
    [ObservableProperty]
    private IReadOnlyList<EquityPoint> _equityPoints = Array.Empty<EquityPoint>();
    [ObservableProperty]
    private IReadOnlyList<UnderwaterPoint> _underwaterPoints = Array.Empty<UnderwaterPoint>();
    [ObservableProperty]
    private IReadOnlyList<EquityPoint> _warningViolationMarkerPoints = Array.Empty<EquityPoint>();
    [ObservableProperty]
    private IReadOnlyList<EquityPoint> _criticalViolationMarkerPoints = Array.Empty<EquityPoint>();
    [ObservableProperty]
    private IReadOnlyList<PnlHistogramBucket> _pnlHistogramBuckets = Array.Empty<PnlHistogramBucket>();
    [ObservableProperty]
    private IReadOnlyList<TradesPerDayPoint> _tradesPerDayPoints = Array.Empty<TradesPerDayPoint>();
    [ObservableProperty]
    private bool _showViolationMarkers = true;

    [ObservableProperty]
    private string _aboutVersionText = AppInfo.Version;
    [ObservableProperty]
    private string _aboutUpdateLinkText = string.Empty;

    public IReadOnlyList<FeedRelease> NewerReleases { get; private set; } = Array.Empty<FeedRelease>();

    private EmailConfirmationStatus _emailStatus = EmailConfirmationStatus.Empty;
    // The same counter the status was read by, so its readings stay comparable.
    private Func<long> _emailMonotonic = () => Environment.TickCount64;
    /// <summary>
    /// Rows for the current account's filtered and sorted trades; every reload clears and refills
    /// them.
    /// </summary>
    public ObservableCollection<TradeListItemViewModel> Trades { get; } = new();
    /// <summary>
    /// Ids of the trades selected in the view, in the order given; the list is replaced whole and
    /// never changed in place.
    /// </summary>
    private IReadOnlyList<int> _selectedTradeIds = Array.Empty<int>();

    /// <summary>
    /// Share of the window given to the trade details pane; only values strictly between 0 and 1
    /// are taken, whether they come from the view or from settings.
    /// </summary>
    public double TradeDetailsWidthShare { get; private set; } = DefaultTradeDetailsWidthShare;

    /// <summary>
    /// Wires every repository and service into the window state, builds the child section view
    /// models for the starting account, restores the stored UI preferences and performs the first
    /// trade load. The section view models must exist before ReloadTrades runs, because the reload
    /// refreshes Filter, Slices, Insights and Discipline. license and demo may be null, and a
    /// missing gate or re-evaluation queue is created here.
    /// </summary>
    public MainWindowViewModel(
        string databasePath,
        int schemaVersion,
        IReadOnlyList<Instrument> instruments,
        AccountRepository accounts,
        AccountService accountService,
        AccountCopyService accountCopy,
        TradeRepository trades,
        TagRepository tags,
        StrategyRepository strategies,
        ChecklistRepository checklists,
        AttachmentService attachmentService,
        IClipboardImageService clipboard,
        TradingDayRules rules,
        ImportOrchestrator orchestrator,
        ImportProfileRepository importProfiles,
        ImportBatchRepository importBatches,
        DisciplineService disciplineService,
        DisciplineRuleRepository disciplineRules,
        RuleViolationRepository violations,
        AutoTagService autoTagService,
        TagRuleRepository tagRules,
        AutoTagResultRepository autoTagResults,
        InsightRuleRepository insightRules,
        BulkTradeEditService bulkEdit,
        UiStateRepository uiState,
        TrialStatus trial,
        AppScopedSettings settings,
        LicenseState? license = null,
        DemoJournalPresence? demo = null,
        JournalWriteGate? gate = null,
        TradeReevaluationQueue? reevaluation = null)
    {
        // Settings are checked and stored first; the remaining checks throw ArgumentNullException
        // before any repository field is assigned.
        ArgumentNullException.ThrowIfNull(settings);
        _demo = demo;
        _settings = settings;
        ArgumentNullException.ThrowIfNull(instruments);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(accountService);
        ArgumentNullException.ThrowIfNull(accountCopy);
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(strategies);
        ArgumentNullException.ThrowIfNull(checklists);
        ArgumentNullException.ThrowIfNull(attachmentService);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(importProfiles);
        ArgumentNullException.ThrowIfNull(importBatches);
        ArgumentNullException.ThrowIfNull(disciplineService);
        ArgumentNullException.ThrowIfNull(disciplineRules);
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(autoTagService);
        ArgumentNullException.ThrowIfNull(tagRules);
        ArgumentNullException.ThrowIfNull(autoTagResults);
        ArgumentNullException.ThrowIfNull(insightRules);
        ArgumentNullException.ThrowIfNull(uiState);

        _accounts = accounts;
        _trades = trades;
        _tags = tags;
        _strategies = strategies;
        _checklists = checklists;
        _attachmentService = attachmentService;
        _clipboard = clipboard;
        _globalRules = rules;
        _orchestrator = orchestrator;
        _importProfiles = importProfiles;
        _importBatches = importBatches;
        _disciplineService = disciplineService;
        _disciplineRules = disciplineRules;
        _violations = violations;
        _autoTagService = autoTagService;
        _tagRules = tagRules;
        _autoTagResults = autoTagResults;
        _insightRules = insightRules;
        _bulkEdit = bulkEdit;
        _uiState = uiState;
        // ToDictionary throws if two instruments share an id.
        _instrumentsById = instruments.ToDictionary(instrument => instrument.Id);

        DatabasePath = databasePath;
        SchemaVersion = schemaVersion;
        Trial = trial;
        License = license;
        // Without a supplied gate, one is built from the trial status alone.
        WriteGate = gate ?? new JournalWriteGate(trial, null, null);
        // The gate calls OnWriteAccessChanged whenever write access changes; the static lambda
        // receives the view model as a parameter instead of capturing it.
        WriteGate.Watch(this, static viewModel => viewModel.OnWriteAccessChanged());
        // Completion callbacks are posted to Avalonia's UI thread, so OnReevaluated can update
        // bound properties and the Trades collection.
        Reevaluation = reevaluation ?? new TradeReevaluationQueue(disciplineService, autoTagService,
            static action => Dispatcher.UIThread.Post(action));
        Reevaluation.Completed += OnReevaluated;
        // The starting account and its rules must be resolved before anything below reads _account
        // or _rules.
        _account = ResolveStartingAccount(accounts, uiState);
        _rules = _account.ResolveTradingDayRules(_globalRules);
        _displayTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_rules.TimeZoneId);
        foreach (var account in accounts.GetActive())
        {
            Accounts.Add(account);
        }

        // Assigning the backing field sets the selection without running OnSelectedAccountChanged,
        // so no account switch starts before the sections exist.
        _selectedAccount = Accounts.FirstOrDefault(account => account.Id == _account.Id);
        // Persisting the id here makes a fallback to the default account the remembered choice for
        // the next start.
        uiState.Set("ui.account.selected_id", _account.Id.ToString(CultureInfo.InvariantCulture));
        SortDay = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnDay, TradeSortColumn.Day, SortTradesBy);
        SortOpened = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnOpened, TradeSortColumn.Opened, SortTradesBy);
        SortClosed = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnClosed, TradeSortColumn.Closed, SortTradesBy);
        SortSymbol = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnSymbol, TradeSortColumn.Symbol, SortTradesBy);
        SortSide = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnDirection, TradeSortColumn.Side, SortTradesBy);
        SortQuantity = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnQuantity, TradeSortColumn.Quantity, SortTradesBy);
        SortEntry = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnEntry, TradeSortColumn.Entry, SortTradesBy);
        SortExit = new SortableColumnViewModel<TradeSortColumn>(Strings.ColumnExit, TradeSortColumn.Exit, SortTradesBy);
        // The Net label includes the account currency, so PointEverythingAtTheCurrentAccount
        // reassigns it on every account switch.
        SortNet = new SortableColumnViewModel<TradeSortColumn>(NetColumnHeader, TradeSortColumn.Net, SortTradesBy);
        // Maps each sort key to its header so UpdateSortIndicators can mark the active one.
        _tradeSortColumns = new Dictionary<TradeSortColumn, SortableColumnViewModel<TradeSortColumn>>
        {
            [TradeSortColumn.Day] = SortDay,
            [TradeSortColumn.Opened] = SortOpened,
            [TradeSortColumn.Closed] = SortClosed,
            [TradeSortColumn.Symbol] = SortSymbol,
            [TradeSortColumn.Side] = SortSide,
            [TradeSortColumn.Quantity] = SortQuantity,
            [TradeSortColumn.Entry] = SortEntry,
            [TradeSortColumn.Exit] = SortExit,
            [TradeSortColumn.Net] = SortNet
        };
        ImportHistory = new ImportHistoryViewModel(
            _account.Id,
            _importBatches,
            () => WriteGate.CanStartWrite);
        ImportHistory.TradesChanged += (_, _) =>
        {
            // A change in import history can affect trades anywhere in the account, so the whole
            // account is queued for re-evaluation before the list reloads.
            Reevaluation.Enqueue(_account.Id, Array.Empty<int>(), ReevaluationTail.WholeAccount);
            ReloadTrades();
        };
        // Must run before LocalizeSeededTags just below, which reads the tag-to-rule-type map this
        // call fills.
        LoadAutoTagTypes();
        var groups = LocalizeGroups(tags.GetGroups());
        var tagsForEntry = LocalizeSeededTags(tags.GetActive(_account.Id));
        var strategyForEntry = new StrategyPickerViewModel(
            strategies.GetActive(_account.Id),
            strategyId => checklists.GetItemsForStrategy(strategyId));
        // The entry form's attachments are Deferred; SaveTradeAsync commits them against the trade
        // id once the trade is saved.
        var attachmentsForEntry = new AttachmentsPanelViewModel(_attachmentService, clipboard, AttachmentEditMode.Deferred);
        // The entry form preselects the instrument of the account's most recent trade. It gets
        // null when the account has no trades or the id is not among the instruments.
        var mostRecentInstrumentId = trades.GetMostRecentInstrumentId(_account.Id);
        var defaultInstrument = mostRecentInstrumentId is { } instrumentId
            ? instruments.FirstOrDefault(instrument => instrument.Id == instrumentId)
            : null;

        Entry = new TradeEntryViewModel(instruments, _rules, groups, tagsForEntry, strategyForEntry, attachmentsForEntry, defaultInstrument);
        // Cross-tag analysis starts from the tag ids stored as disabled and writes the set back
        // through SaveDisabledCrossTagIds.
        Slices = new SlicesViewModel(groups, LoadDisabledCrossTagIds(), SaveDisabledCrossTagIds);
        Rules = new RulesViewModel(_account.Id, _disciplineRules, _disciplineService, ReloadTrades, CanWriteJournal, WriteGate);
        Strategies = new StrategiesViewModel(_account.Id, strategies, checklists, OnStrategiesChanged, CanWriteJournal, WriteGate);
        AutoTagRules = new AutoTagRulesViewModel(_account.Id, _tagRules, _autoTagService, ReloadTrades, () => WriteGate.CanStartWrite);
        Insights = new InsightsViewModel(_account.Id, _insightRules, _tagRules, _account.Currency, () => WriteGate.CanStartWrite);
        Discipline = new DisciplineViewModel();
        // The filter gets symbols through SymbolOf and reloads through
        // ReloadTradesForFilterChange, which also drops selected trades that the filter now hides.
        Filter = new GlobalFilterViewModel(_settings, SymbolOf, ReloadTradesForFilterChange);
        // IsFilterBarOnScreen depends on the filter's bar visibility, so that change is passed on
        // as a change of this view model.
        Filter.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(GlobalFilterViewModel.IsBarVisible))
            {
                OnPropertyChanged(nameof(IsFilterBarOnScreen));
            }
        };
        AccountCopy = accountCopy;
        TagsSection = new TagsViewModel(_account.Id, _tags, tagRules, disciplineService, OnTagsChanged, CanWriteJournal, WriteGate);
        AccountsSection = new AccountsViewModel(accounts, accountService, _globalRules, OnAccountsChanged, CanWriteJournal, WriteGate);
        // The language code comes from the stored value or the current UI culture. The trading-day
        // callbacks first measure how many accounts and trades a new default would affect, then
        // apply it and refresh the window through OnDefaultTradingDayChanged.
        Settings = new SettingsViewModel(
            UiLanguage.ResolveAndRemember(_settings.Get("ui.language"),
                System.Globalization.CultureInfo.CurrentUICulture,
                code => _settings.Set("ui.language", code)),
            code => _settings.Set("ui.language", code),
            _settings.Get("ui.theme"),
            code => _settings.Set("ui.theme", code),
            UiTheme.ApplyStored,
            _globalRules,
            candidate =>
            {
                var impact = accountService.MeasureDefaultTradingDayChange(candidate);
                return (impact.Accounts, impact.Trades);
            },
            candidate =>
            {
                accountService.UpdateDefaultTradingDay(candidate);
                OnDefaultTradingDayChanged(candidate);
            },
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            AppRestart.Restart,
            CanWriteJournal,
            WriteGate);

        // The sort is restored before the first ReloadTrades, so the initial list is already
        // sorted.
        RestoreTradesSort();
        RestoreTradeDetailsWidthShare();
        // The header state goes straight into the field, so it raises no change and writes nothing
        // back.
        RestoreHeaderCollapsed();
        ReloadTrades();
        // A missing or non-boolean value keeps the default of true. Setting the property to a
        // different value runs OnShowViolationMarkersChanged, which writes the same value back.
        var showMarkers = _settings.Get("ui.performance.show_violation_markers");
        if (showMarkers is not null && bool.TryParse(showMarkers, out var show))
        {
            ShowViolationMarkers = show;
        }
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Points the whole window at _account after an account switch or a tag change. Rules and time
    /// zone come first, then the remembered id, then the auto-tag type maps, which must be filled
    /// before LocalizeSeededTags builds the entry form's tags. After that each section gets the new
    /// account id, messages are cleared, labels that depend on the currency are re-announced, and
    /// the list reloads.
    /// </summary>
    private void PointEverythingAtTheCurrentAccount()
    {
        _rules = _account.ResolveTradingDayRules(_globalRules);
        _displayTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_rules.TimeZoneId);
        _uiState.Set("ui.account.selected_id", _account.Id.ToString(CultureInfo.InvariantCulture));
        LoadAutoTagTypes();
        Rules.SetAccount(_account.Id);
        Strategies.SetAccount(_account.Id);
        TagsSection.SetAccount(_account.Id);
        AutoTagRules.SetAccount(_account.Id);
        Insights.SetAccount(_account.Id, _account.Currency);
        ImportHistory.SetAccount(_account.Id);
        // The entry form receives all of the account's strategies from GetAll, plus a default
        // instrument taken from that account's most recent trade.
        Entry.SetAccount(_rules, LocalizeSeededTags(_tags.GetActive(_account.Id)), _strategies.GetAll(_account.Id), DefaultInstrumentFor(_account.Id));
        StatusMessage = null;
        ErrorMessage = null;
        OnPropertyChanged(nameof(NetColumnHeader));
        OnPropertyChanged(nameof(TradingDayRules));
        OnPropertyChanged(nameof(CurrentBalance));
        // The sort header keeps its own copy of the label text, so it is reassigned after
        // NetColumnHeader changes.
        SortNet.Label = NetColumnHeader;
        ReloadTrades();
    }

    /// <summary>
    /// Applies a new global default trading day. The account's effective rules and display time
    /// zone are resolved again from it, and the entry form, insights and accounts section receive
    /// the new rules before the list reloads with trading days computed under them.
    /// </summary>
    private void OnDefaultTradingDayChanged(TradingDayRules rules)
    {
        _globalRules = rules;
        _rules = _account.ResolveTradingDayRules(_globalRules);
        _displayTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_rules.TimeZoneId);
        Insights.SetAccount(_account.Id, _account.Currency);
        Entry.SetTradingDayRules(_rules);
        AccountsSection.SetInheritedTradingDay(_globalRules);
        OnPropertyChanged(nameof(TradingDayRules));
        OnPropertyChanged(nameof(DefaultTradingDayRules));
        ReloadTrades();
    }

    /// <summary>
    /// Tag edits take the full account refresh, which reloads the auto-tag type maps, the entry
    /// form's tags and the trade list.
    /// </summary>
    private void OnTagsChanged() => PointEverythingAtTheCurrentAccount();

    /// <summary>
    /// Rebuilds the account list after an edit in the accounts section. If the current account is
    /// still active, the window is pointed at the fresh copy of it. Otherwise the first active
    /// account is selected and OnSelectedAccountChanged performs the switch. With no active
    /// accounts the selection becomes null, which the change hook ignores, so _account stays as it
    /// was.
    /// </summary>
    private void OnAccountsChanged()
    {
        var activeAccounts = _accounts.GetActive();
        Accounts.Clear();
        foreach (var account in activeAccounts)
        {
            Accounts.Add(account);
        }

        var current = activeAccounts.FirstOrDefault(account => account.Id == _account.Id);
        if (current is null)
        {
            SelectedAccount = Accounts.FirstOrDefault();
            return;
        }
        // Replacing _account with the freshly loaded copy lets edited fields such as currency and
        // trading-day rules take effect; the change hook alone would skip an account with the same
        // id.
        _account = current;
        SelectedAccount = current;
        PointEverythingAtTheCurrentAccount();
    }

    /// <summary>
    /// Returns the remembered account when its stored id parses as an invariant integer and still
    /// names an active account. In every other case, including a missing or unreadable setting, it
    /// returns the repository's default account.
    /// </summary>
    private static Account ResolveStartingAccount(AccountRepository accounts, UiStateRepository uiState)
    {
        if (int.TryParse(uiState.Get("ui.account.selected_id"), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var storedId)
            && accounts.GetActive().FirstOrDefault(account => account.Id == storedId) is { } stored)
        {
            return stored;
        }

        return accounts.GetDefault();
    }

    /// <summary>
    /// Rebuilds both rule-type maps from all of the account's tag rules. If two rules point at the
    /// same tag, the one that comes later in the repository's order wins for that tag id.
    /// </summary>
    private void LoadAutoTagTypes()
    {
        _autoTagTypeByTagId.Clear();
        _autoTagTypeByRuleId.Clear();
        foreach (var rule in _tagRules.GetAll(_account.Id))
        {
            _autoTagTypeByTagId[rule.TagId] = rule.RuleType;
            _autoTagTypeByRuleId[rule.Id] = rule.RuleType;
        }
    }

    /// <summary>
    /// Returns null when the account has no trades or when its latest instrument id is not among
    /// the known instruments.
    /// </summary>
    private Instrument? DefaultInstrumentFor(int accountId) =>
        _trades.GetMostRecentInstrumentId(accountId) is { } instrumentId
            ? _instrumentsById.GetValueOrDefault(instrumentId)
            : null;

    /// <summary>
    /// Returns null both when nothing is stored and when the stored JSON does not parse, so the
    /// caller cannot tell the two cases apart.
    /// </summary>
    public IReadOnlyList<string>? LoadVisibleColumnKeys()
    {
        var json = _settings.Get("ui.trades.visible_columns.v2");
        if (json is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void SaveVisibleColumnKeys(IReadOnlyList<string> keys) =>
        _settings.Set("ui.trades.visible_columns.v2", JsonSerializer.Serialize(keys));

    /// <summary>
    /// Never returns null: a missing setting, malformed JSON or a stored JSON null all yield an
    /// empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, double> LoadColumnWidths()
    {
        var json = _settings.Get("ui.trades.column_widths");
        if (json is null)
        {
            return new Dictionary<string, double>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, double>>(json) ?? new Dictionary<string, double>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, double>();
        }
    }

    public void SaveColumnWidths(IReadOnlyDictionary<string, double> widths) =>
        _settings.Set("ui.trades.column_widths", JsonSerializer.Serialize(widths));

    /// <summary>
    /// Same fallback as the column widths: a missing value, malformed JSON or JSON null yields an
    /// empty set, so cross-tag analysis starts with nothing disabled.
    /// </summary>
    private HashSet<int> LoadDisabledCrossTagIds()
    {
        var json = _uiState.Get("ui.cross_tag_analysis.disabled_tag_ids");
        if (json is null)
        {
            return new HashSet<int>();
        }

        try
        {
            return JsonSerializer.Deserialize<HashSet<int>>(json) ?? new HashSet<int>();
        }
        catch (JsonException)
        {
            return new HashSet<int>();
        }
    }

    private void SaveDisabledCrossTagIds(IReadOnlySet<int> disabledTagIds) =>
        _uiState.Set("ui.cross_tag_analysis.disabled_tag_ids", JsonSerializer.Serialize(disabledTagIds));

    /// <summary>
    /// Copies each group with the name SeededTypeNames.ForGroup returns for its code and stored
    /// name; the with expression leaves the repository's records unchanged.
    /// </summary>
    private static IReadOnlyList<TagGroup> LocalizeGroups(
        IReadOnlyList<TagGroup> groups)
    {
        var list = new List<TagGroup>();
        list.AddRange(groups.Select(g => g with { Name = SeededTypeNames.ForGroup(g.Code, g.Name) }));
        return list;
    }

    /// <summary>
    /// Computed on every read, so each access queries the repository again.
    /// </summary>
    public IReadOnlyList<TagGroup> LocalizedTagGroups => LocalizeGroups(_tags.GetGroups());

    /// <summary>
    /// Only tags that an auto-tag rule points at get a name from SeededTypeNames.For; every other
    /// tag passes through unchanged. The result is only as current as the last LoadAutoTagTypes
    /// call.
    /// </summary>
    private IReadOnlyList<Tag> LocalizeSeededTags(
        IReadOnlyList<Tag> tags)
    {
        var list = new List<Tag>();
        list.AddRange(tags.Select(t =>
            !_autoTagTypeByTagId.TryGetValue(t.Id, out var ruleType)
                ? t
                : t with { Name = SeededTypeNames.For(ruleType, t.Name) }));
        return list;
    }

    /// <summary>
    /// Passed as a delegate to the auto-tag view models, so rule names there follow the same naming
    /// as the tags; a rule id with no known type keeps its stored name.
    /// </summary>
    internal string SeededRuleName(int tagRuleId, string storedName) =>
        _autoTagTypeByRuleId.TryGetValue(tagRuleId, out var ruleType)
            ? SeededTypeNames.For(ruleType, storedName)
            : storedName;
    public TagRepository Tags => _tags;
    public int AccountId => _account.Id;

    public ImportOrchestrator Orchestrator => _orchestrator;

    public ImportProfileRepository ImportProfiles => _importProfiles;

    public ImportBatchRepository ImportBatches => _importBatches;

    public TradingDayRules TradingDayRules => _rules;

    public TradingDayRules DefaultTradingDayRules => _globalRules;

    public DisciplineService DisciplineService => _disciplineService;
    public AutoTagService AutoTagService => _autoTagService;

    /// <summary>
    /// Set by the view: runs the import wizard and resolves with the account
    /// the import was written to, or <c>null</c> when the wizard was
    /// cancelled.
    /// </summary>
    public Func<Task<int?>>? OpenImportWizardAsync { get; set; }
    public ImportHistoryViewModel ImportHistory { get; }
    public AccountCopyService AccountCopy { get; }
    public TagsViewModel TagsSection { get; }

    public int SchemaVersion { get; }

    public string SchemaVersionLabel => Strings.Format(Strings.LabelSchemaVersion, SchemaVersion);

    public string UpdateTooltip => Strings.TooltipUpdateAvailable;

    public AppVersion InstalledVersion => AppInfo.VersionNumber;

    /// <summary>
    /// Takes the releases newer than the installed one. An empty list clears every update text and
    /// hides the link. Otherwise the first entry's version is the one shown in the status bar and
    /// on the About page.
    /// </summary>
    public void ReportUpdate(IReadOnlyList<FeedRelease> newer)
    {
        ArgumentNullException.ThrowIfNull(newer);
        NewerReleases = newer;
        if (newer.Count == 0)
        {
            UpdateAvailableText = null;
            AboutVersionText = AppInfo.Version;
            AboutUpdateLinkText = string.Empty;
            ShowsUpdateLink = false;
            return;
        }

        var latest = newer[0].Version;
        UpdateAvailableText = Strings.Format(Strings.StatusBarUpdateAvailable, latest);
        AboutVersionText = Strings.Format(Strings.AboutVersionInstalled, AppInfo.Version);
        AboutUpdateLinkText = Strings.Format(Strings.AboutVersionAvailable, latest);
        ShowsUpdateLink = true;
    }

    public TrialStatus? Trial { get; private set; }

    /// <summary>
    /// Replaces the trial status and re-announces every licensing property, since most of them are
    /// derived from Trial and LicenceStatus together.
    /// </summary>
    public void ShowTrial(TrialStatus trial)
    {
        Trial = trial;
        OnLicensingShown();
    }

    public LicenseRuntimeStatus? LicenceStatus { get; private set; }

    /// <summary>
    /// Whether a licence currently carries the app. After sunset this is read from the write gate:
    /// writes allowed with the licence as the reason. Before sunset it holds for a Licensed licence
    /// and also for GraceExhausted.
    /// </summary>
    private bool LicenceStands => IsSunset
        ? WriteGate.Decision is { CanStartWrite: true, Reason: AccessReason.Licence }
        : LicenceStatus?.State is LicenseRuntimeState.Licensed or LicenseRuntimeState.GraceExhausted;

    /// <summary>
    /// Stores the runtime status and licence and re-announces all licensing properties; license may
    /// be null while a status is still shown.
    /// </summary>
    public void ShowLicence(LicenseRuntimeStatus status, LicenseState? license)
    {
        ArgumentNullException.ThrowIfNull(status);
        LicenceStatus = status;
        License = license;
        OnLicensingShown();
    }

    /// <summary>
    /// Raises change notifications for every name in LicensingProperties; a new property derived
    /// from licence or trial state has to be added there or the view will not refresh it.
    /// </summary>
    private void OnLicensingShown()
    {
        foreach (var property in LicensingProperties)
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Order of checks: after sunset with a standing licence there is no banner. Exhausted grace
    /// shows its notice unless sunset is active. An active licence shows only the grace-ending-soon
    /// notice. Any other or missing status leaves the trial to decide. Example: an Active status
    /// whose grace is not ending soon shows no banner, even when Trial is expired.
    /// </summary>
    public string? TrialBannerText
    {
        get
        {
            if (IsSunset && LicenceStands)
            {
                return null;
            }

            var status = LicenceStatus;
            switch (status?.State)
            {
                case LicenseRuntimeState.GraceExhausted:
                    return IsSunset ? null : Strings.LicenceGraceExhausted;
                case LicenseRuntimeState.Licensed:
                    if (IsSunset)
                    {
                        return null;
                    }
                    return status.Grace?.IsEndingSoon == true ? Strings.LicenceGraceEndingSoon : null;
                default:
                    return Trial is null
                        ? null
                        : Trial.IsExpired ? Strings.TrialEnded : Plural.TrialDaysLeft(Trial.DaysLeft);
            }
        }
    }

    /// <summary>
    /// A standing licence overrides an expired trial; with no trial at all the result is false.
    /// </summary>
    public bool IsTrialExpired => !LicenceStands && (Trial?.IsExpired ?? false);

    /// <summary>
    /// The banner is read-only for an expired trial, and also for exhausted grace before sunset.
    /// </summary>
    public bool IsBannerReadOnly =>
        IsTrialExpired
        || (!IsSunset && LicenceStatus?.State == LicenseRuntimeState.GraceExhausted);

    public bool IsDemoJournal => _demo is { IsOpen: true };

    public string? DemoBannerText => IsDemoJournal ? Strings.DemoBanner : null;

    /// <summary>
    /// Offered only while the demo is closed and available; ShowEmptyJournalDemoOffer adds the
    /// empty-journal condition on top.
    /// </summary>
    public bool CanOfferDemoJournal => _demo is { IsOpen: false, IsAvailable: true };

    /// <summary>
    /// The demo can be switched only when a demo presence exists and is either open, so it can be
    /// left, or available, so it can be opened; otherwise the command is disabled.
    /// </summary>
    public bool CanSwitchDemoJournal => _demo is not null && (_demo.IsOpen || _demo.IsAvailable);

    public string DemoActionText =>
        IsDemoJournal ? Strings.ActionLeaveDemoJournal : Strings.ActionOpenDemoJournal;

    [RelayCommand(CanExecute = nameof(CanSwitchDemoJournal))]
    private void SwitchDemoJournal() => _demo?.Toggle();

    /// <summary>
    /// Line breaks in the resource text become spaces so the state reads as one line. Windows line
    /// breaks are replaced before bare line feeds, so each one yields a single space, not two.
    /// </summary>
    public string TrialEndedState =>
        Strings.MessageTrialEndedState.Replace("\r\n", " ").Replace("\n", " ");

    public string TrialEndedAction => Strings.MessageTrialEndedAction;

    public LicenseState? License { get; private set; }

    public bool IsLicensed => License is not null;

    /// <summary>
    /// True only while the trial still runs and no licence stands; TrialRunningState relies on this
    /// to use Trial without a null check.
    /// </summary>
    public bool IsTrialRunning => !LicenceStands && Trial is { IsExpired: false };

    public string TrialRunningState =>
        IsTrialRunning ? Plural.TrialDaysLeft(Trial!.DaysLeft) : string.Empty;

    public string? LicensedTo => License?.LicensedTo;

    public bool HasLicensedTo => LicensedTo is not null;

    public string? LicenseEmail => License?.MaskedEmail;

    public bool HasLicenseEmail => LicenseEmail is not null;

    public TermsRecord? AcceptedTerms { get; set; }

    public bool HasAcceptedTerms => AcceptedTerms is not null;

    public bool CanOpenAcceptedTerms => AcceptedTerms?.TextPath is not null;

    public string AcceptedTermsText
    {
        get
        {
            if (AcceptedTerms is null)
            {
                return string.Empty;
            }

            // Using the specific culture for the UI language means a neutral UI culture still gets
            // a concrete long date pattern; AcceptedAt is shown in local time.
            var culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentUICulture.Name);
            var acceptedOn = AcceptedTerms.AcceptedAt.ToLocalTime().ToString(LongDateWithoutWeekday(culture), culture);
            return Strings.Format(Strings.AboutTermsAccepted, AcceptedTerms.AgreementVersion, acceptedOn);
        }
    }

    public string LicenseActivatedOn
    {
        get
        {
            if (License is null)
            {
                return string.Empty;
            }

            var culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentUICulture.Name);
            return License.ActivatedAt.ToLocalTime().ToString(LongDateWithoutWeekday(culture), culture);
        }
    }

    /// <summary>
    /// Removes weekday names from the culture's long date pattern. For en-US, "dddd, MMMM d, yyyy"
    /// loses "dddd" and becomes ", MMMM d, yyyy", and trimming spaces and commas leaves "MMMM d,
    /// yyyy". "dddd" is removed before "ddd" so that no stray "d" is left.
    /// </summary>
    private static string LongDateWithoutWeekday(CultureInfo culture) =>
        culture.DateTimeFormat.LongDatePattern
            .Replace("dddd", string.Empty, StringComparison.Ordinal)
            .Replace("ddd", string.Empty, StringComparison.Ordinal)
            .Trim(' ', ',');

    public string? LicenseActivationCode => License?.ActivationCode;

    public bool HasLicenseActivationCode => LicenseActivationCode is not null;

    /// <summary>
    /// A key can be entered only before sunset, with no licence present or standing, and when there
    /// is a trial or licence status to show it against.
    /// </summary>
    public bool CanEnterKey =>
        !IsSunset && !IsLicensed && !LicenceStands && (Trial is not null || LicenceStatus is not null);

    public bool HasLicenseBlock => IsLicensed || CanEnterKey;

    /// <summary>
    /// Ignored after sunset. Otherwise it stores the status, the actions and the counter the status
    /// was read with, and cancels any pending expiry timer. While a confirmation is still waiting,
    /// it schedules one refresh a second after expiry, so the waiting text goes away without user
    /// action.
    /// </summary>
    internal void ShowEmailConfirmation(EmailConfirmationStatus status, IEmailConfirmationActions? actions, Func<long> monotonic)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (IsSunset)
        {
            return;
        }

        _emailStatus = status;
        _emailActions = actions;
        _emailMonotonic = monotonic;
        _emailExpiry?.Dispose();
        // The extra second puts the timed refresh after the waiting window has closed rather than
        // at its very edge.
        _emailExpiry = EmailWaitingLeft() is { } left
            ? DispatcherTimer.RunOnce(OnEmailShown, left + TimeSpan.FromSeconds(1))
            : null;
        OnEmailShown();
    }

    private void OnEmailShown()
    {
        foreach (var property in EmailProperties)
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Moves the server time forward by the counter ticks that have passed since the status was
    /// read. Example: ServerTime 12:00:00 read at tick 1,000 ms with the counter now at 61,000 ms
    /// gives 12:01:00, and an ExpiresAt of 12:05:00 leaves four minutes. Returns null when there is
    /// no live procedure, a time is missing, or no time is left.
    /// </summary>
    private TimeSpan? EmailWaitingLeft()
    {
        if (_emailStatus is not { HasLiveProcedure: true, ExpiresAt: { } expiresAt, ServerTime: { } serverTime })
        {
            return null;
        }

        var now = serverTime + TimeSpan.FromMilliseconds(_emailMonotonic() - _emailStatus.ServerTimeAtMs);
        var left = expiresAt - now;
        return left > TimeSpan.Zero ? left : null;
    }

    /// <summary>
    /// A required key counts here only when it does not come from a new activation, which the key
    /// dialog started from the trial.
    /// </summary>
    private bool EmailKeyNeeded =>
        _emailStatus is { Phase: EmailBlockPhase.CompletedAwaitingKey } status
        && status.Origin != EmailBlockOrigin.Activation;

    /// <summary>A live procedure whose link is still valid.</summary>
    private bool EmailWaiting => EmailWaitingLeft() is not null;

    public bool HasEmailBlock => HasEmailAboutText || HasEmailAboutNote;

    public bool IsSunset { get; private set; }

    /// <summary>
    /// Enters the sunset state once; later calls do nothing. It drops all e-mail confirmation state
    /// and its timer, so no e-mail text or button survives, then re-announces both property
    /// batches.
    /// </summary>
    internal void ShowSunset()
    {
        if (IsSunset)
        {
            return;
        }

        IsSunset = true;
        _emailExpiry?.Dispose();
        _emailExpiry = null;
        _emailActions = null;
        _emailStatus = EmailConfirmationStatus.Empty;
        OnPropertyChanged(nameof(IsSunset));
        OnLicensingShown();
        OnEmailShown();
    }

    /// <summary>
    /// Order of checks: nothing after sunset; then a waiting confirmation, with its address or a
    /// generic owner address and its expiry time; then the key-needed notice; then the gate notice
    /// when a gate exists without a procedure.
    /// </summary>
    public string? EmailAboutText
    {
        get
        {
            if (IsSunset)
            {
                return null;
            }

            if (EmailWaiting && _emailStatus.ExpiresAt is { } expiresAt)
            {
                return Strings.Format(Strings.EmailAboutWaiting,
                    _emailStatus.DisplayAddress ?? Strings.EmailOwnerAddress,
                    EmailConfirmationDialogViewModel.TimeText(expiresAt));
            }

            if (EmailKeyNeeded)
            {
                return Strings.EmailKeyNeeded;
            }

            return _emailStatus.GateWithoutProcedure ? Strings.EmailAboutGate : null;
        }
    }

    public bool HasEmailAboutText => EmailAboutText is not null;

    /// <summary>
    /// The sunset message comes before the e-mail-unavailable note.
    /// </summary>
    public string? EmailAboutNote =>
        IsSunset
            ? Strings.MessageLicensingSunset
            : _emailStatus.EmailUnavailable ? Strings.MessageEmailConfirmationUnavailable : null;

    public bool HasEmailAboutNote => EmailAboutNote is not null;

    public bool ShowsEmailWaitingButtons => !IsSunset && EmailWaiting && _emailActions is not null;

    /// <summary>
    /// The send-letter button needs all of these: a gate without a live procedure, e-mail
    /// available, actions to call, and no sunset.
    /// </summary>
    public bool ShowsEmailSendLetter =>
        !IsSunset
        && _emailStatus is { GateWithoutProcedure: true, EmailUnavailable: false, HasLiveProcedure: false }
        && _emailActions is not null;

    /// <summary>
    /// When no actions are set, each e-mail command completes at once and does nothing.
    /// </summary>
    [RelayCommand]
    private Task EmailRequestConfirmed() => _emailActions?.CheckConfirmedAsync() ?? Task.CompletedTask;

    [RelayCommand]
    private Task EmailCancel() => _emailActions?.CancelAsync() ?? Task.CompletedTask;

    [RelayCommand]
    private Task EmailSendLetter() => _emailActions?.SendLetterAsync() ?? Task.CompletedTask;

    public bool CanWriteJournal => WriteGate.CanStartWrite;
    public JournalWriteGate WriteGate { get; }

    internal TradeReevaluationQueue Reevaluation { get; }

    /// <summary>
    /// Runs on the UI thread through the queue's dispatcher post. A failed re-evaluation only
    /// reports its message and does not reload the list.
    /// </summary>
    private void OnReevaluated(int accountId, Exception? error)
    {
        if (error is not null)
        {
            ErrorMessage = error.Message;
            return;
        }

        ReloadTrades();
    }

    /// <summary>
    /// After sunset, LicenceStands is read from the gate, so the licensing properties are
    /// re-announced as well. The list reloads because each row receives CanWriteJournal when it is
    /// built.
    /// </summary>
    private void OnWriteAccessChanged()
    {
        if (IsSunset)
        {
            OnLicensingShown();
        }

        OnPropertyChanged(nameof(CanWriteJournal));
        OnPropertyChanged(nameof(HasBulkSelection));
        BulkEditCommand.NotifyCanExecuteChanged();
        ReloadTrades();
    }

    public TradeEntryViewModel Entry { get; }
    public SlicesViewModel Slices { get; private set; }
    public StrategiesViewModel Strategies { get; private set; }
    public RulesViewModel Rules { get; private set; }
    public AutoTagRulesViewModel AutoTagRules { get; private set; }
    public InsightsViewModel Insights { get; private set; }
    public DisciplineViewModel Discipline { get; private set; }
    public SettingsViewModel Settings { get; private set; }
    public AccountsViewModel AccountsSection { get; private set; }

    /// <summary>
    /// Keeps the entry form's strategy choices current. When required checklist criteria changed,
    /// every enabled EntryWithoutPlan rule of the account is recalculated before the reload, so
    /// violations reflect the new criteria.
    /// </summary>
    private void OnStrategiesChanged(bool requiredCriteriaChanged)
    {
        Entry.StrategyPicker.SyncAvailableStrategies(_strategies.GetAll(_account.Id));
        if (requiredCriteriaChanged)
        {
            foreach (var rule in _disciplineRules.GetEnabled(_account.Id))
            {
                if (rule.RuleType == RuleType.EntryWithoutPlan)
                {
                    _disciplineService.RecalculateForRule(rule.Id);
                }
            }
        }

        ReloadTrades();
    }

    /// <summary>
    /// Each of these getters builds a new view model wired to ReloadTrades, so changes made in it
    /// refresh the list.
    /// </summary>
    public TradeViolationsViewModel GetViolationsViewModel(int tradeId) =>
        new(tradeId, _violations, ReloadTrades, CanWriteJournal, WriteGate);

    public TradeAutoTagsViewModel GetAutoTagsViewModel(int tradeId) =>
        new(tradeId, _autoTagResults, ReloadTrades, SeededRuleName, CanWriteJournal, WriteGate);

    public DismissedViolationsViewModel GetDismissedViolationsViewModel() =>
        new(_account.Id, _violations, _disciplineService, ReloadTrades, CanWriteJournal, WriteGate);

    public DismissedAutoTagsViewModel GetDismissedAutoTagsViewModel() =>
        new(_account.Id, _autoTagResults, _autoTagService, ReloadTrades, SeededRuleName, CanWriteJournal, WriteGate);

    /// <summary>
    /// Unlike the entry form's Deferred panel, this panel is Immediate and loads the trade's
    /// attachments straight away.
    /// </summary>
    public AttachmentsPanelViewModel GetScreenshotsViewModel(int tradeId)
    {
        var panel = new AttachmentsPanelViewModel(_attachmentService, _clipboard, AttachmentEditMode.Immediate);
        panel.LoadForTrade(tradeId);
        return panel;
    }

    public IReadOnlyList<int> SelectedTradeIds => _selectedTradeIds;

    /// <summary>
    /// Copies the ids, so later changes to the caller's sequence have no effect. Details are built
    /// only when exactly one trade is selected; none or several clear them.
    /// </summary>
    public void SetSelectedTrades(IEnumerable<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);
        _selectedTradeIds = tradeIds.ToList();
        TradeDetails = _selectedTradeIds.Count == 1 ? BuildTradeDetails(_selectedTradeIds[0]) : null;
        OnPropertyChanged(nameof(SelectedTradeIds));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasBulkSelection));
        OnPropertyChanged(nameof(SelectedTradesText));
        BulkEditCommand.NotifyCanExecuteChanged();
    }

    public bool HasSelection => _selectedTradeIds.Count > 0;

    /// <summary>
    /// Returns null when the trade no longer exists. Tag names come from all of the account's tags,
    /// inactive ones included, localized as in the list. A checklist item with no stored result
    /// shows unchecked, since GetValueOrDefault yields false.
    /// </summary>
    private TradeDetailsViewModel? BuildTradeDetails(int tradeId)
    {
        var trade = _trades.GetById(tradeId);
        if (trade is null)
        {
            return null;
        }

        var tagsById = LocalizeSeededTags(_tags.GetAll(_account.Id)).ToDictionary(tag => tag.Id);
        var groups = LocalizedTagGroups;
        var tagIds = _tags.GetTagIdsByTradeIds([tradeId]).GetValueOrDefault(tradeId, Array.Empty<int>());
        var strategy = trade.StrategyId is { } strategyId
            ? _strategies.GetAll(_account.Id).FirstOrDefault(s => s.Id == strategyId)
            : null;
        var checklist = new List<ChecklistItemViewModel>();
        if (strategy is not null)
        {
            var metByItemId = _checklists.GetResultsForTrade(tradeId)
                .ToDictionary(result => result.ChecklistItemId, result => result.IsMet);
            foreach (var item in _checklists.GetItemsForStrategy(strategy.Id))
            {
                checklist.Add(new ChecklistItemViewModel(item) { IsChecked = metByItemId.GetValueOrDefault(item.Id) });
            }
        }

        return new TradeDetailsViewModel(
            new TradeScreenshotsViewModel(GetScreenshotsViewModel(tradeId), _attachmentService),
            strategy?.Name,
            checklist,
            GroupTagNames(tagIds, tagsById, groups),
            trade.Notes ?? string.Empty,
            GetViolationsViewModel(tradeId),
            GetAutoTagsViewModel(tradeId));
    }

    /// <summary>
    /// Bulk editing needs write access and at least two selected trades.
    /// </summary>
    public bool HasBulkSelection => CanWriteJournal && _selectedTradeIds.Count > 1;

    public string SelectedTradesText =>
        string.Format(CultureInfo.CurrentCulture, Strings.LabelTradesSelected, _selectedTradeIds.Count);

    public Func<BulkTradeEditDialogViewModel, Task<bool>>? BulkEditInteraction { get; set; }

    public event EventHandler<IReadOnlyList<int>>? SelectionRestoreRequested;

    /// <summary>
    /// Copies the selection before the dialog opens, so a selection change during the dialog does
    /// not alter which trades are edited. Write access is checked again after the dialog closes,
    /// because it can change in the meantime; a refusal shows the gate's text and the one-time
    /// trial reminder. An empty edit writes nothing. After applying, discipline is evaluated right
    /// away for the edited trades, and the queue handles them with no tail.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasBulkSelection))]
    private async Task BulkEditAsync()
    {
        if (BulkEditInteraction is null || !HasBulkSelection)
        {
            return;
        }

        ErrorMessage = null;
        StatusMessage = null;
        var tradeIds = SelectedTradeIds.ToList();
        var form = BuildBulkEditForm(tradeIds);
        if (!await BulkEditInteraction(form))
        {
            return;
        }

        if (!CanWriteJournal)
        {
            ErrorMessage = WriteGate.RefusalText;
            await RemindReadOnlyOnceAsync();
            return;
        }

        var edit = form.BuildEdit();
        if (edit.IsEmpty)
        {
            return;
        }

        BulkEditResult result;
        try
        {
            // An InvalidOperationException from the bulk edit is shown as the error and nothing is
            // re-evaluated; any other exception propagates.
            result = _bulkEdit.Apply(_account.Id, tradeIds, edit);
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        _disciplineService.EvaluateTrades(_account.Id, tradeIds);
        Reevaluation.Enqueue(_account.Id, tradeIds, ReevaluationTail.None);
        ReloadTrades();
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Strings.MessageBulkEditApplied, result.Trades);
    }

    /// <summary>
    /// The form gets one tag picker per group holding that group's active tags, the trades' current
    /// tag ids, and all tags, inactive ones included, so tags already on the trades can still be
    /// named.
    /// </summary>
    private BulkTradeEditDialogViewModel BuildBulkEditForm(IReadOnlyList<int> tradeIds)
    {
        var groups = LocalizeGroups(_tags.GetGroups());
        var activeTags = LocalizeSeededTags(_tags.GetActive(_account.Id));
        return new BulkTradeEditDialogViewModel(
            tradeIds.Count,
            new StrategyPickerViewModel(
                _strategies.GetActive(_account.Id),
                strategyId => _checklists.GetItemsForStrategy(strategyId)),
            groups.Select(group => new TagPickerViewModel(group, activeTags)).ToList(),
            _tags.GetTagIdsByTradeIds(tradeIds),
            LocalizeSeededTags(_tags.GetAll(_account.Id)),
            groups);
    }

    public bool HasTrades => Trades.Count > 0;

    public GlobalFilterViewModel Filter { get; }

    /// <summary>
    /// The filter bar stays hidden on the Settings page even when the filter asks for it.
    /// </summary>
    public bool IsFilterBarOnScreen => Filter.IsBarVisible && SelectedPageIndex != SettingsPageIndex;

    /// <summary>
    /// Falls back to the instrument id as invariant text when the instrument is unknown, so
    /// filtering always has a symbol string.
    /// </summary>
    private string SymbolOf(Trade trade) =>
        _instrumentsById.TryGetValue(trade.InstrumentId, out var instrument)
            ? instrument.Symbol
            : trade.InstrumentId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// True when filters hide every row of an account that does have trades; IsEmptyJournal covers
    /// an account with no trades at all.
    /// </summary>
    public bool IsEmptyForFilters => Trades.Count == 0 && _accountTradeCount > 0;

    public bool IsEmptyJournal => Trades.Count == 0 && _accountTradeCount == 0;

    public bool ShowEmptyJournalDemoOffer => IsEmptyJournal && CanOfferDemoJournal;

    /// <summary>
    /// After a filter change, selected ids that the filter now hides are dropped through
    /// SetSelectedTrades, which also rebuilds or clears the details pane; ReloadTrades on its own
    /// keeps such ids.
    /// </summary>
    private void ReloadTradesForFilterChange()
    {
        KeepingSelection(ReloadTradesCore);
        var stillThere = Trades.Select(row => row.TradeId).ToHashSet();
        if (_selectedTradeIds.Any(id => !stillThere.Contains(id)))
        {
            SetSelectedTrades(_selectedTradeIds.Where(stillThere.Contains).ToList());
        }
    }

    /// <summary>
    /// Formats the balance from minor units with MinorUnits.Format and appends the account's
    /// currency code.
    /// </summary>
    public string CurrentBalance => MinorUnits.Format(CurrentBalanceMinor) + " " + _account.Currency;

    public string NetColumnHeader => Strings.ColumnNet + ", " + _account.Currency;

    /// <summary>
    /// Returns null on success, or the refusal or validation text on failure, without throwing for
    /// either. The gate must accept the permit for this form and trade before anything is built.
    /// </summary>
    public Task<string?> SaveTradeAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (!WriteGate.CanCommit(_tradePermit, EditFormKind.Trade, Entry.EditingTradeId))
        {
            // A refusal without text still returns an empty string, because null is kept for
            // success.
            return Task.FromResult<string?>(WriteGate.RefusalText ?? string.Empty);
        }

        if (!Entry.TryBuild(_account.Id, out var input, out var error))
        {
            return Task.FromResult<string?>(error);
        }

        var editingTradeId = Entry.EditingTradeId;
        var instrument = Entry.SelectedInstrument;
        // TradeFactory derives the stored trade from the input, the instrument and the account's
        // trading-day rules.
        var trade = TradeFactory.Create(input, instrument, _rules);
        int tradeId;
        DateTimeOffset? closedBefore = null;
        if (editingTradeId is { } existingId)
        {
            tradeId = existingId;
            // The previous close time is read before the update, so the re-evaluation tail can
            // start from the earlier of the old and new close times.
            closedBefore = _trades.GetById(tradeId)?.ClosedAt;
            _trades.Update(trade with { Id = tradeId });
        }
        else
        {
            tradeId = _trades.Insert(trade);
        }

        // The permit is consumed only after the trade row has been written.
        JournalWriteGate.Consume(_tradePermit);
        var tagIds = Entry.TagPickers.SelectMany(picker => picker.SelectedTagIds).ToList();
        _tags.SetTradeTags(tradeId, tagIds);
        _checklists.SaveResults(tradeId, Entry.StrategyPicker.ChecklistResults);
        var attachmentMessage = Entry.Attachments.Commit(tradeId);
        // New trades that are still open skip evaluation. Closed trades and every edit are
        // evaluated at once and queued for the rest of the account from their tail.
        if (input.ClosedAt.HasValue || editingTradeId.HasValue)
        {
            _disciplineService.EvaluateSingle(tradeId);
            _autoTagService.EvaluateSingle(tradeId);
            Reevaluation.Enqueue(_account.Id, [tradeId], TailOf(closedBefore, trade.ClosedAt));
        }

        Entry.Reset();
        ReloadTrades();
        // A message from committing the attachments takes the place of the plain saved message.
        StatusMessage = attachmentMessage ?? Strings.MessageTradeSaved;
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Chooses where re-evaluation of later trades starts. Example: a trade closed at 15:00 and
    /// edited to close at 11:00 gives From(11:00). A removed close uses the old time, a new close
    /// uses the new time, and no close on either side gives None.
    /// </summary>
    private static ReevaluationTail TailOf(DateTimeOffset? before, DateTimeOffset? after) => (before, after) switch
    {
        ({ } earlier, { } later) => ReevaluationTail.From(earlier < later ? earlier : later),
        ({ } earlier, null) => ReevaluationTail.From(earlier),
        (null, { } later) => ReevaluationTail.From(later),
        _ => ReevaluationTail.None,
    };

    public Func<TradeEntryDialogViewModel, Task<bool>>? TradeEntryInteraction { get; set; }

    public Func<Task>? TrialReminderInteraction { get; set; }

    internal int TrialRemindersShown { get; private set; }

    /// <summary>
    /// Shows the trial reminder at most once, and only when writes are refused because the trial
    /// expired; the count goes up even when no interaction is set.
    /// </summary>
    private async Task RemindReadOnlyOnceAsync()
    {
        if (_trialReminderShown || WriteGate.Decision is not { CanStartWrite: false, Reason: AccessReason.Trial })
        {
            return;
        }
        _trialReminderShown = true;
        TrialRemindersShown++;
        if (TrialReminderInteraction is not null)
        {
            await TrialReminderInteraction();
        }
    }

    [RelayCommand]
    private async Task AddTradeAsync()
    {
        if (!CanWriteJournal)
        {
            await RemindReadOnlyOnceAsync();
            return;
        }

        // Cancelling any current edit first makes the dialog open on a blank new trade.
        Entry.CancelEditCommand.Execute(null);
        await OpenTradeEntryDialogAsync();
    }

    /// <summary>
    /// Refuses without write access, showing the trial reminder at most once.
    /// </summary>
    public async Task EditTradeAsync(int tradeId)
    {
        if (!CanWriteJournal)
        {
            await RemindReadOnlyOnceAsync();
            return;
        }

        LoadTradeForEdit(tradeId);
        // `LoadTradeForEdit` is a silent no-op for a missing trade, so the
        // dialog must never open unless the load actually took.
        if (Entry.EditingTradeId != tradeId)
        {
            return;
        }

        await OpenTradeEntryDialogAsync();
    }

    /// <summary>
    /// Does nothing when no dialog interaction is set. The permit is opened for the trade being
    /// edited, or for a new trade, before the dialog and is discarded afterwards even if the dialog
    /// throws. After a normal return the form's edit is cancelled.
    /// </summary>
    private async Task OpenTradeEntryDialogAsync()
    {
        if (TradeEntryInteraction is null)
        {
            return;
        }
        _tradePermit = WriteGate.TryOpenPermit(EditFormKind.Trade, Entry.EditingTradeId);
        try
        {
            await TradeEntryInteraction(new TradeEntryDialogViewModel(Entry, SaveTradeAsync));
        }
        finally
        {
            JournalWriteGate.Discard(_tradePermit);
            _tradePermit = null;
        }

        Entry.CancelEditCommand.Execute(null);
    }

    /// <summary>
    /// A missing trade is ignored without notice. Otherwise the form receives the trade, its
    /// localized tags, its strategy looked up among all the account's strategies, and its stored
    /// checklist results.
    /// </summary>
    public void LoadTradeForEdit(int tradeId)
    {
        var trade = _trades.GetById(tradeId);
        if (trade is null)
        {
            return;
        }

        var tagIds = _tags.GetTagIdsByTradeIds([tradeId]).GetValueOrDefault(tradeId, Array.Empty<int>());
        var tradeTags = LocalizeSeededTags(_tags.GetAll(_account.Id))
            .Where(tag => tagIds.Contains(tag.Id)).ToList();
        var strategy = trade.StrategyId is { } strategyId
            ? _strategies.GetAll(_account.Id).FirstOrDefault(s => s.Id == strategyId)
            : null;
        var results = _checklists.GetResultsForTrade(tradeId);
        Entry.LoadForEdit(trade, tradeTags, strategy, results);
    }

    private void ReloadTrades() => KeepingSelection(ReloadTradesCore);

    /// <summary>
    /// Takes a snapshot of the selection before the rebuild, then raises SelectionRestoreRequested
    /// with the ids still present in Trades. It never changes _selectedTradeIds: ids no longer
    /// shown are simply left out of the request, and nothing is raised when none remain.
    /// </summary>
    private void KeepingSelection(Action rebuild)
    {
        var selected = _selectedTradeIds;
        rebuild();
        if (selected.Count == 0)
        {
            return;
        }

        var shown = Trades.Select(row => row.TradeId).ToHashSet();
        var restorable = selected.Where(shown.Contains).ToList();
        if (restorable.Count > 0)
        {
            SelectionRestoreRequested?.Invoke(this, restorable);
        }
    }

    /// <summary>
    /// Rebuilds everything shown for the account from one read of its trades. Violations,
    /// attachments, auto-tag results, tags, groups and strategies are fetched in bulk, the filter
    /// is rebuilt from all trades and then applied, and one row is built per filtered trade. The
    /// filtered list feeds slices, insights, discipline and metrics, while the balance is taken
    /// from all trades.
    /// </summary>
    private void ReloadTradesCore()
    {
        Trades.Clear();
        var allTrades = _trades.GetAll(_account.Id);
        var activeViolations = _violations.GetActiveViolations(_account.Id);
        var severitiesByTradeId = RuleViolationRepository.ToSeveritiesByTradeId(activeViolations);
        var tradesWithAttachments = _attachmentService.GetTradeIdsWithAttachments(_account.Id);
        var tradesWithAutoTagResults = _autoTagResults.GetTradeIdsWithActiveResults(_account.Id);
        var tradeIds = allTrades.Select(t => t.Id).ToArray();
        // The bulk tag queries are skipped for an account with no trades, which gets empty maps
        // instead.
        IReadOnlyDictionary<int, IReadOnlyList<int>> tagIdsByTradeId = tradeIds.Length == 0
            ? new Dictionary<int, IReadOnlyList<int>>()
            : _tags.GetEffectiveTagIdsByTradeIds(tradeIds);
        IReadOnlyDictionary<int, IReadOnlyList<int>> autoOnlyTagIdsByTradeId = tradeIds.Length == 0
            ? new Dictionary<int, IReadOnlyList<int>>()
            : _tags.GetAutoOnlyTagIdsByTradeIds(tradeIds);
        var tagsById = LocalizeSeededTags(_tags.GetAll(_account.Id)).ToDictionary(tag => tag.Id);
        var tagGroupCodeById = _tags.GetGroups().ToDictionary(group => group.Id, group => group.Code);
        var strategiesById = _strategies.GetAll(_account.Id).ToDictionary(strategy => strategy.Id);
        _accountTradeCount = allTrades.Count;
        // Period choices and filter options come from all trades, so the filter can still offer
        // values that the current filter hides.
        Filter.Period.SetTradeDays(allTrades, _rules);
        Filter.Rebuild(allTrades, strategiesById);
        var trades = Filter.Apply(allTrades);

        foreach (var trade in trades)
        {
            var instrument = _instrumentsById.TryGetValue(trade.InstrumentId, out var value) ? value : null;
            var symbol = instrument?.Symbol ?? trade.InstrumentId.ToString();
            // Risk is computed only for an instrument with a positive tick size and a known tick
            // value; otherwise it is null.
            long? riskMinor = instrument is { TickSize: > 0, TickValueMinor: not null }
                ? PnlCalculator.CalculateRiskMinor(instrument, trade.Quantity, trade.AvgEntryPrice, trade.StopLossPrice)
                : null;
            var tagIds = tagIdsByTradeId.TryGetValue(trade.Id, out var ids) ? ids : Array.Empty<int>();
            // Auto-only tag ids are put into a set for the asterisk check, and trades without any
            // share one empty set.
            IReadOnlySet<int> autoTagIds = autoOnlyTagIdsByTradeId.TryGetValue(trade.Id, out var autoIds)
                ? autoIds.ToHashSet()
                : EmptyTagIdSet;
            // Tags are split by group code into four columns, and auto-only tags get an asterisk.
            var patternNames = JoinTagNames(tagIds, TagGroupCodes.Pattern, tagsById, tagGroupCodeById, autoTagIds);
            var mistakeNames = JoinTagNames(tagIds, TagGroupCodes.Mistake, tagsById, tagGroupCodeById, autoTagIds);
            var marketConditionNames = JoinTagNames(tagIds, TagGroupCodes.Market, tagsById, tagGroupCodeById, autoTagIds);
            var emotionNames = JoinTagNames(tagIds, TagGroupCodes.Emotion, tagsById, tagGroupCodeById, autoTagIds);
            var strategyName = trade.StrategyId is { } strategyId && strategiesById.TryGetValue(strategyId, out var strategy)
                ? strategy.Name
                : null;
            // severities stays null for a trade with no active violations.
            severitiesByTradeId.TryGetValue(trade.Id, out var severities);
            Trades.Add(new TradeListItemViewModel(trade, symbol, _displayTimeZone, riskMinor, patternNames, mistakeNames, marketConditionNames, emotionNames, strategyName, EditTradeAsync, instrument?.TickSize, tradesWithAttachments.Contains(trade.Id), severities, tradesWithAutoTagResults.Contains(trade.Id), CanWriteJournal));
        }
        // Rows are sorted only after all of them are added, so each load follows the chosen
        // column.
        ApplyTradesSort();
        OnPropertyChanged(nameof(HasTrades));
        OnPropertyChanged(nameof(IsEmptyForFilters));
        OnPropertyChanged(nameof(IsEmptyJournal));
        OnPropertyChanged(nameof(ShowEmptyJournalDemoOffer));

        // Every trade is given the account's currency.
        var tradeCurrenciesById = allTrades.ToDictionary(t => t.Id, _ => _account.Currency);
        Slices.Refresh(trades, tagIdsByTradeId, tradeCurrenciesById, LocalizeSeededTags(_tags.GetActive(_account.Id)));
        IReadOnlyDictionary<int, (int, int, int)> requiredItemCountsByTradeId = tradeIds.Length == 0
            ? new Dictionary<int, (int, int, int)>()
            : _checklists.GetRequiredItemCounts(tradeIds);
        var tagNamesById = tagsById.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        var strategyNamesById = strategiesById.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        // The balance counts all closed trades, not only the filtered ones, and is set before
        // Insights, which receive it.
        CurrentBalanceMinor = CurrentBalanceOf(allTrades, _account.StartingBalanceMinor);
        Insights.Refresh(
            trades,
            tagIdsByTradeId,
            severitiesByTradeId.Keys.ToHashSet(),
            tagNamesById,
            requiredItemCountsByTradeId,
            strategyNamesById,
            CurrentBalanceMinor);
        // Discipline receives only the first two counts of each required-item triple, plus whether
        // the account has any enabled rule.
        Discipline.Refresh(
            trades,
            activeViolations,
            requiredItemCountsByTradeId.ToDictionary(kv => kv.Key, kv => (kv.Value.Item1, kv.Value.Item2)),
            strategyNamesById,
            _disciplineRules.GetEnabled(_account.Id).Count > 0);
        // Metrics must be calculated before the markers below, which read the EquityPoints set
        // there.
        RecalculateMetrics(allTrades, trades);

        var warningMarkerPoints = new List<EquityPoint>();
        var criticalMarkerPoints = new List<EquityPoint>();
        // Each equity point whose trade has active violations gets one marker. Critical takes
        // precedence over warning, and other severities get no marker.
        foreach (var point in EquityPoints)
        {
            if (severitiesByTradeId.TryGetValue(point.TradeId, out var severities))
            {
                if (severities.Contains("critical"))
                {
                    criticalMarkerPoints.Add(point);
                }
                else if (severities.Contains("warning"))
                {
                    warningMarkerPoints.Add(point);
                }
            }
        }

        WarningViolationMarkerPoints = warningMarkerPoints;
        CriticalViolationMarkerPoints = criticalMarkerPoints;
    }

    /// <summary>
    /// Example: tag ids [3, 7], where tag 3 "Breakout" is in the pattern group and auto-only tag 7
    /// "FOMO" is in the emotion group, give "Breakout" for "pattern" and "FOMO*" for "emotion".
    /// Unknown tag ids are skipped, and names keep the order of tagIds.
    /// </summary>
    private static string JoinTagNames(
        IReadOnlyList<int> tagIds,
        string groupCode,
        IReadOnlyDictionary<int, Tag> tagsById,
        IReadOnlyDictionary<int, string> tagGroupCodeById,
        IReadOnlySet<int> autoOnlyTagIds) =>
        string.Join(", ", tagIds
            .Select(tagId => tagsById.GetValueOrDefault(tagId))
            .Where(tag => tag is not null && tagGroupCodeById.GetValueOrDefault(tag.TagGroupId) == groupCode)
            .Select(tag => autoOnlyTagIds.Contains(tag!.Id) ? tag.Name + "*" : tag!.Name));

    /// <summary>
    /// The trade's tags under their groups, in group order; names keep the order of tagIds, unknown
    /// tag ids are skipped and groups without a tag of the trade are left out.
    /// </summary>
    private static IReadOnlyList<TradeDetailsTagGroup> GroupTagNames(
        IReadOnlyList<int> tagIds,
        IReadOnlyDictionary<int, Tag> tagsById,
        IReadOnlyList<TagGroup> groups) =>
        groups
            .Select(group => new TradeDetailsTagGroup(group.Name, tagIds
                .Select(tagId => tagsById.GetValueOrDefault(tagId))
                .Where(tag => tag is not null && tag.TagGroupId == group.Id)
                .Select(tag => tag!.Name)
                .ToList()))
            .Where(group => group.TagNames.Count > 0)
            .ToList();

    /// <summary>
    /// Write access is checked only after confirming the wizard can be shown. If the import went to
    /// another account, the window switches to it and the switch does the reload. If it went to the
    /// current account, the list and the import history are refreshed. An id not among the active
    /// accounts selects null, which the change hook ignores.
    /// </summary>
    [RelayCommand]
    private async Task OpenImportWizard()
    {
        if (OpenImportWizardAsync is null)
        {
            return;
        }

        if (!CanWriteJournal)
        {
            await RemindReadOnlyOnceAsync();
            return;
        }

        if (await OpenImportWizardAsync() is not { } importedAccountId)
        {
            return;
        }

        if (importedAccountId != _account.Id)
        {
            SelectedAccount = Accounts.FirstOrDefault(account => account.Id == importedAccountId);
            return;
        }

        ReloadTrades();
        ImportHistory.Refresh();
    }

    /// <summary>
    /// The baseline is derived from all trades, the selection and the starting balance. The curve,
    /// drawdown, histogram with 10 buckets, per-day counts and metrics all use the selection only.
    /// </summary>
    private void RecalculateMetrics(
        IReadOnlyList<Trade> all,
        IReadOnlyList<Trade> selection)
    {
        var starting = _account.StartingBalanceMinor;
        var baseline = EquityCurve.BaselineBefore(all, selection, starting);
        var points = EquityCurve.Build(selection, baseline);
        var drawdown = DrawdownAnalysis.CalculateFromCurve(points, baseline, starting);
        var timeToNextTradeAfterLoss = TimeToNextTradeAfterLoss.Calculate(selection);
        EquityPoints = points;
        UnderwaterPoints = drawdown.Underwater;
        PnlHistogramBuckets = PnlHistogram.Build(selection, 10);
        TradesPerDayPoints = TradesPerDayBreakdown.Build(selection);
        Metrics = new MetricsPanelViewModel(
            TradeMetrics.Calculate(selection),
            drawdown,
            starting,
            _account.Currency,
            ProfitConcentration.TopThreeShareOfGrossProfit(selection),
            timeToNextTradeAfterLoss.AverageMinutes);
    }

    /// <summary>
    /// Open trades and closed trades with no net result add nothing. Example: a starting balance of
    /// 1,000,000 minor units, closed nets of +25,000 and -10,000 and one open trade give 1,015,000.
    /// </summary>
    private static long CurrentBalanceOf(IReadOnlyList<Trade> all, long startingBalanceMinor)
        => startingBalanceMinor + all.Where(trade => trade.Status == TradeStatus.Closed)
            .Sum(trade => trade.NetPnlMinor ?? 0);

    /// <summary>
    /// Clicking the active column flips the direction, while clicking another column keeps the
    /// current direction. Example: with Net sorted descending, clicking Symbol sorts Symbol
    /// descending. Only the existing rows are reordered; then the view is asked to restore the
    /// selection and the choice is stored.
    /// </summary>
    private void SortTradesBy(TradeSortColumn column)
    {
        if (_tradesSortColumn == column)
        {
            _tradesSortDescending = !_tradesSortDescending;
        }
        else
        {
            _tradesSortColumn = column;
        }

        KeepingSelection(ApplyTradesSort);
        UpdateSortIndicators();
        _settings.Set("ui.trades.sort", FormatTradesSort(column, _tradesSortDescending));
    }

    /// <summary>
    /// Keeps the default unsorted state when the stored value is missing or does not parse.
    /// </summary>
    private void RestoreTradesSort()
    {
        if (ParseTradesSort(_settings.Get("ui.trades.sort")) is not { } sort)
        {
            return;
        }
        _tradesSortColumn = sort.Column;
        _tradesSortDescending = sort.Descending;
        UpdateSortIndicators();
    }

    /// <summary>
    /// Ignores a share outside the open range from 0 to 1. The stored text keeps at most four
    /// decimals, so 0.333333 is saved as "0.3333", while the property keeps the full value until
    /// the next start.
    /// </summary>
    public void SaveTradeDetailsWidthShare(double share)
    {
        if (!IsTradeDetailsWidthShare(share))
        {
            return;
        }

        TradeDetailsWidthShare = share;
        _settings.Set("ui.trades.details_width", share.ToString("0.####", CultureInfo.InvariantCulture));
    }

    private void RestoreTradeDetailsWidthShare()
    {
        var stored = _settings.Get("ui.trades.details_width");
        if (stored is not null
            && double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var share)
            && IsTradeDetailsWidthShare(share))
        {
            TradeDetailsWidthShare = share;
        }
    }

    /// <summary>
    /// Rejects NaN, the infinities, 0, 1 and anything outside that range.
    /// </summary>
    private static bool IsTradeDetailsWidthShare(double share) =>
        double.IsFinite(share) && share > 0 && share < 1;

    private void RestoreHeaderCollapsed()
    {
        // Boolean.TryParse, not a raw cast: a value handwritten into the settings
        // must not be able to throw out of the constructor.
        var stored = _settings.Get("ui.header.collapsed");
        if (stored is not null && bool.TryParse(stored, out var collapsed))
        {
            _isHeaderCollapsed = collapsed;
        }
    }

    /// <summary>
    /// Produces text such as "Net:desc", the form that ParseTradesSort reads back.
    /// </summary>
    private static string FormatTradesSort(TradeSortColumn column, bool descending) =>
        $"{column}:{(descending ? "desc" : "asc")}";

    /// <summary>
    /// Accepts only a case-sensitive column name followed by "asc" or "desc"; any other suffix, or
    /// a missing colon, gives null. Because of the round-trip comparison, a name is accepted only
    /// in the exact text form that ToString produces for the parsed value.
    /// </summary>
    private static (TradeSortColumn Column, bool Descending)? ParseTradesSort(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        var separator = raw.IndexOf(':');
        if (separator < 0)
        {
            return null;
        }

        var name = raw[..separator];
        if (!Enum.TryParse<TradeSortColumn>(name, false, out var column) || column.ToString() != name)
        {
            return null;
        }

        return raw[(separator + 1)..] switch
        {
            "asc" => (column, false),
            "desc" => (column, true),
            _ => null,
        };
    }

    /// <summary>
    /// Reorders the existing rows by clearing and re-adding them; when no column is chosen, the
    /// loaded order stays. LINQ ordering is stable, so ties keep their previous relative order.
    /// </summary>
    private void ApplyTradesSort()
    {
        if (_tradesSortColumn is not { } column)
        {
            return;
        }

        var ordered = OrderTrades(Trades, column, _tradesSortDescending).ToList();
        Trades.Clear();
        foreach (var item in ordered)
        {
            Trades.Add(item);
        }
    }

    /// <summary>
    /// Every header carries the direction, but only the active column is marked.
    /// </summary>
    private void UpdateSortIndicators()
    {
        foreach (var (column, item) in _tradeSortColumns)
        {
            item.IsActive = _tradesSortColumn == column;
            item.IsDescending = _tradesSortDescending;
        }
    }

    /// <summary>
    /// Keys are compared with the default comparer for IComparable, so a null key sorts before any
    /// value when ascending and after it when descending; a column not listed throws.
    /// </summary>
    private static IOrderedEnumerable<TradeListItemViewModel> OrderTrades(
        IEnumerable<TradeListItemViewModel> items,
        TradeSortColumn column,
        bool descending)
    {
        IComparable? SortKey(TradeListItemViewModel t) => column switch
        {
            TradeSortColumn.Day => t.TradingDay,
            TradeSortColumn.Opened => t.OpenedAt,
            TradeSortColumn.Closed => t.ClosedAt,
            TradeSortColumn.Symbol => t.Symbol,
            TradeSortColumn.Side => t.Direction,
            TradeSortColumn.Quantity => t.QuantityValue,
            TradeSortColumn.Entry => t.EntryPriceValue,
            TradeSortColumn.Exit => t.ExitPriceValue,
            TradeSortColumn.Net => t.NetPnlMinorValue,
            _ => throw new ArgumentOutOfRangeException(nameof(column), column, null)
        };

        return descending ? items.OrderByDescending(SortKey) : items.OrderBy(SortKey);
    }

    /// <summary>
    /// Ignores null and the account already in effect; any other selection switches the whole
    /// window to it.
    /// </summary>
    partial void OnSelectedAccountChanged(Account? value)
    {
        if (value is null || value.Id == _account.Id)
        {
            return;
        }

        _account = value;
        PointEverythingAtTheCurrentAccount();
    }

    /// <summary>
    /// Opening Settings reloads the strategy, tag, rule and auto-tag rule sections so they show
    /// current data.
    /// </summary>
    partial void OnSelectedPageIndexChanged(int value)
    {
        StatusMessage = null;
        ErrorMessage = null;
        OnPropertyChanged(nameof(IsFilterBarOnScreen));
        if (value == SettingsPageIndex)
        {
            Strategies.Reload();
            TagsSection.Reload();
            Rules.Reload();
            AutoTagRules.Reload();
        }
    }

    partial void OnShowViolationMarkersChanged(bool value) =>
        _settings.Set("ui.performance.show_violation_markers", value.ToString());

    /// <summary>
    /// Names re-announced together by OnLicensingShown.
    /// </summary>
    private static readonly string[] LicensingProperties =
    [
        nameof(Trial),
        nameof(LicenceStatus),
        nameof(License),
        nameof(TrialBannerText),
        nameof(IsTrialExpired),
        nameof(IsBannerReadOnly),
        nameof(IsLicensed),
        nameof(IsTrialRunning),
        nameof(TrialRunningState),
        nameof(LicensedTo),
        nameof(HasLicensedTo),
        nameof(LicenseEmail),
        nameof(HasLicenseEmail),
        nameof(LicenseActivatedOn),
        nameof(LicenseActivationCode),
        nameof(HasLicenseActivationCode),
        nameof(CanEnterKey),
        nameof(HasLicenseBlock),
    ];

    /// <summary>
    /// Names re-announced together by OnEmailShown; a new property derived from e-mail state must
    /// be listed here.
    /// </summary>
    private static readonly string[] EmailProperties =
    [
        nameof(HasEmailBlock),
        nameof(EmailAboutText),
        nameof(HasEmailAboutText),
        nameof(EmailAboutNote),
        nameof(HasEmailAboutNote),
        nameof(ShowsEmailWaitingButtons),
        nameof(ShowsEmailSendLetter),
    ];

    /// <summary>
    /// Shared empty set for trades without auto-only tags; nothing here adds to it.
    /// </summary>
    private static readonly IReadOnlySet<int> EmptyTagIdSet = new HashSet<int>();
}
