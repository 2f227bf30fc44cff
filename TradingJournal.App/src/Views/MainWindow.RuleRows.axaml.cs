/*
 * Builds the row template for the discipline rules list in code rather than markup. Each row is a
 * fixed-height border holding a five-column grid. A button spans the first three columns, shows
 * the name, category and severity, and runs the item's edit command. An active checkbox and an
 * icon delete button follow it. Every binding resolves against the row's data context, except the
 * grid's enabled state, which is read from the hosting window's view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Path markup for the delete icon, turned into a geometry by Geometry.Parse; its coordinates
    /// are laid out on the 20 by 20 canvas built below.
    /// </summary>
    private const string DeleteGlyph =
        "M8.5 4h3a1.5 1.5 0 0 0-3 0Zm-1 0a2.5 2.5 0 0 1 5 0h5a.5.5 0 0 1 0 1h-1.054l-1.194 10.344A3 3 0 0 1 12.272 18H7.728a3 3 0 0 1-2.98-2.656L3.554 5H2.5a.5.5 0 0 1 0-1h5Zm1.5 3.5a.5.5 0 0 0-1 0v6a.5.5 0 0 0 1 0v-6Zm3 0a.5.5 0 0 0-1 0v6a.5.5 0 0 0 1 0v-6Z";

    /// <summary>
    /// Row of the discipline rules list: name, category, severity,
    /// an active toggle and a delete button.
    /// </summary>
    public static IDataTemplate RuleRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildRuleRow(), true);

    /// <summary>
    /// The template ignores its data argument and builds the same tree every time. Passing true to
    /// FuncDataTemplate lets a built row be reused for another item, which works because every
    /// value shown comes through bindings.
    /// </summary>
    private static Control BuildRuleRow()
    {
        var row = new Border
        {
            Height = 24,
            Padding = new Thickness(0, 1, 0, 1),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(3),
        };
        row.Classes.Add("hoverable-row");
        // Adds the editing class while the item's IsEditing is true, so styles can mark the row
        // being edited.
        row.BindClass("editing", new Binding("IsBeingEdited"), null);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,170,120,90,60"),
        };
        // Disabling the grid disables every control in the row, so without write access the rule
        // cannot be edited, toggled or deleted, whatever IsBusy says.
        grid[!InputElement.IsEnabledProperty] = new Binding("DataContext.CanWriteJournal")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        };
        row.Child = grid;

        // Info area: opens the rule for editing
        var info = new Button();
        Grid.SetColumn(info, 0);
        Grid.SetColumnSpan(info, 3);
        info.Classes.Add("row-info");
        info[!Button.CommandProperty] = new Binding("EditCommand");
        info[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");

        // Repeats the outer widths *, 170 and 120 so the three texts line up with the columns the
        // button spans.
        var infoGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,170,120"),
        };
        info.Content = infoGrid;

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 0);
        name[!TextBlock.TextProperty] = new Binding("Name");
        infoGrid.Children.Add(name);

        var category = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(category, 1);
        category[!TextBlock.TextProperty] = new Binding("TypeLabel");
        // Opacity follows the AppHintTextOpacity resource through an observable, so it updates
        // whenever that resource changes.
        category.Bind(Visual.OpacityProperty, category.GetResourceObservable("AppHintTextOpacity"));
        infoGrid.Children.Add(category);

        var severity = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(severity, 2);
        severity[!TextBlock.TextProperty] = new Binding("Severity")
        {
            Converter = DisplayLabels.SeverityConverter,
        };
        severity.Bind(Visual.OpacityProperty, severity.GetResourceObservable("AppHintTextOpacity"));
        infoGrid.Children.Add(severity);

        grid.Children.Add(info);

        // Active toggle
        var active = new CheckBox
        {
            MinHeight = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, -4, 0, 0),
        };
        // The -4 top margin lifts the checkbox 4 pixels within the 22 pixels of content height
        // left by the row's 24-pixel height and 1-pixel top and bottom padding.
        Grid.SetColumn(active, 3);
        active[!CheckBox.IsCheckedProperty] = new Binding("IsEnabled");
        active[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        grid.Children.Add(active);

        // Delete button
        var delete = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(delete, 4);
        delete.Classes.Add("icon-action");
        delete[!Button.CommandProperty] = new Binding("DeleteCommand");
        delete[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        ToolTip.SetTip(delete, Strings.ActionDeleteRule);

        var icon = new Path { Data = Geometry.Parse(DeleteGlyph) };
        icon.Bind(Shape.FillProperty, icon.GetResourceObservable("AppIconBrush"));

        // The 17 by 17 Viewbox scales this 20-unit canvas by 0.85, so a glyph point at 20,20 lands
        // at 17,17.
        var canvas = new Canvas { Width = 20, Height = 20 };
        canvas.Children.Add(icon);

        delete.Content = new Viewbox
        {
            Width = 17,
            Height = 17,
            Child = canvas,
        };
        grid.Children.Add(delete);

        return row;
    }
}
