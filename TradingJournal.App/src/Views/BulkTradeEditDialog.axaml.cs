/*
 * Connects the bound bulk-edit view model to this window: its close request closes the window with
 * IsConfirmed as the result, and its removal picker opens as a modal child window.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class BulkTradeEditDialog : Window
{
    private BulkTradeEditDialogViewModel? _viewModel;

    public BulkTradeEditDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model so it can no longer close this window.
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested -= OnCloseRequested;
        }

        _viewModel = DataContext as BulkTradeEditDialogViewModel;
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested += OnCloseRequested;
            _viewModel.RemovalPickerInteraction = async picker =>
            {
                var dialog = new TagRemovalPickerDialog { DataContext = picker };
                var result = await dialog.ShowDialog<IReadOnlyList<int>?>(this);
                // A picker closed without a result gives null, which becomes an empty list.
                return result ?? Array.Empty<int>();
            };
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // With no view model, the window closes as not confirmed.
        Close(_viewModel?.IsConfirmed ?? false);
    }
}
