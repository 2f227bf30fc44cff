/*
 * Closes the window when its view model raises CloseRequested and hands back that view model's
 * Outcome as the dialog result, moving the subscription whenever DataContext changes.
 */
using Avalonia.Controls;

namespace TradingJournal.App.Views;

public partial class AccountCopyDialog : Window
{
    private ViewModels.AccountCopyDialogViewModel? _viewModel;

    public AccountCopyDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unsubscribing from the old view model first stops a replaced DataContext from still
        // closing this window.
        if (_viewModel != null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
        }

        _viewModel = DataContext as ViewModels.AccountCopyDialogViewModel;

        if (_viewModel != null)
        {
            _viewModel.CloseRequested += OnCloseRequested;
        }
    }

    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        Close(_viewModel?.Outcome);
    }
}
