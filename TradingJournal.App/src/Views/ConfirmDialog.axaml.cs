/*
 * Closes the window with the view model's IsConfirmed value as the dialog result when the view
 * model raises CloseRequested. The subscription moves to each new data context, so a replaced view
 * model can no longer close the window.
 */
using Avalonia.Controls;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class ConfirmDialog : Window
{
    private ConfirmDialogViewModel? _viewModel;

    public ConfirmDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;

        _viewModel = DataContext as ConfirmDialogViewModel;

        if (_viewModel != null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        Close(_viewModel?.IsConfirmed ?? false);
    }
}
