/*
 * Code-behind for the licence key dialog: it puts keyboard focus in the key field once the window
 * opens and turns the view model's close and restart requests into window actions. The view model
 * is found through DataContext, and handlers are rewired on every change.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class LicenseKeyDialog : Window
{
    private LicenseKeyDialogViewModel? _viewModel;

    public LicenseKeyDialog()
    {
        InitializeComponent();

        // Click empty dialog chrome or the outer background to clear any ambient selection.
        SelectableLine.ClearSelectionOnClickAway(this);

        DataContextChanged += OnDataContextChanged;
        Opened += (_, _) => KeyInput.Focus();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the replaced view model stops it from closing or restarting this window
        // later; a null DataContext leaves no handlers attached.
        if (_viewModel != null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
            _viewModel.RestartRequested -= OnRestartRequested;
        }

        _viewModel = DataContext as LicenseKeyDialogViewModel;

        if (_viewModel != null)
        {
            _viewModel.CloseRequested += OnCloseRequested;
            _viewModel.RestartRequested += OnRestartRequested;
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    private void OnRestartRequested(object? sender, EventArgs e)
    {
        Close();
        AppRestart.Restart();
    }
}
