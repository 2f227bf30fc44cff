/*
 * Code-behind for the device confirmation window that follows DataContext changes so the window
 * closes when the current DeviceConfirmationDialogViewModel raises CloseRequested.
 */
using TradingJournal.App.ViewModels;
using Avalonia.Controls;

namespace TradingJournal.App.Views;

public partial class DeviceConfirmationDialog : Window
{
    private DeviceConfirmationDialogViewModel? _viewModel;

    public DeviceConfirmationDialog()
    {
        InitializeComponent();
        SelectableLine.ClearSelectionOnClickAway(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching first stops a replaced view model from still closing this window.
        if (_viewModel is not null)
            _viewModel.CloseRequested -= OnCloseRequested;

        // A DataContext of any other type leaves the window subscribed to nothing.
        _viewModel = DataContext as DeviceConfirmationDialogViewModel;
        if (_viewModel is not null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        Close();
    }
}
