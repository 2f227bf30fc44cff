/*
 * Code-behind that only loads the filter bar's declared markup.
 */
using Avalonia.Controls;

namespace TradingJournal.App.Views
{
    public sealed partial class GlobalFilterBar : UserControl
    {
        public GlobalFilterBar()
        {
            InitializeComponent();
        }
    }
}
