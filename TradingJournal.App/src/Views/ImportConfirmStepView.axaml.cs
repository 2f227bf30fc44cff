/*
 * Builds the import confirm step's controls from its XAML markup when constructed.
 */
using Avalonia.Controls;

namespace TradingJournal.App.Views;

public partial class ImportConfirmStepView : UserControl
{
    public ImportConfirmStepView()
    {
        InitializeComponent();
    }
}
