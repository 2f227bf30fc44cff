/*
 * Code-behind for the column layout window. It tracks whichever ColumnLayoutViewModel is the
 * DataContext and closes with that model's IsConfirmed as the result when it raises
 * CloseRequested. It also turns drags on a row's handle into MoveRowTo calls, wrapped in
 * BeginQuietChanges and EndQuietChanges.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class ColumnLayoutDialog : Window
{
    private ColumnLayoutViewModel? _viewModel;
    /// <summary>
    /// Row being dragged; non-null only between a left-button press on a handle and the release.
    /// </summary>
    private ColumnLayoutRowViewModel? _dragging;

    public ColumnLayoutDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhooking the previous model first keeps a replaced DataContext from closing this
        // window.
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;

        _viewModel = DataContext as ColumnLayoutViewModel;

        if (_viewModel != null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        // A missing or unconfirmed model closes with false.
        Close(_viewModel?.IsConfirmed == true);
    }

    private void DragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control handle || handle.DataContext is not ColumnLayoutRowViewModel row || _viewModel == null)
            return;
        if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
            return;

        _dragging = row;
        _viewModel.SelectedRow = row;
        _viewModel.BeginQuietChanges();
        // Captures to ColumnList because the move and release handlers are wired on the list, not
        // the handle.
        e.Pointer.Capture(ColumnList);
        e.Handled = true;
    }

    private void DragHandle_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragging == null || _viewModel == null)
            return;

        var y = e.GetPosition(ColumnList).Y;
        var target = RowIndexAt(y);
        // A result of -1 means no row is under the pointer, so the dragged row stays put.
        if (target >= 0)
            _viewModel.MoveRowTo(_dragging, target);
    }

    private void DragHandle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragging == null)
            return;
        _dragging = null;
        e.Pointer.Capture(null);
        _viewModel?.EndQuietChanges();
    }

    private int RowIndexAt(double y)
    {
        for (var i = 0; i < ColumnList.ItemCount; i++)
        {
            var container = ColumnList.ContainerFromIndex(i);
            // Rows without a realized container are skipped.
            if (container == null)
                continue;
            var pos = container.TranslatePoint(new Avalonia.Point(0, 0), ColumnList);
            if (pos == null)
                continue;
            // The top edge is inclusive and the bottom exclusive, so a y on a shared border maps
            // to the lower row.
            if (y >= pos.Value.Y && y < pos.Value.Y + container.Bounds.Height)
                return i;
        }

        return -1;
    }
}
