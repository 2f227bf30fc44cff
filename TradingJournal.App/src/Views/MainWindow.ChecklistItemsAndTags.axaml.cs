/*
 * Builds checklist item rows and a tag section in code, not markup, with every shown value coming
 * from bindings resolved against the DataContext each control inherits. BuildChecklistItemRow
 * places five controls in a five-column grid and hands the three buttons to CreateRowButton, which
 * puts a button in a column and binds its Command by path. BuildTagsSection stacks a header, an
 * empty-list hint and an ItemsControl whose items each get a row from BuildTagListItem. Each call
 * makes new controls and shares no state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    private static Control BuildChecklistItemRow()
    {
        // Only column 1 is star-sized, so the title stretches while the checkbox and the three
        // buttons keep their natural width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var required = new CheckBox
        {
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(required, 0);
        required.Bind(CheckBox.IsCheckedProperty, new Binding("IsRequired"));
        ToolTip.SetTip(required, Strings.LabelChecklistRequired);
        row.Children.Add(required);

        var title = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        // With LostFocus, Title is written back once when the box loses focus, not on every
        // keystroke.
        title.Bind(TextBox.TextProperty, new Binding("Title")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        });
        row.Children.Add(title);

        // Columns 2, 3 and 4 put the buttons right of the title, so the passed column must fit the
        // grid's five definitions.
        var moveUp = CreateRowButton("↑", 2, "MoveUpCommand", Strings.TooltipMoveChecklistItemUp, new Thickness(6, 0, 0, 0));
        moveUp.Bind(Button.IsEnabledProperty, new Binding("CanMoveUp"));
        row.Children.Add(moveUp);

        var moveDown = CreateRowButton("↓", 3, "MoveDownCommand", Strings.TooltipMoveChecklistItemDown, new Thickness(4, 0, 0, 0));
        moveDown.Bind(Button.IsEnabledProperty, new Binding("CanMoveDown"));
        row.Children.Add(moveDown);

        var archive = CreateRowButton("✕", 4, "ArchiveCommand", Strings.TooltipArchiveChecklistItem, new Thickness(4, 0, 0, 0));
        row.Children.Add(archive);

        return row;
    }

    private static Button CreateRowButton(string content, int column, string commandPath, string tooltip, Thickness margin)
    {
        var button = new Button
        {
            Content = content,
            MinHeight = 0,
            Padding = new Thickness(8, 2),
            Margin = margin
        };
        Grid.SetColumn(button, column);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    private static Control BuildTagsSection()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

        var header = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 3)
        };
        header.Bind(TextBlock.TextProperty, new Binding("TagsHeader"));
        // A resource observable rather than a one-time lookup keeps the brush in step if the
        // resource changes later.
        header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("AppAccentTextBrush"));
        panel.Children.Add(header);

        var noTags = new TextBlock
        {
            Text = Strings.LabelNoTagsYet,
            FontSize = 11
        };
        noTags.Bind(TextBlock.OpacityProperty, noTags.GetResourceObservable("AppPlaceholderTextOpacity"));
        // The hint shows only while HasNoTags is true.
        noTags.Bind(TextBlock.IsVisibleProperty, new Binding("HasNoTags"));
        panel.Children.Add(noTags);

        var tags = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TagListItemViewModel>((_, _) => EditableRowTemplate.Build())
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        panel.Children.Add(tags);

        return panel;
    }
}
