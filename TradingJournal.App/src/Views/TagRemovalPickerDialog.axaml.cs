/*
 * Closes the dialog when its view model raises CloseRequested, returning the selected tag ids if
 * the user confirmed and an empty list otherwise; the subscription follows whatever view model is
 * the current DataContext.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Code-behind for <see cref="TagRemovalPickerDialog"/>. Wires the window's
/// own close command to the view model's <see cref="TagRemovalPickerViewModel.CloseRequested"/>
/// event so the VM stays free of window dependencies.
/// </summary>
public partial class TagRemovalPickerDialog : Window
{
    /// <summary>
    /// Remembers the view model currently subscribed to, so the handler can be detached when
    /// DataContext changes.
    /// </summary>
    private TagRemovalPickerViewModel? _viewModel;

    public TagRemovalPickerDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaches from the previous view model first, so a replaced view model can no longer
        // close this window.
        if (_viewModel is not null)
            _viewModel.CloseRequested -= OnCloseRequested;

        // A DataContext of any other type gives null here, leaving no subscription.
        _viewModel = DataContext as TagRemovalPickerViewModel;

        if (_viewModel is not null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    /// <summary>
    /// Closes the window with the selected ids if the user confirmed, or an
    /// empty result on cancel.
    /// </summary>
    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        // Typed as IReadOnlyList<int> so the ternary has a shared reference
        // type.
        IReadOnlyList<int> result = _viewModel is { IsConfirmed: true }
            ? _viewModel.SelectedTagIds
            : System.Array.Empty<int>();

        // The result becomes the value awaited by the ShowDialog caller.
        Close(result);
    }
}
