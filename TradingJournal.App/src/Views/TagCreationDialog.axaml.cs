/*
 * Closes the window when its current view model raises CloseRequested, returning that view model's
 * Result, and moves this subscription whenever the DataContext changes.
 */
using System;
using Avalonia.Controls;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class TagCreationDialog : Window
{
    private TagCreationDialogViewModel? _viewModel;

    public TagCreationDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Dropping the old subscription first stops a replaced view model from closing this
        // window.
        if (_viewModel is not null)
            _viewModel.CloseRequested -= OnCloseRequested;

        _viewModel = DataContext as TagCreationDialogViewModel;

        if (_viewModel is not null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Result can be null here, for example when the view model is unset.
        Close(_viewModel?.Result);
    }
}
