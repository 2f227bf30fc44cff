/*
 * Builds one list row of the main window as a code-made control tree: a rounded border wrapping a
 * full-width button whose content stacks a title/side-note header above a hint line. All bindings
 * use relative paths, so they resolve against whatever DataContext the row inherits. The method
 * keeps no state and returns a new tree on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a hoverable info row: a full-width button showing a title, a dimmed
    /// side note and an optional wrapped hint line.
    /// </summary>
    private static Control BuildInfoRow()
    {
        var row = new Border();
        row.Classes.Add("hoverable-row");
        // The "editing" class is added and removed as IsEditing changes, so styles can highlight
        // the row while it is edited.
        row.BindClass("editing", new Binding("IsEditing"), null);
        row.Padding = new Thickness(0, 1, 0, 1);
        row.Margin = new Thickness(0, 1, 0, 1);
        row.CornerRadius = new CornerRadius(3);

        var button = new Button();
        row.Child = button;
        button.Classes.Add("row-info");
        button.Bind(Button.CommandProperty, new Binding("ShowDetailsCommand"));
        // Stretching makes the whole row width clickable for ShowDetailsCommand.
        button.HorizontalAlignment = HorizontalAlignment.Stretch;

        var content = new StackPanel { Spacing = 1 };
        button.Content = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(header);

        var title = new TextBlock();
        header.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.VerticalAlignment = VerticalAlignment.Center;

        var subtitle = new TextBlock();
        header.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        // Opacity follows the AppHintTextOpacity resource and updates whenever that resource
        // changes.
        subtitle.Bind(Visual.OpacityProperty, subtitle.GetResourceObservable("AppHintTextOpacity"));
        subtitle.FontSize = 11;
        subtitle.VerticalAlignment = VerticalAlignment.Center;

        var description = new TextBlock();
        content.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // When HasDescription is false the hint is hidden and takes no layout space.
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        description.Bind(Visual.OpacityProperty, description.GetResourceObservable("AppHintTextOpacity"));
        description.FontSize = 11;
        description.TextWrapping = TextWrapping.Wrap;

        return row;
    }
}
