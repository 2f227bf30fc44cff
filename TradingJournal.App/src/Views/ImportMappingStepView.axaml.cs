/*
 * Loads the XAML layout, whose compiled bindings read MappingStepViewModel; the view adds no
 * logic of its own.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TradingJournal.App.ViewModels;

namespace TradingJournal.App.Views;

public partial class ImportMappingStepView : UserControl
{
    public ImportMappingStepView()
    {
        InitializeComponent();
    }

}
