/*
 * Builds the rows of the checklist and violation tables. Each row is a Grid of auto-width columns
 * tagged with shared size groups, plus one trailing star column. The columns hold TextBlocks whose
 * Text binds to a property of the row's data context, and the Grid is wrapped in a fixed-height
 * Border styled as "hoverable-row". Within a shared size scope, rows using the same group names
 * size each column to its widest cell, keeping columns aligned from row to row.
 */
using System;
using TradingJournal.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Threading;

namespace TradingJournal.App.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildChecklistBriefRow()
        {
            // All four checklist groups are declared though only two cells are filled, so the
            // empty Complete and Share columns still take their shared width and this row lines up
            // with full checklist rows.
            var grid = CreateRowGrid("ChecklistName", "ChecklistTrades", "ChecklistComplete", "ChecklistShare");
            grid.Children.Add(CreateCell(0, "Name", rightAligned: false, trailingGap: true));
            grid.Children.Add(CreateCell(1, "Trades", rightAligned: true, trailingGap: true));
            return CreateRowBorder(grid);
        }

        private static Control BuildChecklistRow()
        {
            var grid = CreateRowGrid("ChecklistName", "ChecklistTrades", "ChecklistComplete", "ChecklistShare");
            grid.Children.Add(CreateCell(0, "Name", rightAligned: false, trailingGap: true));
            grid.Children.Add(CreateCell(1, "Trades", rightAligned: true, trailingGap: true));
            grid.Children.Add(CreateCell(2, "Complete", rightAligned: true, trailingGap: true));
            grid.Children.Add(CreateCell(3, "Share", rightAligned: true, trailingGap: false));
            return CreateRowBorder(grid);
        }

        private static Control BuildViolationRow()
        {
            var grid = CreateRowGrid("ViolationRule", "ViolationLevel", "ViolationCount");

            var severity = CreateCell(0, "Severity", rightAligned: false, trailingGap: true, DisplayLabels.SeverityConverter);
            // Spanning columns 0 and 1 lets the severity text use the ViolationRule and
            // ViolationLevel widths together, leaving Count in column 2.
            Grid.SetColumnSpan(severity, 2);
            grid.Children.Add(severity);

            grid.Children.Add(CreateCell(2, "Count", rightAligned: true, trailingGap: false));
            return CreateRowBorder(grid);
        }

        private static Border CreateRowBorder(Control child)
        {
            var border = new Border
            {
                Height = 24,
                Padding = new Thickness(0, 1, 0, 1),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(3),
                Child = child
            };
            border.Classes.Add("hoverable-row");
            return border;
        }

        private static Grid CreateRowGrid(params string[] sharedSizeGroups)
        {
            var grid = new Grid();
            foreach (var group in sharedSizeGroups)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = group });
            }
            // The final star column absorbs leftover width, so the auto columns stay packed at the
            // left instead of stretching.
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            return grid;
        }

        private static TextBlock CreateCell(int column, string path, bool rightAligned, bool trailingGap, IValueConverter converter = null)
        {
            var textBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textBlock, column);
            if (trailingGap)
            {
                // The 28-unit right margin spaces this cell from the next column; each row's last
                // cell passes false so no gap trails it.
                textBlock.Margin = new Thickness(0, 0, 28, 0);
            }
            if (rightAligned)
            {
                textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            }

            // The path resolves against the row's DataContext, and an optional converter
            // transforms the bound value before it reaches Text.
            var binding = new Binding(path);
            if (converter != null)
            {
                binding.Converter = converter;
            }
            textBlock.Bind(TextBlock.TextProperty, binding);
            return textBlock;
        }
    }
}
