/*
 * Opens the main window with its view model on the headless platform, on a fresh journal with two
 * trades, and walks through its tabs: no binding or property error may be logged, the trades fill
 * the table, a selected trade fills the details pane and the equity chart is drawn. A second test
 * hides a column through the column menu and checks that the table and the saved layout follow; a
 * third reloads the trades while Settings is shown and checks the columns are fitted to the rows
 * when the Journal tab comes back.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradingJournal.App.Views;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

public sealed class MainWindowTests : IDisposable
{
    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    [AvaloniaFact]
    public void Opens_with_its_view_model_and_shows_every_tab()
    {
        var sink = new ViewLoadTests.ErrorSink();
        Logger.Sink = sink;
        var trade = _journal.Trade(_journal.DefaultAccountId, DateTimeOffset.UtcNow.AddDays(-1));
        _journal.Trade(_journal.DefaultAccountId, DateTimeOffset.UtcNow.AddDays(-2));
        var viewModel = TestMainWindow.Build(_journal);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        window.TradesTableView.SelectedItem = viewModel.Trades.Single(row => row.TradeId == trade);
        for (var page = 0; page < window.MainTabs.ItemCount; page++)
        {
            window.MainTabs.SelectedIndex = page;
            Dispatcher.UIThread.RunJobs();
        }

        // The last page, Settings, holds its own tabs.
        var settings = window.GetVisualDescendants().OfType<TabControl>().Single(tabs => tabs != window.MainTabs);
        for (var page = 0; page < settings.ItemCount; page++)
        {
            settings.SelectedIndex = page;
            Dispatcher.UIThread.RunJobs();
        }

        window.Close();
        Logger.Sink = null;

        Assert.Empty(sink.Errors);
        Assert.Equal(2, window.TradesTableView.ItemCount);
        Assert.NotNull(viewModel.TradeDetails);
        Assert.NotEmpty(window.EquityPlot.Plot.GetPlottables());
    }

    [AvaloniaFact]
    public void Column_menu_hides_a_column_and_remembers_it()
    {
        var viewModel = TestMainWindow.Build(_journal);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();

        window.ColumnMenuNotes.IsChecked = false;
        window.ColumnMenuNotes.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        Assert.DoesNotContain(window.ColNotes, window.TradesTableView.Columns);
        Assert.DoesNotContain("Notes", viewModel.LoadVisibleColumnKeys()!);
        Assert.Contains("Symbol", viewModel.LoadVisibleColumnKeys()!);
    }

    [AvaloniaFact]
    public async Task Columns_stay_fitted_to_the_rows_after_a_reload_made_on_another_tab()
    {
        _journal.Trade(_journal.DefaultAccountId, DateTimeOffset.UtcNow.AddDays(-1));
        var viewModel = TestMainWindow.Build(_journal);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var fitted = window.ColDay.Width;

        // On Settings, switching on an auto-tag rule reloads the trades.
        window.MainTabs.SelectedIndex = window.MainTabs.ItemCount - 1;
        Dispatcher.UIThread.RunJobs();
        var reloaded = false;
        viewModel.Trades.CollectionChanged += (_, _) => reloaded = true;
        viewModel.AutoTagRules.Items[0].IsEnabled = true;
        for (var i = 0; i < 200 && !reloaded; i++)
        {
            await Task.Delay(25, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }

        window.MainTabs.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();

        Assert.True(reloaded);
        Assert.Equal(fitted, window.ColDay.Width);
    }
}
