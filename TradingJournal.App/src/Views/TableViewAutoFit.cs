/*
 * Sizes table columns to the widest of their header and currently realized cells by measuring each
 * control with unbounded space; AutoFitAllColumns simply repeats the per-column fit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace TradingJournal.App.Views;

/// <summary>
/// Adjusts a <see cref="TableView"/> column width to its widest content
/// (header + realized cells).
/// </summary>
public static class TableViewAutoFit
{
    private const double Padding = 12;

    /// <summary>
    /// Sets the column width to its natural content width plus padding.
    /// Only measures realized items.
    /// </summary>
    public static void AutoFitColumn(TableView tableView, TableViewColumn column)
    {
        ArgumentNullException.ThrowIfNull(tableView);
        ArgumentNullException.ThrowIfNull(column);

        double natural = 0;

        var header = tableView.FindDescendantOfType<TableViewColumnHeader>(
            includeSelf: false, h => ReferenceEquals(h.Column, column));
        if (header != null)
            natural = Math.Max(natural, MeasureNaturalWidth(header));

        // Only containers that are already realized are measured, so rows scrolled out of view do
        // not affect the width.
        foreach (var container in tableView.GetRealizedContainers())
        {
            var cell = container.FindDescendantOfType<TableViewCell>(
                includeSelf: false, c => ReferenceEquals(c.Column, column));
            if (cell != null)
                natural = Math.Max(natural, MeasureNaturalWidth(cell));
        }

        // When nothing was found or everything measured zero, the width is left unchanged; for
        // example, a widest measurement of 88 becomes 100 pixels.
        if (natural > 0)
            column.Width = new GridLength(natural + Padding, GridUnitType.Pixel);
    }

    /// <summary>
    /// Auto-fits every column of the TableView.
    /// </summary>
    public static void AutoFitAllColumns(TableView tableView)
    {
        ArgumentNullException.ThrowIfNull(tableView);
        foreach (var column in tableView.Columns)
            AutoFitColumn(tableView, column);
    }

    private static double MeasureNaturalWidth(Control control)
    {
        // Measuring with infinite size reports the width the control wants unconstrained, not the
        // width the current column gives it.
        control.Measure(Size.Infinity);
        return control.DesiredSize.Width;
    }
}
