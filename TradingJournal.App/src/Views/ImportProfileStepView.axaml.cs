/*
 * Code-behind whose constructor builds the profile-picking step's controls and bindings from its
 * markup.
 */
using Avalonia.Controls;

namespace TradingJournal.App.Views;

public partial class ImportProfileStepView : UserControl
{
    public ImportProfileStepView()
    {
        InitializeComponent();
    }
}
