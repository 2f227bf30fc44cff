/*
 * Code-behind for the main journal window: it connects the window's controls to a
 * MainWindowViewModel and supplies that view model with callbacks that open dialogs and return the
 * user's answers. When the DataContext is set, it subscribes to the view model's events, applies
 * the saved trade-table layout and widths, and redraws the four performance charts. Column widths
 * the user drags are collected in one dictionary and saved in a single background pass. The same
 * dictionary tells auto-fit which columns to leave alone. Update, trial and licence dialogs open
 * through replaceable delegates, and a single field tracks the one open update dialog so it can be
 * withdrawn while it is showing.
 */
using System.Collections.Specialized;
using System.Net.Http;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using ScottPlot;
using ScottPlot.Avalonia;
using TradingJournal.App.Resources;
using TradingJournal.App.Licensing;
using TradingJournal.App.ViewModels;
using TradingJournal.Data.Repositories;
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Import;
using TradingJournal.Core.Licensing;
using System.Diagnostics;
using Colors = ScottPlot.Colors;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshot of the table's columns in markup order, taken once in the constructor and used for
    /// the default order and for width subscriptions.
    /// </summary>
    private List<TableViewColumn> _allTradesColumns = new();
    /// <summary>
    /// Maps each stable column key to its column; every column in the table must appear here,
    /// because KeyOfTradesColumn looks columns up in it.
    /// </summary>
    private Dictionary<string, TableViewColumn> _toggleableTradesColumns = new();
    /// <summary>
    /// Column keys in markup order, kept as the layout to restore when no saved order applies.
    /// </summary>
    private List<string> _defaultTradesColumnOrder = new();
    /// <summary>
    /// Column-menu items under the same keys as the columns they toggle.
    /// </summary>
    private Dictionary<string, MenuItem> _toggleableColumnMenuItems = new();
    /// <summary>
    /// Absolute widths by column key. A key present here means the width is saved, and auto-fit
    /// skips that column.
    /// </summary>
    private Dictionary<string, double> _tradesColumnWidths = new();
    /// <summary>
    /// True while this code sets widths itself, so those changes are not recorded as the user's
    /// choices.
    /// </summary>
    private bool _settingColumnWidth;
    /// <summary>
    /// Set while a width save is queued on the dispatcher, so a drag that fires many width changes
    /// produces one save.
    /// </summary>
    private bool _widthSaveScheduled;
    /// <summary>
    /// Same coalescing flag for the queued header-centring and auto-fit pass.
    /// </summary>
    private bool _autoFitScheduled;

    /// <summary>
    /// Light theme selects the light palette; any other variant, or no Application at all, falls
    /// back to the dark palette.
    /// </summary>
    private static ChartPalette CurrentChartPalette =>
        Application.Current?.ActualThemeVariant == ThemeVariant.Light ? LightChartPalette : DarkChartPalette;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;

        // The tabs carry the filter toggle and bar (MainWindow.TabTemplates); the Side, Violations,
        // Screenshots and AutoTags cells are built in code (MainWindow.TradeCells and
        // MainWindow.BadgesAndButtons).
        MainTabs.Template = CreateMainTabsTemplate();
        ColSide.CellTemplate = new FuncDataTemplate<TradeListItemViewModel>((_, scope) => BuildDirectionBadge(scope));
        ColViolations.CellTemplate = new FuncDataTemplate<TradeListItemViewModel>((_, _) => BuildViolationBadges());
        ColScreenshots.CellTemplate = new FuncDataTemplate<TradeListItemViewModel>((_, _) => BuildScreenshotsButton());
        ColAutoTags.CellTemplate = new FuncDataTemplate<TradeListItemViewModel>((_, _) => BuildAutoTagsButton());

        TrialNoticeInteraction = ShowTrialNotice;
        UpdateDetailsInteraction = ShowUpdateDetails;
        // The palette is chosen at draw time, so a theme switch needs a full redraw to recolour
        // the plots.
        ActualThemeVariantChanged += (_, _) => RedrawCharts();

        // handledEventsToo lets this handler see presses the table has already marked handled,
        // which it would otherwise never receive.
        TradesTableView.AddHandler(PointerPressedEvent, TradesTable_PointerPressed,
            RoutingStrategies.Bubble, handledEventsToo: true);
        // A fit put off while another tab was shown runs when the Journal tab is shown again.
        TradesTableView.AttachedToVisualTree += (_, _) => ScheduleAutoFitAllTradesColumns();

        SelectableLine.ClearSelectionOnClickAway(this);

        _performancePlots = new[]
        {
            this.FindControl<AvaPlot>("EquityPlot"),
            this.FindControl<AvaPlot>("UnderwaterPlot"),
            this.FindControl<AvaPlot>("PnlHistogramPlot"),
            this.FindControl<AvaPlot>("TradesPerDayPlot")
        };

        _performancePlotFrames = new[]
        {
            this.FindControl<Border>("EquityPlotFrame"),
            this.FindControl<Border>("UnderwaterPlotFrame"),
            this.FindControl<Border>("PnlHistogramPlotFrame"),
            this.FindControl<Border>("TradesPerDayPlotFrame")
        };

        // One auto-scale helper per plot slot, with null kept in the slot of a plot that was not
        // found so the index matches _performancePlots.
        _performancePlotAutoScale = _performancePlots
            .Select(plot => plot is null ? null : new PerformancePlotAutoScaleMode(plot))
            .ToArray();

        foreach (var plot in _performancePlots)
        {
            SetPerformancePlotActive(plot, active: false);
            // Turns off ScottPlot's double-click benchmark toggle on each plot.
            plot?.UserInputProcessor.DoubleLeftClickBenchmark(false);
            // Tunnel handlers with handledEventsToo false run before the plot's own bubble-phase
            // input handling and skip events already handled further up the tree.
            plot?.AddHandler(PointerWheelChangedEvent, PerformancePlot_PointerWheelChanged,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            plot?.AddHandler(PointerPressedEvent, PerformancePlot_PointerPressed,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            plot?.AddHandler(PointerMovedEvent, PerformancePlot_PointerMoved,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            plot?.AddHandler(PointerReleasedEvent, PerformancePlot_PointerReleased,
                RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        UpdatePerformancePlotFrame(null);
        // Window-wide bubble handler that also receives handled presses, so clicks anywhere,
        // including on controls that consume them, reach PerformancePlots_PointerPressed.
        AddHandler(PointerPressedEvent, PerformancePlots_PointerPressed,
            RoutingStrategies.Bubble, handledEventsToo: true);

        _allTradesColumns = TradesTableView.Columns.ToList();
        _toggleableTradesColumns = new Dictionary<string, TableViewColumn>
        {
            ["Day"] = ColDay,
            ["Opened"] = ColOpened,
            ["Closed"] = ColClosed,
            ["Symbol"] = ColSymbol,
            ["Side"] = ColSide,
            ["Quantity"] = ColQuantity,
            ["Entry"] = ColEntry,
            ["Exit"] = ColExit,
            ["Net"] = ColNet,
            ["RMultiple"] = ColRMultiple,
            ["Gross"] = ColGross,
            ["Risk"] = ColRisk,
            ["StopLoss"] = ColStopLoss,
            ["TakeProfit"] = ColTakeProfit,
            ["Commission"] = ColCommission,
            ["Strategy"] = ColStrategy,
            ["Pattern"] = ColPattern,
            ["Mistake"] = ColMistake,
            ["Market"] = ColMarket,
            ["Emotion"] = ColEmotion,
            ["Notes"] = ColNotes,
            ["Violations"] = ColViolations,
            ["Screenshots"] = ColScreenshots,
            ["AutoTags"] = ColAutoTags,
        };

        _toggleableColumnMenuItems = new Dictionary<string, MenuItem>
        {
            ["Day"] = ColumnMenuDay,
            ["Opened"] = ColumnMenuOpened,
            ["Closed"] = ColumnMenuClosed,
            ["Symbol"] = ColumnMenuSymbol,
            ["Side"] = ColumnMenuSide,
            ["Quantity"] = ColumnMenuQuantity,
            ["Entry"] = ColumnMenuEntry,
            ["Exit"] = ColumnMenuExit,
            ["Net"] = ColumnMenuNet,
            ["RMultiple"] = ColumnMenuRMultiple,
            ["Gross"] = ColumnMenuGross,
            ["Risk"] = ColumnMenuRisk,
            ["StopLoss"] = ColumnMenuStopLoss,
            ["TakeProfit"] = ColumnMenuTakeProfit,
            ["Commission"] = ColumnMenuCommission,
            ["Strategy"] = ColumnMenuStrategy,
            ["Pattern"] = ColumnMenuPattern,
            ["Mistake"] = ColumnMenuMistake,
            ["Market"] = ColumnMenuMarket,
            ["Emotion"] = ColumnMenuEmotion,
            ["Notes"] = ColumnMenuNotes,
            ["Violations"] = ColumnMenuViolations,
            ["Screenshots"] = ColumnMenuScreenshots,
            ["AutoTags"] = ColumnMenuAutoTags,
        };

        // Derived from markup order before any saved layout is applied. It throws if a markup
        // column is missing from _toggleableTradesColumns, since KeyOfTradesColumn uses First.
        _defaultTradesColumnOrder = _allTradesColumns.Select(KeyOfTradesColumn).ToList();
        foreach (var column in _allTradesColumns)
        {
            // Every column is watched, including columns later hidden or reordered, so a width
            // change on any of them is recorded.
            column.PropertyChanged += OnTradesColumnPropertyChanged;
        }
    }

    /// <summary>
    /// Records only user-driven absolute widths. For example, dragging Symbol to 120 pixels stores
    /// _tradesColumnWidths["Symbol"] = 120 and queues a save, while star or auto widths and widths
    /// set during auto-fit are ignored.
    /// </summary>
    private void OnTradesColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_settingColumnWidth || e.Property != TableViewColumn.WidthProperty)
        {
            return;
        }

        if (sender is not TableViewColumn column || e.NewValue is not GridLength width || !width.IsAbsolute)
        {
            return;
        }

        _tradesColumnWidths[KeyOfTradesColumn(column)] = width.Value;
        ScheduleColumnWidthSave();
    }

    /// <summary>
    /// Posting at Background priority lets pending input and layout work run first. The flag is
    /// cleared before saving, so a change made after the save has started queues a new save. The
    /// dictionary is read when the save runs, so the latest widths are saved. With no view model
    /// bound, the save does nothing.
    /// </summary>
    private void ScheduleColumnWidthSave()
    {
        if (_widthSaveScheduled)
        {
            return;
        }

        _widthSaveScheduled = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _widthSaveScheduled = false;
            _viewModel?.SaveColumnWidths(_tradesColumnWidths);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Reverse lookup from a column to its key. It throws InvalidOperationException for a column
    /// not in the map.
    /// </summary>
    private string KeyOfTradesColumn(TableViewColumn column)
    {
        return _toggleableTradesColumns.First(pair => pair.Value == column).Key;
    }

    /// <summary>
    /// The previous view model is unsubscribed before the new one is subscribed, so a replaced view
    /// model cannot keep firing into this window. The saved layout and widths are applied before
    /// auto-fit is queued. Because auto-fit is posted at background priority, it runs after these
    /// synchronous steps.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Trades.CollectionChanged -= OnTradesCollectionChanged;
            _viewModel.Rules.DialogOpenRequested -= OnRuleDialogOpenRequested;
            _viewModel.SelectionRestoreRequested -= OnSelectionRestoreRequested;
        }

        _viewModel = DataContext as MainWindowViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.Trades.CollectionChanged += OnTradesCollectionChanged;
            _viewModel.Rules.DialogOpenRequested += OnRuleDialogOpenRequested;
            _viewModel.SelectionRestoreRequested += OnSelectionRestoreRequested;
            WireTagInteractions(_viewModel);
            WireTradeEntry(_viewModel);
            WireTrialReminder(_viewModel);
            WireStrategyInteractions(_viewModel);
            WireRuleInteractions(_viewModel);
            WireAccountInteractions(_viewModel);
            WireImportWizard(_viewModel);
            WireTradesSortHeaders(_viewModel);
            ApplyPersistedColumnLayout(_viewModel);
            ApplyPersistedColumnWidths(_viewModel);
            ApplyPersistedTradeDetailsWidth(_viewModel);
            WireDatabasePathLabel(_viewModel);
            RedrawCharts();
            ScheduleAutoFitAllTradesColumns();
        }
    }

    private void OnTradesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Each trades mutation (load, filter, journal edit, import) refits the
        // columns without a saved width to the rows that are actually displayed.
        ScheduleAutoFitAllTradesColumns();
    }

    /// <summary>
    /// Coalesces bursts of collection changes into one pass. Header centring runs before auto-fit,
    /// inside the same posted callback.
    /// </summary>
    private void ScheduleAutoFitAllTradesColumns()
    {
        if (_autoFitScheduled)
        {
            return;
        }

        _autoFitScheduled = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _autoFitScheduled = false;
            // Off screen (another tab shown) only the headers would be measured.
            if (TopLevel.GetTopLevel(TradesTableView) is null)
            {
                return;
            }

            CentreTradesHeaders();
            AutoFitTradesColumnsLeftToTheTable();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The flag is raised for the whole loop and lowered in finally, so an exception from
    /// AutoFitColumn cannot leave width tracking switched off.
    /// </summary>
    private void AutoFitTradesColumnsLeftToTheTable()
    {
        // A column the journal has a width for keeps it on refresh too, so the
        // headers stay put while the trades behind them change.
        _settingColumnWidth = true;
        try
        {
            foreach (var column in TradesTableView.Columns)
            {
                // Columns with a saved width keep it. Only the others are resized to the displayed
                // rows.
                if (!_tradesColumnWidths.ContainsKey(KeyOfTradesColumn(column)))
                {
                    TableViewAutoFit.AutoFitColumn(TradesTableView, column);
                }
            }
        }
        finally
        {
            _settingColumnWidth = false;
        }
    }

    private void WireTradesSortHeaders(MainWindowViewModel vm)
    {
        // Only these nine columns get sort headers from the view model; the remaining columns keep
        // their markup headers.
        ColDay.Header = vm.SortDay;
        ColOpened.Header = vm.SortOpened;
        ColClosed.Header = vm.SortClosed;
        ColSymbol.Header = vm.SortSymbol;
        ColSide.Header = vm.SortSide;
        ColQuantity.Header = vm.SortQuantity;
        ColEntry.Header = vm.SortEntry;
        ColExit.Header = vm.SortExit;
        ColNet.Header = vm.SortNet;
    }

    private void WireImportWizard(MainWindowViewModel vm)
    {
        // The callback returns null when no file is picked. Otherwise it returns the wizard's
        // result, and a non-null result has already been imported by the time it returns.
        vm.OpenImportWizardAsync = async () =>
        {
            var options = new FilePickerOpenOptions
            {
                Title = Strings.DialogTitleSelectCsvFile,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Trade files") { Patterns = new[] { "*.csv", "*.xml", "*.html", "*.htm" } },
                    new FilePickerFileType("All files") { Patterns = new[] { "*" } }
                }
            };

            var files = await StorageProvider.OpenFilePickerAsync(options);
            if (files.Count == 0)
            {
                return null;
            }

            // AllowMultiple is false, so the first entry is the only file picked; LocalPath turns
            // the storage URI into a file-system path.
            var path = files[0].Path.LocalPath;

            // The wizard reads the chosen file at once; profile, mapping and account are
            // confirmed in it before anything is written.
            var wizard = new ImportWizardViewModel(vm.Orchestrator, vm.ImportProfiles,
                vm.ImportProfiles.GetAll(), vm.Accounts, vm.AccountId, vm.ImportBatches,
                vm.DefaultTradingDayRules, vm.DisciplineService, vm.AutoTagService,
                canWrite: () => vm.WriteGate.CanStartWrite);
            wizard.FileStep.LoadFile(path);

            // A null result means the wizard was closed without importing; a value is the
            // account the trades were written to.
            return await new ImportWizardWindow { DataContext = wizard }.ShowDialog<int?>(this);
        };
    }

    /// <summary>Supplied by the app startup: runs the hosted license-key dialog. Null while headless or in unit wiring.</summary>
    public Func<Window, Task>? LicenseKeyInteraction { get; set; }

    /// <summary>
    /// Shows the trial details dialog and proceeds to the license-key dialog when the user
    /// chooses to enter a key.
    /// </summary>
    internal Func<Task>? TrialNoticeInteraction { get; set; }

    private void TrialBuyLink_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        // The constructor assigns TrialNoticeInteraction, so it is expected to be non-null here;
        // if it were cleared, this call would throw.
        TrialNoticeInteraction!();
    }

    private void DemoBannerLeaveLink_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        // Checking CanExecute first keeps the link from running the command in a state the command
        // rejects.
        if (DataContext is MainWindowViewModel vm && vm.SwitchDemoJournalCommand.CanExecute(null))
        {
            vm.SwitchDemoJournalCommand.Execute(null);
        }
    }

    private void AboutEnterKeyLink_Click(object? sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns at once while the licence dialog
        // runs.
        _ = ShowLicenseKey();
    }

    /// <summary>Opens the accepted terms in the default reader; falls back to revealing the file,
    /// and does nothing when the file cannot be reached at all.</summary>
    private void AboutAcceptedTerms_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        var path = (DataContext as MainWindowViewModel)?.AcceptedTerms?.TextPath;
        if (path is null)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the path to the shell, which opens it with the associated
            // application.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                              or InvalidOperationException)
        {
            try
            {
                // Fallback that opens explorer.exe with the file selected. The path is quoted so
                // spaces in it survive. Only the two exception types caught above lead here; any
                // other exception propagates.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                {
                    UseShellExecute = false
                });
            }
            catch (Exception inner) when (inner is System.ComponentModel.Win32Exception
                                              or InvalidOperationException)
            {
            }
        }
    }

    internal Func<Task>? UpdateDetailsInteraction { get; set; }

    private void StatusBarUpdate_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        UpdateDetailsInteraction!();
    }

    /// <summary>
    /// A non-null _updateDialog marks the one open dialog. WithdrawUpdates clears it, which tells
    /// this method after the dialog closes that the offer no longer stands.
    /// </summary>
    private async Task ShowUpdateDetails()
    {
        // One dialog at a time: when the prompt is already on screen, activating it is
        // the answer, not a second copy over it.
        if (_updateDialog is { } open)
        {
            open.Activate();
            return;
        }

        if (DataContext is not MainWindowViewModel vm || vm.NewerReleases.Count == 0)
        {
            return;
        }

        // The first entry of NewerReleases is taken as the newest release; the suppression query
        // is asked about that version and counts as false when no query is supplied.
        var newest = vm.NewerReleases[0].Version;
        var dialog = new UpdateAvailableDialog
        {
            DataContext = new UpdateAvailableDialogViewModel(
                vm.InstalledVersion,
                vm.NewerReleases,
                UpdateSuppressionQuery?.Invoke(newest) ?? false)
        };

        _updateDialog = dialog;
        await dialog.ShowDialog(this);
        // WithdrawUpdates nulls the field before closing the dialog, so a mismatch here means the
        // dialog was closed by a withdrawal and the user's answer must not be recorded.
        if (_updateDialog != dialog)
        {
            // The offer was withdrawn while this dialog was open.
            return;
        }

        _updateDialog = null;

        // Decide yields null when there is nothing to record. Only a non-null choice is passed on,
        // under the Newest version the dialog reports.
        if (dialog.DataContext is UpdateAvailableDialogViewModel answer
            && TradingJournal.App.Updates.UpdateSuppressionChoice.Decide(
                answer.OpenedSilenced, answer.DontRemind) is { } suppressed)
        {
            UpdateSuppression?.Invoke(answer.Newest, suppressed);
        }
    }

    /// <summary>
    /// Takes the offer off screen: clears the reported releases and closes an update
    /// dialog that is still open.
    /// </summary>
    internal void WithdrawUpdates()
    {
        // Reporting an empty release list clears the offer in the view model, along with anything
        // bound to it.
        if (DataContext is MainWindowViewModel vm)
        {
            vm.ReportUpdate(Array.Empty<TradingJournal.Core.Updates.FeedRelease>());
        }

        if (_updateDialog is { } open)
        {
            // The field is cleared before Close, so the awaiting ShowUpdateDetails sees the
            // mismatch and skips the suppression step.
            _updateDialog = null;
            open.Close();
        }
    }

    internal Func<TradingJournal.Core.Updates.AppVersion, bool>? UpdateSuppressionQuery { get; set; }

    internal Action<TradingJournal.Core.Updates.AppVersion, bool>? UpdateSuppression { get; set; }

    private async Task ShowTrialNotice()
    {
        // The trial dialog opens in its read-only form; its bool result says whether the user
        // chose to enter a key.
        var dialogViewModel = TrialNoticeDialogViewModel.ReadOnly();
        var dialog = new TrialNoticeDialog { DataContext = dialogViewModel };
        var choseEnterKey = await dialog.ShowDialog<bool>(this);
        if (choseEnterKey)
        {
            // The licence dialog opens only after the trial dialog has closed, so the two are
            // never on screen together.
            await ShowLicenseKey();
        }
    }

    /// <summary>
    /// With no licence interaction supplied, this returns a completed task and shows nothing.
    /// </summary>
    private Task ShowLicenseKey() => LicenseKeyInteraction?.Invoke(this) ?? Task.CompletedTask;

    private void WireTrialReminder(MainWindowViewModel vm)
    {
        // The lambda reads TrialNoticeInteraction on each call, so the view model always uses
        // whatever delegate is assigned at that moment.
        vm.TrialReminderInteraction = () => TrialNoticeInteraction!();
    }

    private void WireTradeEntry(MainWindowViewModel vm)
    {
        vm.TradeEntryInteraction = async form =>
        {
            var dialog = new TradeEntryDialog { DataContext = form };
            // The tag dialog is owned by the trade entry dialog, so it opens modal over the form
            // rather than over the main window.
            form.Entry.AddTagInteraction = async (groups, knownTags) =>
            {
                var creation = new TagCreationDialogViewModel(vm.AccountId, groups, knownTags, vm.Tags, vm.WriteGate);
                return await new TagCreationDialog { DataContext = creation }.ShowDialog<Tag?>(dialog);
            };
            return await dialog.ShowDialog<bool>(this);
        };
    }

    private void WireTagInteractions(MainWindowViewModel vm)
    {
        // Same pattern as trade entry: the tag creation dialog is owned by the bulk edit dialog,
        // and the bulk dialog's bool result is returned.
        vm.BulkEditInteraction = async form =>
        {
            var dialog = new BulkTradeEditDialog { DataContext = form };
            form.AddTagInteraction = async (groups, knownTags) =>
            {
                var creation = new TagCreationDialogViewModel(vm.AccountId, groups, knownTags, vm.Tags, vm.WriteGate);
                return await new TagCreationDialog { DataContext = creation }.ShowDialog<Tag?>(dialog);
            };
            return await dialog.ShowDialog<bool>(this);
        };
        vm.TagsSection.AddTagInteraction = async () =>
        {
            // From the tags section, a new tag is checked against the account's active tags and
            // opens over the main window.
            var creation = new TagCreationDialogViewModel(vm.AccountId, vm.LocalizedTagGroups,
                vm.Tags.GetActive(vm.AccountId), vm.Tags, vm.WriteGate);
            return await new TagCreationDialog { DataContext = creation }.ShowDialog<Tag?>(this);
        };
        vm.TagsSection.ConfirmRemoveFromTradesInteraction = async (tagName, trades) =>
        {
            var prompt = new ConfirmDialogViewModel(
                Strings.DialogTitleRemoveTagFromTrades,
                Strings.Format(Strings.ConfirmRemoveTagFromTrades, tagName, trades),
                Strings.ActionRemoveTagFromTrades);
            var dialog = new ConfirmDialog { DataContext = prompt };
            return await dialog.ShowDialog<bool>(this);
        };
    }

    private void WireStrategyInteractions(MainWindowViewModel vm)
    {
        vm.Strategies.FormInteraction = async form =>
        {
            var dialog = new StrategyFormDialog { DataContext = form };
            return await dialog.ShowDialog<bool>(this);
        };
    }

    private void WireAccountInteractions(MainWindowViewModel vm)
    {
        // Recutting opens years of closed sessions, so the click is confirmed
        // before it runs; the same question gates the recut after archiving.
        vm.Settings.ConfirmRecutInteraction = (accounts, trades) => ConfirmRecutAsync(
            Strings.DialogTitleRecutDefaultTradingDay,
            Strings.Format(Strings.ConfirmRecutDefaultTradingDay, accounts, trades));
        vm.AccountsSection.ConfirmDeleteInteraction = async (name, counts) =>
        {
            // With nothing attached (every count zero), the shorter message is used;
            // otherwise the counts are formatted into the body.
            var nothing = counts == new AccountDeletionCounts(0, 0, 0, 0, 0);
            var body = nothing
                ? string.Format(Strings.ConfirmDeleteAccount, name)
                : Strings.Format(Strings.ConfirmDeleteAccountWithData, name, counts.Trades,
                    counts.Strategies, counts.Tags, counts.DisciplineRules, counts.Screenshots);
            var prompt = new ConfirmDialogViewModel(Strings.DialogTitleDeleteAccount, body,
                Strings.ActionDeleteAccount);
            var dialog = new ConfirmDialog { DataContext = prompt };
            return await dialog.ShowDialog<bool>(this);
        };
        // The dialog runs the copy itself behind the write gate and hands back its outcome;
        // a cancel returns null.
        vm.AccountsSection.CopyDataInteraction = async source =>
        {
            var options = new AccountCopyDialogViewModel(vm.Accounts, source, vm.AccountCopy,
                vm.DefaultTradingDayRules, () => vm.WriteGate.CanStartWrite);
            var dialog = new AccountCopyDialog { DataContext = options };
            return await dialog.ShowDialog<AccountCopyOutcome?>(this);
        };
        vm.AccountsSection.ConfirmRecutInteraction = trades => ConfirmRecutAsync(
            Strings.DialogTitleRecutTradingDay, Strings.Format(Strings.ConfirmRecutTradingDay, trades));
    }

    private async Task<bool> ConfirmRecutAsync(string title, string message)
    {
        var prompt = new ConfirmDialogViewModel(title, message, Strings.ActionRecutTradingDay);
        return await new ConfirmDialog { DataContext = prompt }.ShowDialog<bool>(this);
    }

    private void WireRuleInteractions(MainWindowViewModel vm)
    {
        // The affected-trade count goes into the prompt text, and the dialog's bool result is
        // returned as the answer.
        vm.Rules.ConfirmDeleteInteraction = async affectedTrades =>
        {
            var prompt = new ConfirmDialogViewModel(
                Strings.DialogTitleDeleteRule,
                Strings.Format(Strings.ConfirmDeleteRule, affectedTrades),
                Strings.ActionDeleteRule);
            var dialog = new ConfirmDialog { DataContext = prompt };
            return await dialog.ShowDialog<bool>(this);
        };
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Charts redraw only when the data they plot changes; every other
        // notification leaves the four plots untouched.
        switch (e.PropertyName)
        {
            // These names are the chart inputs read by RedrawCharts; ShowViolationMarkers is
            // included because it switches which marker arrays are drawn.
            case "EquityPoints":
            case "UnderwaterPoints":
            case "WarningViolationMarkerPoints":
            case "CriticalViolationMarkerPoints":
            case "ShowViolationMarkers":
            case "PnlHistogramBuckets":
            case "TradesPerDayPoints":
                RedrawCharts();
                break;
        }
    }

    /// <summary>
    /// Does nothing without a view model. Each draw call returns the samples it plotted, which are
    /// then passed on for auto-scaling.
    /// </summary>
    private void RedrawCharts()
    {
        if (_viewModel is null)
        {
            return;
        }

        var equityPlot = this.FindControl<AvaPlot>("EquityPlot");
        var underwaterPlot = this.FindControl<AvaPlot>("UnderwaterPlot");
        var pnlHistogramPlot = this.FindControl<AvaPlot>("PnlHistogramPlot");
        var tradesPerDayPlot = this.FindControl<AvaPlot>("TradesPerDayPlot");

        var plotOutputs = new[]
        {
            (Plot: equityPlot, Samples: DrawEquity(equityPlot, _viewModel.EquityPoints,
                    _viewModel.ShowViolationMarkers
                        ? _viewModel.WarningViolationMarkerPoints
                        : Array.Empty<EquityPoint>(),
                    _viewModel.ShowViolationMarkers
                        ? _viewModel.CriticalViolationMarkerPoints
                        : Array.Empty<EquityPoint>())),
            (Plot: underwaterPlot, Samples: DrawUnderwater(underwaterPlot, _viewModel.UnderwaterPoints)),
            (Plot: pnlHistogramPlot, Samples: DrawPnlHistogram(pnlHistogramPlot, _viewModel.PnlHistogramBuckets)),
            (Plot: tradesPerDayPlot, Samples: DrawTradesPerDay(tradesPerDayPlot, _viewModel.TradesPerDayPoints))
        };

        foreach (var (plot, samples) in plotOutputs)
        {
            Remember(plot, samples);
        }
    }

    /// <summary>
    /// Skips plots that were not found, and passes the samples to the plot's auto-scale helper only
    /// when AutoScaleOf returns one.
    /// </summary>
    private void Remember(AvaPlot? plot, IReadOnlyList<PlotSample> samples)
    {
        if (plot is not null)
        {
            AutoScaleOf(plot)?.SetData(samples);
        }
    }
}
