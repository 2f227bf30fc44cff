/*
 * Builds, in code, the two list row templates the main window uses: a name with a check box for
 * selectable items, and a six-column import history entry with a rollback button. Each template
 * builds fresh controls for every item and binds them to properties of that item's DataContext.
 * Write-access bindings instead climb to the enclosing Window and read its DataContext, so every row
 * goes inert while the journal cannot be written.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resource key for the dimmed opacity of secondary text; it is read through
    /// GetResourceObservable, so rows follow any later change to the resource.
    /// </summary>
    private const string SecondaryValueOpacityKey = "AppSecondaryValueOpacity";

    /// <summary>
    /// Typed on object, so the template accepts any item; the builder ignores the item and relies
    /// on bindings resolving against the DataContext the host assigns.
    /// </summary>
    public static readonly IDataTemplate SelectableItemRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildSelectableItemRow());

    public static readonly IDataTemplate ImportBatchHistoryRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildImportBatchHistoryRow());

    /// <summary>
    /// Resolves against the nearest ancestor Window rather than the row's own DataContext, so an
    /// item row can react to window-level state such as CanWriteJournal.
    /// </summary>
    private static Binding CreateCanWriteJournalBinding() =>
        new Binding("DataContext.CanWriteJournal")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };

    private static Control BuildSelectableItemRow()
    {
        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var selectedCheckBox = new CheckBox
        {
            MinHeight = 0,
            Padding = new Thickness(0, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, -4, 0, 0)
        };
        Grid.SetColumn(selectedCheckBox, 1);
        selectedCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // The leading "!" negates the bound value, so a locked item shows its state but cannot be
        // toggled.
        selectedCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsLocked"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90")
        };
        // Disabling the grid also disables its children, so the check box is usable only when the
        // journal can be written and the item is not locked.
        grid.Bind(InputElement.IsEnabledProperty, CreateCanWriteJournalBinding());
        grid.Children.Add(nameText);
        grid.Children.Add(selectedCheckBox);

        var border = new Border
        {
            Height = 24,
            Padding = new Thickness(0, 1, 0, 1),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(3, 3, 3, 3),
            Child = grid
        };
        // The style class lets window styles target these rows, for example to add a hover
        // background.
        border.Classes.Add("hoverable-row");
        return border;
    }

    private static Control BuildImportBatchHistoryRow()
    {
        var fileNameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Long file names are trimmed with an ellipsis at the 200-pixel column edge.
        Grid.SetColumn(fileNameText, 0);
        fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));

        var importedAtText = new TextBlock();
        Grid.SetColumn(importedAtText, 1);
        importedAtText.Bind(TextBlock.TextProperty, new Binding("ImportedAtText"));
        importedAtText.Bind(Visual.OpacityProperty, importedAtText.GetResourceObservable(SecondaryValueOpacityKey));

        var tradeCountText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(tradeCountText, 2);
        tradeCountText.Bind(TextBlock.TextProperty, new Binding("TradeCount"));

        var warningsCountText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(warningsCountText, 3);
        warningsCountText.Bind(TextBlock.TextProperty, new Binding("WarningsCount"));

        var statusText = new TextBlock();
        Grid.SetColumn(statusText, 4);
        // The converter turns the raw Status value into its display label.
        statusText.Bind(TextBlock.TextProperty, new Binding("Status")
        {
            Converter = DisplayLabels.BatchStatusConverter
        });
        statusText.Bind(Visual.OpacityProperty, statusText.GetResourceObservable(SecondaryValueOpacityKey));

        var rollbackButton = new Button
        {
            Content = Strings.ActionRollback,
            Padding = new Thickness(6, 2, 6, 2),
            FontSize = 11
        };
        Grid.SetColumn(rollbackButton, 5);
        rollbackButton.Bind(Button.CommandProperty, new Binding("RollbackCommand"));
        // Rows whose batch cannot be rolled back hide the button entirely, while rows that can
        // show it disabled while the journal cannot be written.
        rollbackButton.Bind(Visual.IsVisibleProperty, new Binding("CanRollback"));
        rollbackButton.Bind(InputElement.IsEnabledProperty, CreateCanWriteJournalBinding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,120,80,80,80,100"),
            Margin = new Thickness(0, 4, 0, 4)
        };
        grid.Children.Add(fileNameText);
        grid.Children.Add(importedAtText);
        grid.Children.Add(tradeCountText);
        grid.Children.Add(warningsCountText);
        grid.Children.Add(statusText);
        grid.Children.Add(rollbackButton);
        return grid;
    }
}
