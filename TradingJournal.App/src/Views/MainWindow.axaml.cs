/*
 * Holds the main window's state: the view model, the performance plots with their frames,
 * auto-scale modes and drag tracking, and the update dialog. The trade-grid columns, their menu
 * items, widths and pending-pass flags are kept with the constructor in MainWindow.Wiring.axaml.cs.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using ScottPlot;
using ScottPlot.Avalonia;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Main application window for FendeNex.
/// </summary>
public partial class MainWindow : Window
{
    private const MarkerShape WarningMarkerShape = MarkerShape.OpenTriangleUp;
    private const MarkerShape CriticalMarkerShape = MarkerShape.OpenCircle;
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Being readonly, these three arrays cannot be replaced after construction, though their
    /// elements can still change.
    /// </summary>
    private readonly AvaPlot[] _performancePlots = null!;
    private readonly Border[] _performancePlotFrames = null!;
    private AvaPlot? _activePerformancePlot;
    private readonly PerformancePlotAutoScaleMode[] _performancePlotAutoScale = null!;
    private AvaPlot? _performancePlotDragPlot;
    private Point? _performancePlotDragOrigin;
    private const double PerformancePlotActiveBorderThickness = 2.0;
    private const float PerformancePlotLeftAxisWidth = 68f;
    private UpdateAvailableDialog? _updateDialog;
    private const double ColumnBorderHitTestWidth = 8.0;
    /// <summary>
    /// Static, so one callback is shared by every MainWindow instance rather than held per window.
    /// </summary>
    private static Action<object>? _sharedCallback;
}
