/*
 * Code-behind for the dismissed auto-tag dialog: the view-model constructor supplies the
 * DataContext that the markup's bindings read, and the close button's click handler closes the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class RestoreDismissedAutoTagsDialog : Window
{
    /// <summary>
    /// Sets no DataContext, so the bound list and restore state come from one assigned later.
    /// </summary>
    public RestoreDismissedAutoTagsDialog()
    {
        InitializeComponent();
        ClickAwayToClose.Wire(this);
    }

    public RestoreDismissedAutoTagsDialog(DismissedAutoTagsViewModel viewModel)
    {
        // Checked before InitializeComponent, so a null view model fails before any window content
        // is built.
        ArgumentNullException.ThrowIfNull(viewModel);

        InitializeComponent();
        DataContext = viewModel;
        ClickAwayToClose.Wire(this);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
        => Close();
}
