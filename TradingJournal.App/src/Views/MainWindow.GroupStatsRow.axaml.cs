/*
 * Builds the per-group statistics row in code instead of markup. It is a seven-column grid with a
 * label, a warning icon, five figures and a checkbox. Every binding is a plain property path with
 * no source, so it resolves against the DataContext the row inherits. The shared CreateFigureText
 * helper lays out the four right-aligned figure columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Messaging;
using TradingJournal.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;
using Strings = TradingJournal.App.Resources.Strings;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new, unattached row on each call, so every group needs its own call and one
    /// control tree is never shared.
    /// </summary>
    private static Control BuildGroupStatsRow()
    {
        // The fixed columns add up to 514 units, and the first star column takes whatever width is
        // left over.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,80,80,120,80,64"),
            Margin = new Thickness(0, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Center
        };

        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(labelPanel, 0);

        var nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        labelPanel.Children.Add(nameText);

        // Two 20x20 canvas paths are drawn in order, the second over the first, and the Viewbox
        // scales the whole icon down to 16x16.
        var lowSampleIcon = new Viewbox
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas
            {
                Width = 20,
                Height = 20,
                Children =
                {
                    new Path
                    {
                        Fill = new ImmutableSolidColorBrush(0xFF4C9BE8),
                        Data = Geometry.Parse("M18 10C18 5.58172 14.4183 2 10 2C5.58172 2 2 5.58172 2 10C2 14.4183 5.58172 18 10 18C14.4183 18 18 14.4183 18 10Z")
                    },
                    new Path
                    {
                        Fill = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        Data = Geometry.Parse("M9.50806 8.91012C9.55039 8.67687 9.75454 8.49999 10 8.49999C10.2455 8.49999 10.4496 8.67687 10.4919 8.91012L10.5 8.99999V13.5021L10.4919 13.592C10.4496 13.8253 10.2455 14.0021 10 14.0021C9.75454 14.0021 9.55039 13.8253 9.50806 13.592L9.5 13.5021V8.99999L9.50806 8.91012ZM9.25 6.74999C9.25 6.33578 9.58579 5.99999 10 5.99999C10.4142 5.99999 10.75 6.33578 10.75 6.74999C10.75 7.16421 10.4142 7.49999 10 7.49999C9.58579 7.49999 9.25 7.16421 9.25 6.74999Z")
                    }
                }
            }
        };
        // When IsLowSampleSize is false the icon is hidden and takes no space, so the name sits
        // alone in the label panel.
        lowSampleIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLowSampleSize"));
        ToolTip.SetTip(lowSampleIcon, Strings.HintLowSampleSize);
        labelPanel.Children.Add(lowSampleIcon);

        row.Children.Add(labelPanel);

        // The trade count stays left-aligned, which is why it is built here rather than through
        // CreateFigureText.
        var tradesText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tradesText, 1);
        tradesText.Bind(TextBlock.TextProperty, new Binding("TradesText"));
        row.Children.Add(tradesText);

        // Columns 2 to 5 hold the right-aligned figures in this order; each header must use the
        // same column index.
        row.Children.Add(CreateFigureText(2, "WinRateText"));
        row.Children.Add(CreateFigureText(3, "AverageText"));
        row.Children.Add(CreateFigureText(4, "NetPnLText"));
        row.Children.Add(CreateFigureText(5, "ExpectancyText"));

        var includeCheck = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 0,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(includeCheck, 6);
        // IsChecked binds two-way by default, so clicking the box writes IncludeInSummary back to
        // the group.
        includeCheck.Bind(CheckBox.IsCheckedProperty, new Binding("IncludeInSummary"));
        ToolTip.SetTip(includeCheck, Strings.HintIncludeInSummary);
        row.Children.Add(includeCheck);

        return row;
    }

    /// <summary>
    /// Creates a right-aligned, vertically centred text block in the given grid column, bound to
    /// bindingPath on the inherited DataContext.
    /// </summary>
    private static TextBlock CreateFigureText(int column, string bindingPath)
    {
        var text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        return text;
    }
}
