/*
 * Backs the dismissed-violations dialog: a constructor loads the markup, sets the given view model
 * as DataContext, and wires click-away handling, while the close button closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace TradingJournal.App.Views
{
    /// <summary>
    /// Dialog listing dismissed violations, with a restore button per row.
    /// </summary>
    public partial class RestoreDismissedViolationsDialog : Window
    {
        /// <summary>
        /// Leaves DataContext unset, so the list bindings have no source.
        /// </summary>
        public RestoreDismissedViolationsDialog()
        {
            InitializeComponent();
            ClickAwayToClose.Wire(this);
        }

        public RestoreDismissedViolationsDialog(ViewModels.DismissedViolationsViewModel viewModel)
        {
            // Rejects null before the markup loads.
            ArgumentNullException.ThrowIfNull(viewModel);
            InitializeComponent();
            DataContext = viewModel;
            ClickAwayToClose.Wire(this);
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
