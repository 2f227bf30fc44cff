/*
 * Accounts, the account copy and the System settings, reached through the main window's view
 * model on a temporary journal. The confirmations and dialogs the window would show are set to
 * answer as the dialog would; no restart leaves the test process.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using TradingJournal.App;
using TradingJournal.App.Demo;
using TradingJournal.App.Resources;
using TradingJournal.App.Settings;
using TradingJournal.App.ViewModels;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Trading;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;
using TradingJournal.Tests.Data;

namespace TradingJournal.Tests.App;

/// <summary>
/// Each test gets its own temporary journal through a new class instance, and it is disposed
/// afterwards. Every TestMainWindow.Build reads that same journal, so a second build shows what the
/// first one saved.
/// </summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>18:30 in New York: the next day's session under the default rules, this day's in London.</summary>
    private static readonly DateTimeOffset Evening = new(2024, 3, 4, 23, 30, 0, TimeSpan.Zero);

    private readonly TestJournal _journal = new();

    public void Dispose() => _journal.Dispose();

    /// <summary>
    /// A new repository over the journal's factory on each use. Assertions made through it read the
    /// database, not the view model.
    /// </summary>
    private AccountRepository Accounts => new(_journal.Factory);

    /// <summary>
    /// Looks only in the default account. Single throws unless that account holds the trade, so
    /// pass only default-account trade ids.
    /// </summary>
    private string TradingDay(int tradeId) =>
        new TradeRepository(_journal.Factory).GetAll(_journal.DefaultAccountId).Single(t => t.Id == tradeId).TradingDay;

    /// <summary>
    /// Single throws when no item or more than one item carries the name. Running SelectCommand
    /// loads the account into the form, so the next save edits it rather than creating one.
    /// </summary>
    private static AccountListItemViewModel Select(AccountsViewModel accounts, string name)
    {
        var item = accounts.Items.Single(candidate => candidate.Name == name);
        item.SelectCommand.Execute(null);
        return item;
    }

    [Fact]
    public void The_account_chosen_in_the_selector_is_shown_and_remembered()
    {
        var second = Accounts.Create("Prop", "USD");
        // The rule belongs only to the second account, so seeing it in window.Rules proves the
        // rules list follows the selection.
        new DisciplineRuleRepository(_journal.Factory).Insert(new()
        {
            AccountId = second, RuleType = TradingJournal.Core.Discipline.RuleType.MaxTradesPerDay, Name = "Three",
            Params = new TradingJournal.Core.Discipline.MaxTradesPerDayParams(3), Severity = "warning", IsEnabled = true,
        });
        var window = TestMainWindow.Build(_journal);

        window.SelectedAccount = window.Accounts.Single(account => account.Id == second);

        Assert.Equal(second, window.AccountId);
        Assert.Equal("Three", Assert.Single(window.Rules.Items).Name);
        // A fresh build opens on the second account, so the choice was stored and not just held by
        // the first view model.
        Assert.Equal(second, TestMainWindow.Build(_journal).AccountId);
    }

    [Fact]
    public async Task An_account_is_added_and_edited_and_a_trading_day_change_recuts_its_trades_after_confirming()
    {
        var trade = _journal.Trade(_journal.DefaultAccountId, Evening);
        var window = TestMainWindow.Build(_journal);
        var accounts = window.AccountsSection;
        // Stays null if the recut confirmation is never asked for. Otherwise it records the trade
        // count the dialog was given.
        int? asked = null;
        accounts.ConfirmRecutInteraction = trades => { asked = trades; return Task.FromResult(true); };

        accounts.AddAccountCommand.Execute(null);
        accounts.Name = "Prop";
        // Entered in lower case; the assertion below expects it stored as "EUR".
        accounts.Currency = "eur";
        // "1000" is stored as 100_000 minor units, that is cents.
        accounts.StartingBalance = "1000";
        accounts.SelectTimeZoneById("Europe/Berlin");
        accounts.TradingDayStart = "08:00";
        await accounts.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Strings.MessageAccountCreated, accounts.StatusMessage);
        var prop = Accounts.GetActive().Single(account => account.Name == "Prop");
        Assert.Equal(("EUR", 100_000L, "Europe/Berlin", new TimeOnly(8, 0)),
            (prop.Currency, prop.StartingBalanceMinor, prop.TimeZoneId, prop.TradingDayStart));
        Assert.Contains(window.Accounts, account => account.Name == "Prop");

        // The new account's rules leave the default account alone, so its evening trade still
        // falls on the next day.
        Assert.Equal("2024-03-05", TradingDay(trade));
        var main = Select(accounts, window.Accounts.Single(a => a.Id == _journal.DefaultAccountId).Name);
        // The default account already holds a trade, so its currency is locked. The "EUR" set next
        // is not kept: the final assertion still reads USD after a successful save.
        Assert.False(accounts.CanEditCurrency);
        accounts.Currency = "EUR";
        accounts.SelectTimeZoneById("Europe/London");
        accounts.TradingDayStart = "00:00";
        await accounts.SaveCommand.ExecuteAsync(null);

        Assert.Equal(Strings.MessageAccountSaved, accounts.StatusMessage);
        // The confirmation counted the single trade the new rules re-cut.
        Assert.Equal(1, asked);
        // Under London time with a midnight start, 23:30 UTC stays on March 4.
        Assert.Equal("2024-03-04", TradingDay(trade));
        Assert.Equal(("USD", "Europe/London"), (Accounts.GetById(main.Id)!.Currency, window.TradingDayRules.TimeZoneId));
    }

    [Fact]
    public async Task An_account_is_deleted_after_the_confirmation_that_counts_what_it_holds()
    {
        var prop = Accounts.Create("Prop", "USD");
        var strategy = new StrategyRepository(_journal.Factory).Create(prop, "ORB");
        _journal.Trade(prop, Evening, strategyId: strategy);
        // The tag count is taken from the database rather than fixed, because a new account may
        // already hold tags.
        var seededTags = new TagRepository(_journal.Factory).GetAll(prop).Count;
        var window = TestMainWindow.Build(_journal);
        window.SelectedAccount = window.Accounts.Single(account => account.Id == prop);
        var accounts = window.AccountsSection;
        (string, AccountDeletionCounts)? asked = null;
        var answer = false;
        // The lambda reads answer at each call, so changing answer later switches the next reply
        // from refusal to consent.
        accounts.ConfirmDeleteInteraction = (name, counts) => { asked = (name, counts); return Task.FromResult(answer); };

        Select(accounts, "Prop");
        await accounts.DeleteCommand.ExecuteAsync(null);
        // Refused: the dialog saw the name and counts, and the account survives.
        Assert.Equal(("Prop", new AccountDeletionCounts(1, 1, seededTags, 0, 0)), asked);
        Assert.NotNull(Accounts.GetById(prop));
        answer = true;
        await accounts.DeleteCommand.ExecuteAsync(null);

        Assert.Equal(Strings.MessageAccountDeleted, accounts.StatusMessage);
        Assert.Null(Accounts.GetById(prop));
        // Deleting the account that was open moves the window back to the default account.
        Assert.Equal(_journal.DefaultAccountId, window.AccountId);
        Assert.DoesNotContain(window.Accounts, account => account.Id == prop);
    }

    [Fact]
    public async Task Copy_data_copies_the_chosen_days_and_categories_and_says_what_was_copied()
    {
        var source = _journal.DefaultAccountId;
        var target = Accounts.Create("Copy", "USD");
        new StrategyRepository(_journal.Factory).Create(source, "ORB");
        _journal.Trade(source, new DateTimeOffset(2024, 3, 4, 15, 0, 0, TimeSpan.Zero));
        _journal.Trade(source, new DateTimeOffset(2024, 3, 6, 15, 0, 0, TimeSpan.Zero));
        var window = TestMainWindow.Build(_journal);
        window.AccountsSection.CopyDataInteraction = sourceId =>
        {
            var dialog = new AccountCopyDialogViewModel(window.Accounts, sourceId, window.AccountCopy,
                window.DefaultTradingDayRules, () => window.WriteGate.CanStartWrite);
            dialog.SelectedTarget = dialog.Targets.Single(account => account.Id == target);
            dialog.Trades.IsChecked = true;
            // A custom range starting March 6 leaves out the March 4 trade, which is why Matched
            // is 1.
            dialog.Trades.Period.SelectedKind = dialog.Trades.Period.Kinds.Single(kind => kind.Kind == PeriodKind.CustomRange);
            dialog.Trades.Period.CustomFrom = new DateTimeOffset(2024, 3, 6, 0, 0, 0, TimeSpan.Zero);
            dialog.Strategies.IsChecked = true;
            Assert.Equal(1, dialog.Trades.Matched);
            dialog.CopyCommand.Execute(null);
            // The section builds its status message from the outcome the dialog returns.
            return Task.FromResult(dialog.Outcome);
        };

        await window.AccountsSection.CopyDataCommand.ExecuteAsync(null);

        Assert.Equal("Copied to \"Copy\": trades: 1, strategies: 1.", window.AccountsSection.StatusMessage);
        // Only the March 6 trade reached the target.
        Assert.Equal(["2024-03-06"], new TradeRepository(_journal.Factory).GetAll(target).Select(t => t.TradingDay));
        Assert.Equal("ORB", Assert.Single(new StrategyRepository(_journal.Factory).GetAll(target)).Name);
    }

    [Fact]
    public void The_language_chosen_is_kept_for_the_restart_that_applies_it()
    {
        var window = TestMainWindow.Build(_journal);
        var settings = window.Settings;
        Assert.Equal(["en", "uk", "ru"], settings.LanguageOptions.Select(option => option.Code));

        var changed = new List<string?>();
        // Records every property name raised, so the check below can see that CanApplyLanguage
        // changed.
        settings.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        settings.SelectedLanguage = settings.LanguageOptions.Single(option => option.Code == "uk");
        Assert.True(settings.ApplyLanguageCommand.CanExecute(null));
        // The restart hint is shown through CanApplyLanguage.
        Assert.Contains(nameof(settings.CanApplyLanguage), changed);
        // Outside the desktop lifetime the restart declines and the process keeps running.
        settings.ApplyLanguageCommand.Execute(null);

        // Reads the language straight from the app-scoped settings file in the journal directory,
        // as the next start would.
        var stored = new AppScopedSettings(Path.Combine(_journal.Directory, AppScopedSettings.FileName)).Get("ui.language");
        // Resolve falls back to the invariant culture when nothing usable is stored; here "uk" was
        // stored.
        var next = UiLanguage.Resolve(stored, CultureInfo.InvariantCulture);
        Assert.Equal("uk", next.Name);
        var before = CultureInfo.CurrentUICulture;
        // The culture is restored in finally so later code on this thread isn't left with
        // Ukrainian strings.
        try
        {
            CultureInfo.CurrentUICulture = next;
            // Under the Ukrainian culture the resource lookup returns something other than the
            // English text.
            Assert.NotEqual("Account deleted.", Strings.MessageAccountDeleted);
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }

    [AvaloniaFact]
    public void The_theme_chosen_is_applied_and_remembered()
    {
        var settings = TestMainWindow.Build(_journal).Settings;
        // Runs inside the headless Avalonia application that AvaloniaFact starts.
        var application = Avalonia.Application.Current!;
        var before = application.RequestedThemeVariant;
        try
        {
            settings.SelectedTheme = settings.ThemeOptions.Single(option => option.Code == "dark");

            Assert.Equal(ThemeVariant.Dark, application.ActualThemeVariant);
            // A fresh build reads "dark" back, so the choice was saved.
            Assert.Equal("dark", TestMainWindow.Build(_journal).Settings.SelectedTheme?.Code);
        }
        finally
        {
            // Restores the theme so later tests don't inherit dark.
            application.RequestedThemeVariant = before;
        }
    }

    [Fact]
    public async Task The_default_trading_day_recuts_the_trades_after_confirming()
    {
        var trade = _journal.Trade(_journal.DefaultAccountId, Evening);
        var window = TestMainWindow.Build(_journal);
        var settings = window.Settings;
        (int, int)? asked = null;
        // Records how many accounts and how many trades the confirmation reported.
        settings.ConfirmRecutInteraction = (accounts, trades) => { asked = (accounts, trades); return Task.FromResult(true); };

        settings.SelectedTimeZone = settings.TimeZones.Single(option => option.Id == "Europe/London");
        settings.TradingDayStart = "00:00";
        await settings.SaveTradingDayCommand.ExecuteAsync(null);

        Assert.Equal(Strings.MessageTradingDaySaved, settings.TradingDayStatus);
        // One account follows the default rules and holds the one trade.
        Assert.Equal((1, 1), asked);
        Assert.Equal("2024-03-04", TradingDay(trade));
        Assert.Equal(new TradingDayRules("Europe/London", TimeOnly.MinValue), window.DefaultTradingDayRules);
        // The new default is both held by the window and saved in app settings; TimeOnly.MinValue
        // is 00:00.
        Assert.Equal(new TradingDayRules("Europe/London", TimeOnly.MinValue), new AppSettingsRepository(_journal.Factory).GetTradingDayRules());
    }

    [Fact]
    public void The_demo_journal_is_opened_with_its_banner_and_left_for_the_users_journal()
    {
        var store = new DemoJournalStore(Path.Combine(_journal.Directory, "demo"));
        // Each restart callback increments the counter and returns true, as though the restart
        // went ahead.
        var restarts = 0;
        // The first flag is false here and true for the demo window below. With false the window
        // offers the demo; with true it shows the banner.
        var userWindow = TestMainWindow.Build(_journal,
            demo: new DemoJournalPresence(false, true, () => DemoJournalLauncher.Open(store, "en", () => ++restarts > 0)));
        Assert.True(userWindow.ShowEmptyJournalDemoOffer);

        userWindow.SwitchDemoJournalCommand.Execute(null);
        // After switching, Open hands back the demo journal's path and record.
        var opened = DemoJournalSession.Open([], "en", store);
        var demoFactory = new SqliteConnectionFactory(opened.Path);
        Assert.True(DemoJournalSession.IsDemoJournal(opened.Path, opened.Record, demoFactory));
        var demoWindow = TestMainWindow.Build(_journal,
            demo: new DemoJournalPresence(true, true, () => DemoJournalLauncher.Close(store, opened.Record!, () => ++restarts > 0)));
        Assert.Equal((Strings.DemoBanner, Strings.ActionLeaveDemoJournal), (demoWindow.DemoBannerText, demoWindow.DemoActionText));
        demoWindow.SwitchDemoJournalCommand.Execute(null);

        // One restart on entering the demo and one on leaving it.
        Assert.Equal(2, restarts);
        // After leaving, Open resolves to the ordinary journal path again.
        Assert.Equal(DbPathResolver.Resolve([]), DemoJournalSession.Open([], "en", store).Path);
    }

    [Fact]
    public async Task An_empty_name_a_refused_write_and_a_currency_change_with_trades_end_in_their_messages()
    {
        var window = TestMainWindow.Build(_journal);
        var accounts = window.AccountsSection;
        var name = window.Accounts.Single().Name;

        accounts.AddAccountCommand.Execute(null);
        // The new account's name is empty, so the save stops at validation.
        await accounts.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Strings.ValidationAccountName, accounts.FormError);

        // The trades arrive after the account was opened in the form, so the currency is still editable.
        Select(accounts, name);
        // Added after the form opened the account, so the form still allows a currency edit and
        // the refusal comes from the save.
        _journal.Trade(_journal.DefaultAccountId, Evening);
        accounts.Currency = "EUR";
        await accounts.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Strings.HintCurrencyLocked, accounts.FormError);

        // With no trial days left, the write gate refuses writes.
        window.WriteGate.UpdateTrial(new TrialStatus { StartedAt = DateTimeOffset.UtcNow.AddDays(-20), DaysLeft = 0, ShouldWarn = false });
        accounts.Currency = "USD";
        accounts.Name = "Renamed";
        await accounts.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Strings.TrialEnded, accounts.FormError);
        // Neither the rename nor the currency change reached the database.
        Assert.Equal((name, "USD"), (Accounts.GetDefault().Name, Accounts.GetDefault().Currency));
    }
}
