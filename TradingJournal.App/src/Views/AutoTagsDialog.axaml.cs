/*
 * Code-behind for a dialog listing one trade's automatic tags: the constructor makes the given
 * view model the data context that the markup's bindings read, and the close button's click closes
 * the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

/// <summary>
/// Dialog for viewing automatically generated trade tags.
/// </summary>
public partial class AutoTagsDialog : Window
{
    /// <summary>
    /// Leaves DataContext unset, so the tag list bindings have nothing to read.
    /// </summary>
    public AutoTagsDialog()
    {
        InitializeComponent();
        ClickAwayToClose.Wire(this);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AutoTagsDialog"/> class.
    /// </summary>
    /// <param name="viewModel">View model containing the trade and its automatically generated tags.</param>
    public AutoTagsDialog(TradeAutoTagsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));

        InitializeComponent();
        DataContext = viewModel;
        ClickAwayToClose.Wire(this);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
