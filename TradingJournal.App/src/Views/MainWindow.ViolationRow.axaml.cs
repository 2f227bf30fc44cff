/*
 * Builds the row for the rule-violation list in code: a rounded, fixed-height border around a
 * four-column grid of text blocks bound to the row's data context. The row is returned unattached,
 * so its user must give it a data context with Rule, Severity and Count.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ScottPlot;
using SkiaSharp;
using TradingJournal.Core.Journal;
using TradingJournal.Data;
using TradingJournal.App.Services;
using TradingJournal.App.ViewModels;
using Grid = Avalonia.Controls.Grid;

namespace TradingJournal.App.Views;

public partial class MainWindow : Window
{
    /// <summary>NBSP literal used everywhere we append " " separators — kept here so
    /// a copy-paste between VS Code / Rider / GitHub doesn't accidentally collapse
    /// it into a normal space and produce "MNQ SHORT" instead of "MNQ<nbsp>SHORT".</summary>
    private const string Nbsp = "\u00A0";

    /// <summary>Row of the rule-violation list: rule, severity label and count in
    /// auto-sized columns shared across all rows.</summary>
    private static Control BuildViolationRow()
    {
        // A height of 24 minus 1 px of padding at top and bottom leaves 22 px, in which each text
        // block is centred.
        var row = new Border
        {
            Height = 24,
            Padding = new Thickness(0, 1, 0, 1),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(3),
        };
        // A style selector can target this class; the row sets no background of its own.
        row.Classes.Add("hoverable-row");

        var grid = new Grid();
        // Auto columns in the same group take the widest cell across rows only under an ancestor
        // with Grid.IsSharedSizeScope set; otherwise each row sizes its own.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "ViolationRule" });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "ViolationLevel" });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "ViolationCount" });
        // The star column takes the leftover width, so the three auto columns stay packed to the
        // left.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Child = grid;

        var rule = new TextBlock
        {
            Margin = new Thickness(0, 0, 28, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Grid.SetColumn(rule, 0);
        // These bindings name no source, so they resolve against the inherited DataContext.
        rule.Bind(TextBlock.TextProperty, new Binding("Rule"));
        grid.Children.Add(rule);

        var level = new TextBlock
        {
            Margin = new Thickness(0, 0, 28, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Grid.SetColumn(level, 1);
        level.Bind(TextBlock.TextProperty, new Binding("Severity") { Converter = DisplayLabels.SeverityConverter });
        grid.Children.Add(level);

        // Right alignment lines up counts such as 7 and 12 by their last digit.
        var count = new TextBlock
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        grid.Children.Add(count);

        return row;
    }
}
