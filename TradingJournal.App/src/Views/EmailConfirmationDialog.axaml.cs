/*
 * Code-behind that tracks whichever view model is the data context, closes the window when that
 * model raises CloseRequested, and passes a left-click release on the no-access line to its
 * command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Email-confirmation modal. Visual shape (top to bottom):
///   Reason line
///   Mail / spam / expiry / pause lines
///   Semi-bold outcome line
///   Underlined mailto support link
///   Access line
///   [Send again / Request confirmed / Cancel] or
///   [no-access link ... Close, plus a duplicate Send again to its left]
/// </summary>
public partial class EmailConfirmationDialog : Window
{
    private EmailConfirmationDialogViewModel? _viewModel;

    public EmailConfirmationDialog()
    {
        InitializeComponent();
        // Outside-click deselect - same blank-space rule as the other windows.
        SelectableLine.ClearSelectionOnClickAway(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhooking the old model first means a replaced data context can no longer close this
        // window or stay subscribed twice.
        if (_viewModel != null)
            _viewModel.CloseRequested -= OnCloseRequested;

        // Any other data context type leaves _viewModel null, so close requests and no-access
        // clicks are then ignored.
        _viewModel = DataContext as EmailConfirmationDialogViewModel;

        if (_viewModel != null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, System.EventArgs e)
    {
        Close();
    }

    // Left-click on the no-access line runs the view model's no-access command.
    private void NoAccess_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only a press begun with the left button counts.
        if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left)
            return;
        _viewModel?.OpenNoAccessCommand.Execute(null);
    }
}
