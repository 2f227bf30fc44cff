/*
 * Closes the window when the wizard view model raises CloseRequested, returning its
 * ImportedAccountId as the dialog result. The handler follows DataContext, unhooking the previous
 * model first.
 */
using System;
using Avalonia.Controls;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Import-Assistent als Modal — modal nur relativ zum Owner (Hauptfenster),
/// blockiert das darunterliegende Journal.
/// </summary>
public partial class ImportWizardWindow : Window
{
    private ImportWizardViewModel? _viewModel;

    public ImportWizardWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooking the old model stops a replaced DataContext from still closing this window.
        if (_viewModel is not null)
            _viewModel.CloseRequested -= OnCloseRequested;

        // A DataContext of any other type yields null, so no close handler is attached.
        _viewModel = DataContext as ImportWizardViewModel;

        if (_viewModel is not null)
            _viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Rueckgabe der ImportedAccountId an den Aufrufer des Modals.
        Close(_viewModel?.ImportedAccountId);
    }
}
