/*
 * The surface colours of one theme for the performance charts: the figure and data background,
 * the axis lines and labels, and the grid lines. MainWindow keeps a dark and a light instance and
 * picks one at draw time.
 */
using Color = ScottPlot.Color;

namespace TradingJournal.App.Views;

/// <summary>Chart surface colours for one theme.</summary>
internal sealed record ChartPalette(Color Background, Color Foreground, Color Grid);
