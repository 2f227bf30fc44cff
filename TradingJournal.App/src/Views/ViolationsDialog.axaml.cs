/*
 * Window code-behind that builds the violations dialog, optionally takes a view model as its data
 * context, and closes the window when the close button is clicked.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Dialog som listar regelbrott för en trade, med
/// <see cref="TradeViolationsViewModel"/> som DataContext.
/// </summary>
public partial class ViolationsDialog : Window
{
    public ViolationsDialog()
    {
        InitializeComponent();
        ClickAwayToClose.Wire(this);
    }

    /// <summary>
    /// Variant som tar vymodellen direkt och sätter den som DataContext.
    /// </summary>
    public ViolationsDialog(TradeViolationsViewModel viewModel)
    {
        // A null view model throws here, before any controls are created.
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        // The parameterless constructor leaves DataContext unset for its caller to assign.
        DataContext = viewModel;
        ClickAwayToClose.Wire(this);
    }

    // ── Event handlers ──────────────────────────────────────────────────

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
        => Close();
}
