/*
 * Builds the import validation step's controls from its XAML markup when constructed: the result
 * line, the currency notes, the trades to import and the rows skipped as errors, duplicates or
 * orders not executed.
 */
using Avalonia.Controls;

namespace TradingJournal.App.Views;

public partial class ImportValidationStepView : UserControl
{
    public ImportValidationStepView()
    {
        InitializeComponent();
    }
}
