/*
 * Builds the dialog's pieces in code: a calendar icon shape, item templates for text lists, a
 * wrapping check box and a tag row of chips. Every binding here names only a path, so each control
 * reads from whatever data item its container supplies as DataContext. The tag row lists the
 * category name, then a wrapping list of chips, one per TagChipViewModel. Each chip takes its
 * brushes from theme resources and carries a remove button wired to its own item's command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views
{
    public partial class TradeEntryDialog : Avalonia.Controls.Window
    {
        private static Geometry CreateCalendarIconGeometry()
        {
            // Draws a frame from 1.5,2.5 to 10.5,10.5 with a header line at y 5 and two ticks at x
            // 4 and 8 rising to y 1.
            return StreamGeometry.Parse("M1.5,2.5 H10.5 V10.5 H1.5 Z M1.5,5 H10.5 M4,1 V3.5 M8,1 V3.5");
        }

        private static Control CreateNameItem()
        {
            return CreateBoundTextBlock("Name");
        }

        private static Control CreateDisplayNameItem()
        {
            return CreateBoundTextBlock("DisplayName");
        }

        private static Control CreateLabelItem()
        {
            return CreateBoundTextBlock("Label");
        }

        /// <summary>
        /// With no Source, the binding resolves against DataContext, so one helper serves every
        /// item template that shows a single text property.
        /// </summary>
        private static TextBlock CreateBoundTextBlock(string path)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            return textBlock;
        }

        private static Control CreateCheckItem()
        {
            var checkBox = new CheckBox();
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));

            // Content is a TextBlock rather than a bare string so that wrapping can be set for
            // long option text.
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            checkBox.Content = text;

            return checkBox;
        }

        private static Control CreateTagRow()
        {
            var row = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The whole row, label and chips together, hides when the row's data reports IsVisible
            // false.
            row.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

            var label = new TextBlock
            {
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Docking the label left makes the tag list, added last, fill the remaining width,
            // which is where the WrapPanel breaks its lines.
            DockPanel.SetDock(label, Dock.Left);
            label.Bind(TextBlock.TextProperty, new Binding("Group.Name"));
            label.Classes.Add("label");
            row.Children.Add(label);

            var tags = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                ItemTemplate = new FuncDataTemplate<TagChipViewModel>((_, _) => CreateTagChip())
            };
            tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedChips"));
            row.Children.Add(tags);

            return row;
        }

        private static Control CreateTagChip()
        {
            var chip = new Border
            {
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1)
            };
            // Resource observables follow the chip's place in the tree, so the brushes change
            // along with the theme.
            chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("AppTagChipBorderBrush"));
            chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("AppTagChipBackgroundBrush"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            chip.Child = content;

            var name = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            content.Children.Add(name);

            var remove = new Button
            {
                Content = "×",
                Padding = new Thickness(2, 0, 2, 0),
                FontSize = 10,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Each chip invokes the command on its own tag item, so removal logic lives in the
            // view model, not here.
            remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            content.Children.Add(remove);

            return chip;
        }
    }
}
