/*
 * Owns the autoscale switch for one AvaPlot. The constructor installs a Y-only autoscale callback
 * and the indicator renderer. SetData stores the samples that callback reads on each render, and
 * Enable, Disable and Toggle keep ContinuouslyAutoscale in step with IsEnabled. The callback keeps
 * the current X limits and sets only the Y limits.
 */
using ScottPlot;
using ScottPlot.Avalonia;
using ScottPlot.Rendering;
using ScottPlot.Rendering.RenderActions;

namespace TradingJournal.App.Views;

/// <summary>
/// The performance plot's autoscale mode: on, the plot fits the Y range to the trades
/// visible in the current time window on every render; off, the Y range stays where
/// it is.
/// </summary>
internal sealed class PerformancePlotAutoScaleMode
{
    private readonly AvaPlot _plot;
    private IReadOnlyList<PlotSample> _samples = Array.Empty<PlotSample>();

    public bool IsEnabled { get; private set; } = true;

    public PerformancePlotAutoScaleMode(AvaPlot plot)
    {
        _plot = plot;

        // Y-only autoscale: the custom action replaces ScottPlot's own, which would fit
        // X to the data too — the view stays exactly where the user panned it to
        // (ContinuousAutoscaleAction is called on every render, so the fit is continuous).
        _plot.Plot.Axes.ContinuousAutoscaleAction = YOnlyAutoscale;
        _plot.Plot.Axes.ContinuouslyAutoscale = IsEnabled;

        // The on/off indicator, drawn in the gap outside the plot's bottom-left corner
        // (see PerformancePlotAutoIndicator), not part of the plot area.
        List<IRenderAction> renderActions = _plot.Plot.RenderManager.RenderActions;
        var indicator = new PerformancePlotAutoIndicatorRenderer(() => IsEnabled);
        int panelsIndex = renderActions.FindIndex(action => action is RenderPanels);

        // The badge goes right after the RenderPanels action in the render order; if that action
        // isn't in the list, the badge is drawn last.
        if (panelsIndex >= 0)
            renderActions.Insert(panelsIndex + 1, indicator);
        else
            renderActions.Add(indicator);
    }

    /// <summary>
    /// Replaces the data the autoscale fits to. The caller refreshes the plot.
    /// </summary>
    public void SetData(IReadOnlyList<PlotSample> samples) => _samples = samples;

    public void Enable()
    {
        if (IsEnabled) return;

        IsEnabled = true;
        _plot.Plot.Axes.ContinuouslyAutoscale = true;
        // Refreshing here applies the fit right away.
        _plot.Refresh();
    }

    public void Disable()
    {
        if (!IsEnabled) return;

        IsEnabled = false;
        // Turning autoscale off leaves the last fitted Y range in place. No refresh happens here,
        // which is why Toggle refreshes after calling this, so the badge is redrawn in its
        // disabled color.
        _plot.Plot.Axes.ContinuouslyAutoscale = false;
    }

    public void Toggle()
    {
        if (IsEnabled)
        {
            Disable();
            _plot.Refresh();
        }
        else
        {
            Enable();
        }
    }

    private void YOnlyAutoscale(RenderPack renderPack)
    {
        AxisLimits limits = renderPack.Plot.Axes.GetLimits();

        // When no sample touches the visible X range, Compute returns null and the Y limits stay
        // as they were.
        if (PerformancePlotAutoScale.Compute(_samples, limits.Left, limits.Right) is { } range)
            renderPack.Plot.Axes.SetLimitsY(range.YMin, range.YMax);
    }
}
