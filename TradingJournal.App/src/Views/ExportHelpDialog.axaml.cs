/*
 * Code-behind for the export help window: it passes an optional starting platform name to its view
 * model and closes when the button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views
{
    public partial class ExportHelpDialog : Window
    {
        public ExportHelpDialog() : this(null)
        {
        }

        public ExportHelpDialog(string? initialProfileName)
        {
            InitializeComponent();
            DataContext = new ExportHelpDialogViewModel(initialProfileName);
        }

        /// <summary>
        /// Wired to the close button's Click attribute in the markup.
        /// </summary>
        private void OnClose(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
