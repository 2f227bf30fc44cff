/*
 * Draws the four performance plots (equity curve, drawdown-from-peak, P&L histogram and trades per
 * day) and returns the samples it actually drew. It also handles the trades table and the
 * performance plots. In the table, a header press sorts, a double-click on the resize strip
 * auto-fits the column, a double-click on a row edits that trade, and badges open non-modal
 * dialogs. Among the plots, one is active at a time: only the active plot takes pointer and wheel
 * input and shows a border, and a vertical drag or a Shift-wheel turns its auto-scale off. The
 * plots, their frames and their auto-scale toggles are parallel arrays matched by index, and the
 * drag state lives in two fields that every press, move and release resets or reads. Column
 * visibility and order go through a lookup by key, and the column layout dialog rearranges the
 * table live, then either saves the layout or restores the snapshot taken before it opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using ScottPlot;
using ScottPlot.Avalonia;
using System.Collections;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Analytics;
using Color = ScottPlot.Color;
using Point = Avalonia.Point;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Plots the performance series of one plot, replacing whatever it shows,
    /// and returns the data points actually drawn in the same order. Empty
    /// when there is nothing to draw, leaving the plot's empty-state text
    /// visible.
    /// </summary>
    private static IReadOnlyList<PlotSample> DrawEquity(
        AvaPlot? control,
        IReadOnlyList<EquityPoint> points,
        IReadOnlyList<EquityPoint> warningPoints,
        IReadOnlyList<EquityPoint> criticalPoints)
    {
        // A null control draws nothing and returns an empty list, so callers always get a list
        // back.
        if (control is null)
        {
            return [];
        }

        var plot = Prepare(control);
        var drawn = Array.Empty<PlotSample>();

        if (points.Count > 0)
        {
            // X and Y are copied into parallel arrays because the scatter and marker calls take
            // arrays, and the same arrays build the returned samples, so the result matches the
            // drawn line point for point.
            double[] xs = points.Select(p => p.X).ToArray();
            double[] ys = points.Select(p => p.Y).ToArray();
            plot.Add.ScatterLine(xs, ys, EquityLineColor).LineWidth = 2;
            // Markers are added after the line so they render on top of it; either marker list may
            // be empty, and AddMarkers then adds nothing.
            AddMarkers(plot, warningPoints, WarningMarkerColor, MarkerShape.FilledTriangleUp);
            AddMarkers(plot, criticalPoints, CriticalMarkerColor, MarkerShape.FilledCircle);
            // Auto-scaling runs only after every plottable is added, so the limits cover the line
            // and all markers.
            plot.Axes.AutoScale();
            // Zip pairs xs[i] with ys[i]; for example, points (1, 100) and (2, 150) give two
            // samples in that same order.
            drawn = xs.Zip(ys, PlotSample.Point).ToArray();
        }

        // Refresh runs on both paths, so a plot with no points is redrawn too.
        control.Refresh();
        return drawn;
    }

    private static void AddMarkers(
        Plot plot, IReadOnlyList<EquityPoint> points, Color color, MarkerShape shape)
    {
        // An empty list adds no marker plottable at all.
        if (points.Count == 0)
        {
            return;
        }

        double[] xs = points.Select(p => p.X).ToArray();
        double[] ys = points.Select(p => p.Y).ToArray();
        plot.Add.Markers(xs, ys, shape, size: 10, color: color);
    }

    /// <summary>
    /// Plots the drawdown-from-peak series as an underwater chart (0 at the
    /// peaks, negative when below the running peak) and returns the drawn
    /// data points in the same form as <see cref="DrawEquity"/>. Empty
    /// without data, leaving the plot's empty-state text visible.
    /// </summary>
    private static IReadOnlyList<PlotSample> DrawUnderwater(AvaPlot? control, IReadOnlyList<UnderwaterPoint> points)
    {
        if (control is null)
        {
            return [];
        }

        var plot = Prepare(control);
        var drawn = Array.Empty<PlotSample>();

        if (points.Count > 0)
        {
            double[] xs = points.Select(p => p.X).ToArray();
            double[] ys = points.Select(p => p.Drawdown).ToArray();
            plot.Add.ScatterLine(xs, ys, DrawdownLineColor).LineWidth = 2;
            plot.Axes.AutoScale();

            // Pin the top of the value axis to 0 so the peaks sit on it; a
            // series that never goes below 0 still gets a range down to -1.
            double deepest = plot.Axes.GetLimits().Bottom;
            // For example, an auto-scaled bottom of -250 gives a range of -250 to 0, while a
            // bottom of 0 or above gives -1 to 0.
            plot.Axes.SetLimitsY(deepest < 0 ? deepest : -1.0, 0);

            drawn = xs.Zip(ys, PlotSample.Point).ToArray();
        }

        control.Refresh();
        return drawn;
    }

    /// <summary>
    /// Plots the net per-trade P&amp;L distribution as a bar histogram and
    /// returns the drawn bars in monetary units (minor units / 100) — each
    /// bar spans 90% of its range around the range's centre, its value the
    /// trade count. Empty without data.
    /// </summary>
    private static IReadOnlyList<PlotSample> DrawPnlHistogram(AvaPlot? control, IReadOnlyList<PnlHistogramBucket> buckets)
    {
        if (control is null)
        {
            return [];
        }

        var plot = Prepare(control, Strings.AxisNetPnl, integerXTicks: false);
        var drawn = Array.Empty<PlotSample>();

        if (buckets.Count > 0)
        {
            var bars = buckets.Select(bucket =>
            {
                // Bucket bounds are in minor units, and floating division keeps fractions; for
                // example, 1250 to 2500 becomes 12.5 to 25, with its centre at 18.75 and a bar
                // size of 11.25.
                double from = bucket.RangeMinMinor / 100.0;
                double to = bucket.RangeMaxMinor / 100.0;
                double width = to - from;
                return new Bar
                {
                    Position = (from + to) / 2,

                    // a one-point range still needs a visible bar, so it gets
                    // a width of 1
                    Size = width > 0 ? width * 0.9 : 1,
                    Value = bucket.Count,
                    FillColor = HistogramBarColor,
                };
            }).ToArray();
            // All bars are added as one plottable, in bucket order.
            plot.Add.Bars(bars);
            plot.Axes.AutoScale();
            // The returned span is the drawn bar, not the bucket range: the 12.5 to 25 bucket
            // returns 13.125 to 24.375, and its value is the trade count.
            drawn = bars.Select(bar => PlotSample.Bar(
                bar.Position - bar.Size / 2, bar.Position + bar.Size / 2, bar.Value)).ToArray();
        }

        control.Refresh();
        return drawn;
    }

    /// <summary>
    /// Plots the number of trades per trade day as markers — one colour on
    /// net-profit days, another on all other days — and returns per day the
    /// point drawn: its position and trade count. Empty without data, leaving
    /// the plot's empty-state text visible.
    /// </summary>
    private static IReadOnlyList<PlotSample> DrawTradesPerDay(AvaPlot? control, IReadOnlyList<TradesPerDayPoint> points)
    {
        if (control is null)
        {
            return [];
        }

        // The value axis here is labelled with the trade count, because AddDayMarkers plots the
        // count on y.
        var plot = Prepare(control, Strings.AxisTradeCount);
        var drawn = Array.Empty<PlotSample>();

        if (points.Count > 0)
        {
            // a dot per day in the day's colour: net-profit days in one,
            // zero and net-loss days in the other
            AddDayMarkers(plot, points.Where(point => point.NetPnlMinor > 0).ToList(), ProfitDayColor);
            AddDayMarkers(plot, points.Where(point => point.NetPnlMinor <= 0).ToList(), LossDayColor);
            plot.Axes.AutoScale();
            // The returned samples are the drawn points in input order, not in the two colour
            // groups, so auto-scale fits the trade counts.
            drawn = points.Select(point => PlotSample.Point(point.X, point.TradeCount)).ToArray();
        }

        control.Refresh();
        return drawn;
    }

    private static void AddDayMarkers(Plot plot, IReadOnlyList<TradesPerDayPoint> points, Color color)
    {
        if (points.Count == 0)
        {
            return;
        }

        double[] xs = points.Select(p => p.X).ToArray();
        // Each day is plotted at its own X, with its trade count as the height.
        double[] ys = points.Select(p => (double)p.TradeCount).ToArray();
        plot.Add.Markers(xs, ys, MarkerShape.FilledCircle, size: 8, color: color);
    }

    private void ViolationBadge_Click(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext names the row; any other sender, or a window with no view
        // model, does nothing.
        if (sender is not Button { DataContext: TradeListItemViewModel row } || _viewModel is null)
        {
            return;
        }

        // A separate non-modal window rather than a dialog — the trade list
        // below stays visible and interactive while it is open.
        new ViolationsDialog(_viewModel.GetViolationsViewModel(row.TradeId)).Show(this);
    }

    private void ScreenshotsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: TradeListItemViewModel row } || _viewModel is null)
        {
            return;
        }

        // A separate non-modal window rather than a dialog — same reasoning
        // as ViolationBadge_Click.
        new ScreenshotsDialog(_viewModel.GetScreenshotsViewModel(row.TradeId)).Show(this);
    }

    private void AutoTagsBadge_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: TradeListItemViewModel row } || _viewModel is null)
        {
            return;
        }

        // Like the other badge dialogs, this is shown non-modally with this window as its owner.
        new AutoTagsDialog(_viewModel.GetAutoTagsViewModel(row.TradeId)).Show(this);
    }

    private void AddRuleButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no view model, this does nothing.
        _viewModel?.Rules.StartAdd();
    }

    private async void OnRuleDialogOpenRequested(object? sender, EventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // The dialog is awaited, so the editing check below runs only after it has closed.
        await new RuleFormDialog { DataContext = _viewModel.Rules }.ShowDialog(this);

        // Closing the dialog any way (Add/Save via OK, or Cancel) leaves
        // the list in "add new" mode otherwise — explicitly back to a
        // clean idle list rather than relying on the user to press
        // Cancel again just for the next time they add a rule.
        if (_viewModel.Rules.IsEditing)
        {
            _viewModel.Rules.CancelEditCommand.Execute(null);
        }
    }

    private void UndoDismissedViolationsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Non-modal sibling of ViolationsDialog itself (see
        // RestoreDismissedViolationsDialog).
        new RestoreDismissedViolationsDialog(_viewModel.GetDismissedViolationsViewModel()).Show(this);
    }

    private void UndoDismissedAutoTagsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Non-modal sibling of AutoTagsDialog itself (see
        // RestoreDismissedAutoTagsDialog) — same rule as violations.
        new RestoreDismissedAutoTagsDialog(_viewModel.GetDismissedAutoTagsViewModel()).Show(this);
    }

    private void TradesTable_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Sorting is click-only: the sort commands fire from an explicit
        // click on a column header, never from a header getting focus.
        if (e.Source is not Visual visual)
        {
            return;
        }

        // The header is null when the press is not on a column header; SortByHeader then ignores
        // it, and a double-click falls through to the row check.
        TableViewColumnHeader? header = visual.FindAncestorOfType<TableViewColumnHeader>(includeSelf: true);
        // A single press goes only to sorting; clicks with a count of three or more are ignored
        // entirely.
        if (e.ClickCount == 1)
        {
            SortByHeader(header, e);
            return;
        }

        if (e.ClickCount != 2)
        {
            return;
        }

        // A double-click on the resize strip auto-fits the column and drops
        // its stored user width.
        TableViewColumn? column = header?.Column;
        // The last 8 units at the header's right edge form the resize strip, the same bound
        // SortByHeader uses, so a press there never sorts.
        if (column is not null && e.GetPosition(header).X >= header!.Bounds.Width - ColumnBorderHitTestWidth)
        {
            // The save is scheduled only when a stored width was actually removed.
            if (_tradesColumnWidths.Remove(KeyOfTradesColumn(column)))
            {
                ScheduleColumnWidthSave();
            }

            // the auto-fitted width is not a user width
            _settingColumnWidth = true;
            // The finally block clears the flag even if AutoFitColumn throws, so later width
            // changes are not taken for the auto-fit.
            try
            {
                TableViewAutoFit.AutoFitColumn(TradesTableView, column);
            }
            finally
            {
                _settingColumnWidth = false;
            }

            // Handled keeps this double-click from reaching any further handlers.
            e.Handled = true;
            return;
        }

        // A double-click elsewhere on a row opens that trade for editing.
        if (visual.FindAncestorOfType<TableViewRow>(includeSelf: true)?.DataContext is TradeListItemViewModel row)
        {
            row.EditCommand.Execute(null);
        }
    }

    private void OnSelectionRestoreRequested(object? sender, IReadOnlyList<int> tradeIds)
    {
        // The ids become a set for constant-time lookups, and duplicate ids collapse.
        HashSet<int> wanted = tradeIds.ToHashSet();
        // Only rows currently in the table's items can match; ids that have no row are ignored.
        List<TradeListItemViewModel>? rows = (TradesTableView.ItemsSource as IEnumerable)
            ?.OfType<TradeListItemViewModel>().Where(row => wanted.Contains(row.TradeId)).ToList();
        // When no id matches, the current selection is left as it is rather than cleared.
        if (rows is null || rows.Count == 0)
        {
            return;
        }

        // The selection is replaced, not merged with what was selected before.
        TradesTableView.SelectedItems?.Clear();
        foreach (TradeListItemViewModel row in rows)
        {
            TradesTableView.SelectedItems?.Add(row);
        }
    }

    private void SortByHeader(TableViewColumnHeader? header, PointerPressedEventArgs e)
    {
        // Only columns whose Header is a SortableColumnViewModel for trade columns can sort; a
        // press on any other header is ignored.
        if (header?.Column?.Header is not SortableColumnViewModel<TradeSortColumn> sortable)
        {
            return;
        }

        // Only a left-button press sorts, and not one on the resize strip at
        // the header's right edge.
        if (!e.GetCurrentPoint(header).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (e.GetPosition(header).X >= header.Bounds.Width - ColumnBorderHitTestWidth)
        {
            return;
        }

        // Handled keeps the press from reaching the table's own handling after the sort.
        sortable.SortCommand.Execute(null);
        e.Handled = true;
    }

    private void TradesTable_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // A null SelectedItems is reported as an empty selection, so the view model always
        // receives a sequence.
        IEnumerable<int> selectedIds = TradesTableView.SelectedItems
            ?.OfType<TradeListItemViewModel>()
            .Select(row => row.TradeId) ?? Array.Empty<int>();
        _viewModel.SetSelectedTrades(selectedIds);
    }

    // ---- performance plots (plot selection, drag/scroll behaviour) ----

    private void PerformancePlots_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on anything other than one of the performance plots makes target null, which
        // deactivates the current plot.
        AvaPlot? plot = (e.Source as Visual)?.FindAncestorOfType<AvaPlot>(includeSelf: true);
        AvaPlot? target = plot is not null && _performancePlots.Contains(plot) ? plot : null;
        // Pressing the plot that is already active, or pressing outside twice in a row, changes
        // nothing.
        if (ReferenceEquals(target, _activePerformancePlot))
        {
            return;
        }

        if (_activePerformancePlot is not null)
        {
            SetPerformancePlotActive(_activePerformancePlot, active: false);
        }

        _activePerformancePlot = target;
        if (_activePerformancePlot is not null)
        {
            SetPerformancePlotActive(_activePerformancePlot, active: true);
        }

        // With a null active plot, every frame loses its border.
        UpdatePerformancePlotFrame(_activePerformancePlot);
    }

    private static void SetPerformancePlotActive(AvaPlot? plot, bool active)
    {
        if (plot is null)
        {
            return;
        }

        // turning input off entirely keeps an inactive plot from reacting to
        // the pointer; the mouse wheel follows the same switch
        if (active)
        {
            plot.UserInputProcessor.Enable();
        }
        else
        {
            plot.UserInputProcessor.Disable();
        }

        plot.HandleMouseWheelEvent = active;
    }

    /// <summary>
    /// Turns the active plot's border on and everyone else's off — each cell
    /// has its own frame (<see cref="_performancePlotFrames"/>), so the
    /// active plot tells itself apart from its neighbours by its border.
    /// </summary>
    private void UpdatePerformancePlotFrame(AvaPlot? active)
    {
        for (int index = 0; index < _performancePlots.Length; index++)
        {
            // Frames line up with _performancePlots by index, and a missing frame is skipped.
            Border? frame = _performancePlotFrames[index];
            if (frame is null)
            {
                continue;
            }

            bool isActive = ReferenceEquals(_performancePlots[index], active);
            frame.BorderBrush = isActive ? PerformancePlotActiveBorderBrush : null;
            frame.BorderThickness = new Thickness(isActive ? PerformancePlotActiveBorderThickness : 0);
        }
    }

    private void PerformancePlot_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Only the active plot reacts to the wheel; wheel events on the other plots are ignored
        // here.
        if (sender is not AvaPlot plot || !ReferenceEquals(plot, _activePerformancePlot))
        {
            return;
        }

        // with the Shift key held, auto-scale turns off first
        if ((e.KeyModifiers & KeyModifiers.Shift) is not 0)
        {
            AutoScaleOf(plot)?.Disable();
        }

        // When the gesture helper declines these modifiers, the event is left unhandled.
        if (!PerformancePlotGestures.HandlesWheel(e.KeyModifiers))
        {
            return;
        }

        // The pan offset is derived from the vertical wheel delta only.
        plot.Plot.Axes.Pan(PerformancePlotGestures.PanOffset(e.Delta.Y));
        plot.Refresh();
        e.Handled = true;
    }

    /// <summary>
    /// Each plot's own auto-scale toggle, index-aligned with
    /// <see cref="_performancePlots"/>, or <c>null</c> for a plot that is not
    /// one of them.
    /// </summary>
    internal PerformancePlotAutoScaleMode? AutoScaleOf(AvaPlot plot)
    {
        int index = Array.IndexOf(_performancePlots, plot);
        // IndexOf returns -1 for a plot that is not in the array, which yields null.
        return index < 0 ? null : _performancePlotAutoScale[index];
    }

    /// <summary>
    /// Converts an Avalonia point (device-independent, relative to the plot's
    /// element) into ScottPlot's device-pixel space — the space its render
    /// rectangles and panel positions live in.
    /// </summary>
    private static Pixel ToPlotPixel(AvaPlot plot, Point point)
        => new((float)(point.X * plot.DisplayScale), (float)(point.Y * plot.DisplayScale));

    /// <summary>
    /// True when the position is over the plot's left value axis.
    /// </summary>
    private static bool IsOverLeftAxis(AvaPlot plot, Point point)
        => plot.Plot.GetPanel(ToPlotPixel(plot, point), false) is IAxis { Edge: Edge.Left };

    private static bool HitsAutoScaleIndicator(AvaPlot plot, Point point)
    {
        // The hit test uses the last render's rectangles, so it matches what is on screen; a null
        // rectangle means there is no indicator and so no hit.
        RenderDetails render = plot.Plot.RenderManager.LastRender;
        return PerformancePlotAutoIndicator.Rect(render.FigureRect, render.DataRect) is { } rect
            && PerformancePlotAutoIndicator.Contains(rect, ToPlotPixel(plot, point));
    }

    private void PerformancePlot_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not AvaPlot plot
            || !e.GetCurrentPoint(plot).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // a stale drag from an earlier press is dropped first
        Point position = e.GetPosition(plot);
        // Both drag fields are cleared before each new press is classified.
        _performancePlotDragPlot = null;
        _performancePlotDragOrigin = null;

        // the indicator overlays part of the plot area, so it takes the press
        // before a drag would start anywhere in the area
        if (HitsAutoScaleIndicator(plot, position))
        {
            AutoScaleOf(plot)?.Toggle();
        }
        else if (e.ClickCount == 2 && IsOverLeftAxis(plot, position))
        {
            // A double-click on the left value axis turns auto-scale back on; a single press there
            // falls through to the drag branch.
            AutoScaleOf(plot)?.Enable();
        }
        else
        {
            // Any other left press records a drag candidate, which PointerMoved then checks.
            _performancePlotDragPlot = plot;
            _performancePlotDragOrigin = position;
        }
    }

    private void PerformancePlot_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not AvaPlot plot || !ReferenceEquals(plot, _performancePlotDragPlot)
            || _performancePlotDragOrigin is not { } origin)
        {
            return;
        }

        if (!e.GetCurrentPoint(plot).Properties.IsLeftButtonPressed)
        {
            // the release outside the plot (or missed for any other reason)
            // ended the drag exactly as a release inside would have
            _performancePlotDragPlot = null;
            _performancePlotDragOrigin = null;
            return;
        }

        // Until the movement counts as vertical, the drag is checked again on every move.
        if (!PerformancePlotGestures.IsVerticalDrag(origin, e.GetPosition(plot)))
        {
            return;
        }

        // turns vertical: auto-scale is switched off, and the drag is not
        // checked again
        AutoScaleOf(plot)?.Disable();
        // Clearing only the origin stops further checks; the drag plot stays set until release.
        _performancePlotDragOrigin = null;
    }

    private void PerformancePlot_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The release clears the drag state whatever the sender.
        _performancePlotDragPlot = null;
        _performancePlotDragOrigin = null;
    }

    // ---- column visibility / layout ----

    private void ColumnVisibilityMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the column key; untagged items are ignored.
        if (sender is not MenuItem { Tag: string key } menuItem)
        {
            return;
        }

        // Each single toggle is saved immediately.
        ApplyColumnVisibility(key, menuItem.IsChecked);
        SaveColumnLayout();
    }

    private void ApplyColumnVisibility(string key, bool visible)
    {
        // An unknown key is ignored entirely, including the menu check mark.
        if (!_toggleableTradesColumns.TryGetValue(key, out TableViewColumn? column))
        {
            return;
        }

        var columns = TradesTableView.Columns;
        // The column is inserted only when it is hidden and removed only when it is shown, so
        // repeating a call changes nothing.
        bool isVisible = columns.Contains(column);
        if (visible && !isVisible)
        {
            // The insertion index is looked up against the full column list, so a column that
            // reappears keeps its relative position.
            columns.Insert(TableViewColumnVisibility.FindInsertionIndex(_allTradesColumns, columns, column), column);
        }
        else if (!visible && isVisible)
        {
            columns.Remove(column);
        }

        // The check mark is synced here so that callers other than the menu item, such as the
        // layout dialog, keep it correct.
        if (_toggleableColumnMenuItems.TryGetValue(key, out MenuItem? menuItem))
        {
            menuItem.IsChecked = visible;
        }
    }

    private async void EditColumnsMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Dialog titles come from the menu item headers, which are cast to string.
        var titles = _toggleableColumnMenuItems.ToDictionary(pair => pair.Key, pair => (string)pair.Value.Header!);
        (IReadOnlyList<string> order, IReadOnlySet<string> visible) = CurrentColumnLayout();
        var viewModel = new ColumnLayoutViewModel(order, titles, visible, _defaultTradesColumnOrder);

        // The table is rearranged live while the dialog is open; cancelling
        // restores the previous layout.
        viewModel.LayoutChanged += (_, _) => ApplyColumnLayout(viewModel.OrderedKeys, viewModel.VisibleKeys);

        // Only a true result saves; any other result restores the snapshot.
        bool saved = await new ColumnLayoutDialog { DataContext = viewModel }.ShowDialog<bool>(this);
        if (saved)
        {
            SaveColumnLayout();
        }
        else
        {
            // Reapplying the snapshot undoes every live change made while the dialog was open.
            ApplyColumnLayout(order, visible);
        }
    }
}
