/*
 * Closes the window when the bound view model raises CloseRequested, returning whether it was
 * confirmed, and focuses the name box once the window opens.
 */
using Avalonia.Controls;

namespace TradingJournal.App.Views;

/// <summary>
/// Lightweight modal dialog for creating a new strategy.
/// </summary>
public partial class StrategyFormDialog : Window
{
    private ViewModels.StrategyFormDialogViewModel? _viewModel;

    public StrategyFormDialog()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
        this.Opened += (_, _) => this.FindControl<TextBox>("NameInput")?.Focus();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribing the previous view model stops a replaced DataContext from closing this
        // window.
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;

        this._viewModel = DataContext as ViewModels.StrategyFormDialogViewModel;

        if (_viewModel != null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // The result is true only when IsConfirmed is true; a null view model yields false.
        Close(_viewModel?.IsConfirmed == true);
    }
}
