/*
 * Lets the view model close this window through its CloseRequested event and runs a release's
 * DownloadCommand when its download text is left-clicked.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class UpdateAvailableDialog : Window
{
    private UpdateAvailableDialogViewModel? _viewModel;

    public UpdateAvailableDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model first, so a replaced DataContext can no longer close
        // this window.
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;

        _viewModel = DataContext as UpdateAvailableDialogViewModel;
        if (_viewModel != null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        Close();
    }

    private void Download_PointerReleased(object? sender, PointerReleasedEventArgs args)
    {
        // PointerReleased fires for every button, so only a left-button press counts as a click.
        if (args.InitialPressMouseButton != MouseButton.Left)
            return;
        // The sender's DataContext is the templated release item; any other context is ignored.
        if (sender is Control {DataContext: UpdateReleaseViewModel vm})
            vm.DownloadCommand.Execute(null);
    }
}
