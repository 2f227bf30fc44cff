/*
 * Shows the licence notice view model and closes itself when that view model raises
 * CloseRequested. On close, it records on the view model whether the close counts as an
 * acknowledgement.
 */
using System;
using Avalonia.Controls;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Modal that shows <see cref="LicenseNoticeDialogViewModel"/>. The support address is a
/// <see cref="SelectableTextBlock"/> with <see cref="ExternalLink"/> attached so it opens as a mail link.
/// Closing the window by the user marks the notice as acknowledged.
/// </summary>
public partial class LicenseNoticeDialog : Window
{
    private LicenseNoticeDialogViewModel? _viewModel;

    public LicenseNoticeDialog()
    {
        InitializeComponent();
        SelectableLine.ClearSelectionOnClickAway(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from the previous view model so a replaced one can no longer close this
        // window.
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
        }

        _viewModel = DataContext as LicenseNoticeDialogViewModel;
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested += OnCloseRequested;
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Calling the base first lets Closing handlers set Cancel before it is checked.
        base.OnClosing(e);
        // A cancelled close records nothing. Only WindowClosing counts as acknowledged, so
        // owner-closing or shutdown reasons set false.
        if (!e.Cancel && _viewModel is not null)
        {
            _viewModel.Acknowledged = e.CloseReason == WindowCloseReason.WindowClosing;
        }
    }
}
