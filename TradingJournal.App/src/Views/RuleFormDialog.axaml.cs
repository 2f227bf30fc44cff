/*
 * Closes the dialog when the bound RulesViewModel raises CloseRequested, moving that subscription
 * to each new DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class RuleFormDialog : Window
{
    private RulesViewModel? _viewModel;

    public RuleFormDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching from the previous view model first stops it from closing this window; a
        // non-RulesViewModel DataContext leaves no subscription.
        if (_viewModel is not null)
            _viewModel.CloseRequested -= OnCloseRequested;
        _viewModel = DataContext as RulesViewModel;
        if (_viewModel is not null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, System.EventArgs e) => Close();
}
