/*
 * Wires a file-import step view to its view model and sizes the preview table's columns. When the
 * DataContext changes, the view detaches its handlers from the old view model and attaches them to
 * the new one. It listens for browse and help requests and for changes to the preview columns.
 * Each time the columns change, the table columns are rebuilt from the current headers and rows.
 * Every column's width is measured from its header and cell text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using TradingJournal.App.Resources;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class ImportFileStepView : UserControl
{
    /// <summary>
    /// Kept so the handlers can be detached from this instance when the DataContext is replaced.
    /// </summary>
    private FileStepViewModel? _viewModel;

    /// <summary>
    /// This must match the FontFamily on PreviewTable in the markup, or the measured widths will
    /// not fit the rendered text.
    /// </summary>
    private static readonly FontFamily PreviewFontFamily = new("Consolas,Courier New,monospace");

    private const double PreviewColumnMinWidth = 50;
    private const double PreviewColumnMaxWidth = 130;
    private const double PreviewColumnPadding = 16;
    private const double PreviewFontSize = 11;

    public ImportFileStepView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Without detaching, an earlier view model could still open pickers or rebuild this view's
        // columns.
        if (_viewModel is not null)
        {
            _viewModel.BrowseFileRequested -= OnBrowse;
            _viewModel.HelpRequested -= OnHelp;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as FileStepViewModel;

        if (_viewModel is not null)
        {
            _viewModel.BrowseFileRequested += OnBrowse;
            _viewModel.HelpRequested += OnHelp;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Builds the columns right away, because the new view model may already hold columns
            // and no change event would follow.
            RebuildPreviewColumns(_viewModel.PreviewColumns);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to PreviewColumns triggers a rebuild, so a change to PreviewRows alone
        // keeps the current widths.
        if (e.PropertyName == nameof(FileStepViewModel.PreviewColumns))
            RebuildPreviewColumns(_viewModel!.PreviewColumns);
    }

    private void RebuildPreviewColumns(IReadOnlyList<string> headers)
    {
        PreviewTable.Columns.Clear();

        // With no view model, widths come from the headers alone.
        var previewRows = _viewModel?.PreviewRows ?? Array.Empty<string[]>();
        for (int c = 0; c < headers.Count; c++)
        {
            var columnIndex = c;
            // A row shorter than the header count is measured as an empty cell in its missing
            // positions.
            var columnValues = previewRows.Select(row => columnIndex < row.Length ? row[columnIndex] : string.Empty);
            var width = MeasureColumnWidth(headers[c], columnValues);

            // Each column binds by position to the row's string array, so header order must match
            // cell order.
            PreviewTable.Columns.Add(new TableViewColumn
            {
                Header = headers[c],
                Binding = new Avalonia.Data.Binding($"[{c}]"),
                Width = new Avalonia.Controls.GridLength(width)
            });
        }
    }

    private static double MeasureColumnWidth(string header, IEnumerable<string> values)
    {
        var typeface = new Typeface(PreviewFontFamily);

        double Measure(string text)
        {
            using var layout = new TextLayout(
                text,
                typeface,
                PreviewFontSize,
                null,
                TextAlignment.Left,
                TextWrapping.NoWrap,
                null,
                null,
                Avalonia.Media.FlowDirection.LeftToRight,
                double.PositiveInfinity,
                double.PositiveInfinity);
            return layout.Width;
        }

        var widest = Measure(header);
        foreach (var value in values)
        {
            var w = Measure(value);
            if (w > widest) widest = w;
        }

        // The padded width is clamped to the range 50 to 130. For example, a 100 text width gives
        // 116, a 200 width gives 130, and a 20 width gives 50.
        return Math.Clamp(widest + PreviewColumnPadding, PreviewColumnMinWidth, PreviewColumnMaxWidth);
    }

    private async void OnBrowse(object? sender, EventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.DialogTitleSelectCsvFile,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Strings.FilePickerCsvFiles)
                {
                    Patterns = new[] { "*.csv", "*.txt" }
                },
                new FilePickerFileType(Strings.FilePickerAllFiles)
                {
                    Patterns = new[] { "*.*" }
                }
            }
        });

        if (files.Count > 0)
        {
            // A file that has no local path is ignored, so LoadFile never receives null.
            var path = files[0].TryGetLocalPath();
            if (path is not null)
                _viewModel?.LoadFile(path);
        }
    }

    private void OnHelp(object? sender, EventArgs e)
    {
        // Help opens only when the view is hosted in a Window. The dialog is modal to that window
        // and is not awaited.
        if (TopLevel.GetTopLevel(this) is Window window)
            new ExportHelpDialog().ShowDialog(window);
    }
}
