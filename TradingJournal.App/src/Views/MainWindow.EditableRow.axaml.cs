/*
 * Builds the control tree for one list row: a Border around a stretched Button whose content
 * stacks a title and a smaller, dimmed hint. The bindings are relative paths, so the row's
 * DataContext must expose IsEditing, SelectCommand, Title and Subtitle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    private static class EditableRowTemplate
    {
        public static Control Build()
        {
            var row = new Border();
            row.Classes.Add("hoverable-row");
            // The "editing" class is present while IsEditing is true and absent otherwise, so
            // styles can highlight the row.
            row.BindClass("editing", new Binding("IsEditing"), null!);
            row.Padding = new Thickness(0d, 5d, 0d, 5d);
            row.Margin = new Thickness(0d, 3d, 0d, 3d);
            row.CornerRadius = new CornerRadius(3d, 3d, 3d, 3d);

            var button = new Button();
            row.Child = button;
            button.Classes.Add("row-info");
            button[!Button.CommandProperty] = new Binding("SelectCommand");
            // Stretching makes the whole row width clickable.
            button.HorizontalAlignment = HorizontalAlignment.Stretch;

            var content = new StackPanel();
            button.Content = content;
            content.Spacing = 2d;

            var title = new TextBlock();
            content.Children.Add(title);
            title[!TextBlock.TextProperty] = new Binding("Title");

            var hint = new TextBlock();
            content.Children.Add(hint);
            hint[!TextBlock.TextProperty] = new Binding("Subtitle");
            // A dynamic resource reference makes the opacity follow runtime changes to
            // AppHintTextOpacity.
            hint[!Visual.OpacityProperty] = new DynamicResourceExtension("AppHintTextOpacity");
            hint.FontSize = 11d;

            return row;
        }
    }
}
