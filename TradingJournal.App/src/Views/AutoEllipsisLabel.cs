/*
 * Fits a long path into a label by cutting out middle folders: ShortPath picks the longest form
 * whose width, measured in the label's own font, fits the label's current width.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public static class AutoEllipsisLabel
{
    /// <summary>Shows <paramref name="full"/> in <paramref name="label"/>, shortened in the middle to fit its width.</summary>
    public static void Middle(TextBlock label, string full)
    {
        var typeface = new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch);
        label.Text = ShortPath.Fit(full, label.Bounds.Width, text =>
            new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, label.FontSize, null).Width);
    }
}
