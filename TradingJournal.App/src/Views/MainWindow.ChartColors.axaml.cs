/*
 * Holds the main window's fixed chart colours: a dark and a light surface palette, series and
 * marker colours that ignore the theme, and the active plot's border brush. All are static
 * readonly fields, so every window instance shares one set, created once; the theme-change handler
 * does nothing but call RedrawCharts.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using ScottPlot;
using TradingJournal.App.ViewModels;
using Color = ScottPlot.Color;

namespace TradingJournal.App.Views;

/// <summary>
/// FendeNex's main window code-behind.
/// </summary>
public partial class MainWindow : Window
{
	// --- Performance plots ------------------------------------------------------

	// Chart surfaces for the dark and light themes: the charts' own backgrounds,
	// axis labels and grid lines.
	private static readonly ChartPalette DarkChartPalette = new(
		Background: Color.FromHex("#1B1B1B"),
		Foreground: Color.FromHex("#C8C8C8"),
		Grid: Color.FromHex("#2E2E2E"));

	private static readonly ChartPalette LightChartPalette = new(
		Background: Color.FromHex("#FCFCFC"),
		Foreground: Color.FromHex("#3A3A3A"),
		Grid: Color.FromHex("#E2E2E2"));

	// Series colours, the same in either theme. The warning and critical protection
	// markers stay amber and red.
	private static readonly Color EquityLineColor = Color.FromHex("#4C9BE8");
	private static readonly Color DrawdownLineColor = Color.FromHex("#C0392B");
	private static readonly Color WarningMarkerColor = Color.FromHex("#D08A2E");
	private static readonly Color CriticalMarkerColor = Color.FromHex("#C0392B");
	/// <summary>
	/// Reuses EquityLineColor, which works only because static initializers run in declaration
	/// order; moving this line above that field would read its default value.
	/// </summary>
	private static readonly Color HistogramBarColor = EquityLineColor;

	// Bar colours distinguishing a profitable day from a losing one.
	private static readonly Color ProfitDayColor = Color.FromHex("#2E9E5B");
	/// <summary>
	/// Drawdown, critical marker and loss-day colours share one hex value but are separate fields,
	/// so recolouring one leaves the others unchanged.
	/// </summary>
	private static readonly Color LossDayColor = Color.FromHex("#C0392B");

	// The border around the active performance plot, in the equity line's blue.
	// A single shared brush.
	private static readonly IBrush PerformancePlotActiveBorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#4C9BE8"));

	// Redraws the charts when the theme changes.
	private void OnParentThemeChanged(object? sender, EventArgs e)
	{
		// Sender and arguments are ignored, so every theme change triggers a full redraw.
		RedrawCharts();
	}
}
