/*
 * Keeps the trades table's column order, visibility and widths, the column context menu, and saved
 * settings in step with each other. It also restores and saves the Trade Details split, fits the
 * database path label, and prepares performance charts. Saved visible keys are expanded into a
 * full order and handed to ApplyColumnLayout, which rebuilds the table's Columns, syncs the menu
 * checks and order, then re-centres headers. CurrentColumnLayout and SaveColumnLayout read the
 * layout back from the same collections. _settingColumnWidth is raised while saved widths are
 * applied so those writes are not treated as user edits.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Globalization;
using System.Windows.Input;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Plottables;
using ScottPlot.TickGenerators;
using TradingJournal.Data;
using TradingJournal.Import;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Order comes from _allTradesColumns, which also holds hidden columns, while visibility is
    /// taken from what is actually in the table; only toggleable columns can appear in the visible
    /// set.
    /// </summary>
    internal (IReadOnlyList<string> OrderedKeys, IReadOnlySet<string> VisibleKeys) CurrentColumnLayout()
    {
        var orderedKeys = _allTradesColumns.Select(KeyOfTradesColumn).ToList();
        var visibleKeys = _toggleableTradesColumns
            .Where(pair => TradesTableView.Columns.Contains(pair.Value))
            .Select(pair => pair.Key)
            .ToHashSet();
        return (orderedKeys, visibleKeys);
    }

    /// <summary>
    /// Applies a column layout (order + visibility) to the trades table and its
    /// picker. orderedKeys must contain every toggleable key in position order,
    /// exactly once; visibleKeys is the subset that is on.
    /// </summary>
    internal void ApplyColumnLayout(
        IReadOnlyList<string> orderedKeys,
        IReadOnlySet<string> visibleKeys)
    {
        ArgumentNullException.ThrowIfNull(orderedKeys);
        ArgumentNullException.ThrowIfNull(visibleKeys);

        // Every key must exist in _toggleableTradesColumns, because this lookup has no fallback
        // for an unknown key.
        _allTradesColumns = orderedKeys.Select(key => _toggleableTradesColumns[key]).ToList();

        var desired = orderedKeys.Where(visibleKeys.Contains)
            .Select(key => _toggleableTradesColumns[key]).ToList();

        var columns = TradesTableView.Columns;
        // Walks backwards so removals do not shift the indices still to be checked; every column
        // not in desired is removed, whether or not it is toggleable.
        for (var index = columns.Count - 1; index >= 0; index--)
        {
            if (!desired.Contains(columns[index]))
            {
                columns.RemoveAt(index);
            }
        }

        // Moves or inserts each desired column into its slot. For example, with table [A,C] and
        // desired [A,B,C], B is found at -1 and inserted at 1, and C then already sits at 2.
        for (var position = 0; position < desired.Count; position++)
        {
            var current = columns.IndexOf(desired[position]);
            if (current != position)
            {
                if (current >= 0)
                {
                    columns.RemoveAt(current);
                }

                columns.Insert(position, desired[position]);
            }
        }

        // Menu checkmarks are set from visibleKeys alone, so they match the columns now in the
        // table.
        foreach (var (columnKey, item) in _toggleableColumnMenuItems)
        {
            item.IsChecked = visibleKeys.Contains(columnKey);
        }

        ReorderColumnPicker(orderedKeys);
        // Headers are rebuilt by the changes above, so the alignment has to be applied again last.
        CentreTradesHeaders();
    }

    // The one place header content alignment is set, so it is re-applied after every
    // visibility/reorder change (new visual headers build fresh content).
    private void CentreTradesHeaders()
    {
        // Both the header and every button inside it are stretched so the header content fills the
        // full column width.
        foreach (var header in TradesTableView.GetVisualDescendants().OfType<TableViewColumnHeader>())
        {
            header.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            foreach (var button in header.GetVisualDescendants().OfType<Button>())
            {
                button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            }
        }
    }

    // Keeps the picker in step with the column order.
    private void ReorderColumnPicker(IReadOnlyList<string> orderedKeys)
    {
        // The menu is reached through ColumnMenuDay's parent; if that item is not yet in a
        // ContextMenu, the picker is left unchanged.
        if (ColumnMenuDay.Parent is not ContextMenu contextMenu)
        {
            return;
        }

        // Assumes the column items fill the first menu slots in key order; a key with no menu item
        // is skipped but still uses up its position.
        for (var position = 0; position < orderedKeys.Count; position++)
        {
            if (!_toggleableColumnMenuItems.TryGetValue(orderedKeys[position], out var item))
            {
                continue;
            }

            var current = contextMenu.Items.IndexOf(item);
            // An item not found in the menu (-1) is not inserted.
            if (current != position && current >= 0)
            {
                contextMenu.Items.RemoveAt(current);
                contextMenu.Items.Insert(position, item);
            }
        }
    }

    // Fits the path to the status bar on every resize; the full path stays
    // reachable on hover via a ToolTip attached to the label.
    private void WireDatabasePathLabel(MainWindowViewModel viewModel)
    {
        // The path is captured once, so later resizes always ellipsize this same value.
        var full = viewModel.DatabasePath;

        void UpdateLabel() => AutoEllipsisLabel.Middle(DatabasePathLabel, full);

        DatabasePathLabel.SizeChanged += (_, _) => UpdateLabel();
        // Called once directly so the label is fitted before any size change fires.
        UpdateLabel();
        ToolTip.SetTip(DatabasePathLabel, new ToolTip
        {
            MaxWidth = double.PositiveInfinity,
            Content = new TextBlock { Text = full, TextWrapping = TextWrapping.NoWrap }
        });
    }

    // Returns the rendered width (px) a candidate label would have at the same
    // font/size the label itself uses.
    private double MeasureOnLabel(string text) =>
        new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                DatabasePathLabel.FontFamily,
                DatabasePathLabel.FontStyle,
                DatabasePathLabel.FontWeight,
                DatabasePathLabel.FontStretch),
            DatabasePathLabel.FontSize,
            null).Width;

    private void ApplyPersistedColumnLayout(MainWindowViewModel viewModel)
    {
        var visibleKeys = viewModel.LoadVisibleColumnKeys();
        // Null means no saved layout, so the default columns stay as they are.
        if (visibleKeys == null)
        {
            return;
        }

        // Unknown keys are dropped; columns the user never positioned keep
        // their default place in the remaining order.
        var knownVisibleKeys = visibleKeys.Where(_toggleableTradesColumns.ContainsKey).ToList();
        var orderedKeys = TableViewColumnVisibility.RestoreFullOrder(_defaultTradesColumnOrder, knownVisibleKeys);

        // Converting to a set collapses any duplicate saved keys.
        ApplyColumnLayout(orderedKeys, knownVisibleKeys.ToHashSet());
    }

    // Applies persisted user widths to the toggleable trade columns; unknown
    // keys and non-positive values are ignored. The guard keeps these writes
    // from being saved back.
    private void ApplyPersistedColumnWidths(MainWindowViewModel viewModel)
    {
        // Cleared first so widths from an earlier load do not survive a reload.
        _tradesColumnWidths.Clear();
        _settingColumnWidth = true;
        try
        {
            foreach (var (key, width) in viewModel.LoadColumnWidths())
            {
                if (width <= 0 || !_toggleableTradesColumns.TryGetValue(key, out var column))
                {
                    continue;
                }

                _tradesColumnWidths[key] = width;
                // The width is a fixed pixel GridLength, replacing any star or auto sizing the
                // column had.
                column.Width = new GridLength(width);
            }
        }
        finally
        {
            _settingColumnWidth = false;
        }
    }

    // Restores the persisted Trade Details panel width as star shares of the split.
    private void ApplyPersistedTradeDetailsWidth(MainWindowViewModel viewModel)
    {
        // The share is the panel's fraction of the split. For example, 0.3 gives the table 0.7*
        // and the panel 0.3*, so the two always sum to 1*.
        var share = viewModel.TradeDetailsWidthShare;
        JournalSplit.ColumnDefinitions[0].Width = new GridLength(1 - share, GridUnitType.Star);
        JournalSplit.ColumnDefinitions[2].Width = new GridLength(share, GridUnitType.Star);
    }

    // Persists the Trade Details panel's star-proportion width (relative to the
    // table) whenever the splitter drag ends, so the panel reopens at the width
    // the user last dragged it to.
    private void TradeDetailsSplitter_DragCompleted(object? sender, VectorEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // After a drag the star values need not sum to 1; for example, 2* and 1* save a share of
        // 1/3.
        var tableStars = JournalSplit.ColumnDefinitions[0].Width.Value;
        var panelStars = JournalSplit.ColumnDefinitions[2].Width.Value;
        var total = tableStars + panelStars;
        // Skips saving when both widths are zero, which would otherwise divide by zero.
        if (total > 0)
        {
            _viewModel.SaveTradeDetailsWidthShare(panelStars / total);
        }
    }

    private void HeaderPanel_Tapped(object? sender, TappedEventArgs e)
    {
        // Before a view model is set, the tap is ignored.
        _viewModel?.ToggleHeaderCommand.Execute(null);
    }

    private void TradeDetailsScreenshot_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only screenshot controls whose DataContext is a TradeScreenshotsViewModel open the
        // full-size view.
        if (sender is not Control { DataContext: TradeScreenshotsViewModel viewModel })
        {
            return;
        }

        viewModel.OpenSelectedFullSizeCommand.Execute(null);
    }

    private void SaveColumnLayout()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Saves the keys of the columns now in the table in display order, so one list holds both
        // visibility and order.
        _viewModel.SaveVisibleColumnKeys(TradesTableView.Columns.Select(KeyOfTradesColumn).ToList());
    }

    // Clears the plot, applies the active chart palette, and titles the bottom axis.
    // integerXTicks pins whole-number ticks on the bottom axis.
    internal static Plot Prepare(AvaPlot control, string? xLabel = null, bool integerXTicks = true)
    {
        // Static, so it depends only on the control given and the shared palette and width
        // settings.
        var plot = control.Plot;
        plot.Clear();
        // Pin the left axis width (see PerformancePlotLeftAxisWidth) before anything
        // measures the layout, so ScottPlot's autosize adopts this width.
        plot.Axes.Left.MinimumSize = PerformancePlotLeftAxisWidth;
        var palette = CurrentChartPalette;
        plot.FigureBackground.Color = palette.Background;
        plot.DataBackground.Color = palette.Background;
        plot.Axes.Color(palette.Foreground);
        plot.Grid.MajorLineColor = palette.Grid;
        plot.XLabel(xLabel ?? Strings.MetricTrades);
        if (integerXTicks)
        {
            // When integerXTicks is false, the axis's existing tick generator is kept instead.
            plot.Axes.Bottom.TickGenerator = new NumericAutomatic { IntegerTicksOnly = true };
        }

        // Whichever generator is chosen above is always wrapped, so PerformancePlotBottomTicks
        // sees the integer or existing ticks as its source.
        plot.Axes.Bottom.TickGenerator = new PerformancePlotBottomTicks(plot.Axes.Bottom.TickGenerator);
        return plot;
    }
}
