/*
 * Holds the main window's state: the trade-grid columns with their visibility menu items, default
 * order and dragged widths, flags for pending auto-fit and width saves, the performance plots with
 * their frames, auto-scale modes and drag tracking, and the update dialog.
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
    private MainWindowViewModel _viewModel = null!;
    private List<TableViewColumn> _allTradesColumns = [];
    /// <summary>
    /// Keys compare case-insensitively, so a column key matches whatever letter case a caller uses.
    /// </summary>
    private Dictionary<string, TableViewColumn> _toggleableTradesColumns = new(StringComparer.OrdinalIgnoreCase);
    private List<string> _defaultTradesColumnOrder = [];
    private Dictionary<string, MenuItem> _toggleableColumnMenuItems = new(StringComparer.OrdinalIgnoreCase);
    private bool _autoFitScheduled;
    // The widths the user has dragged onto the trade-grid columns, by column key.
    private readonly Dictionary<string, double> _tradesColumnWidths = new(StringComparer.OrdinalIgnoreCase);
    private bool _settingColumnWidth;
    private bool _widthSaveScheduled;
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
