/*
 * Edits accounts and keeps each trade's trading day in step with the account's resolved
 * trading-day rules. Update and UpdateDefaultTradingDay first work out the rules an account
 * resolves to before and after the change, and only accounts whose rules differ get their trades
 * re-cut. Recut recomputes day, entry hour and weekday from each trade's opening instant, writes
 * them in one batch, then has the discipline service recalculate that account. The Measure and
 * Count methods give the figures a confirmation prompt can show before anything is written.
 */
using System.Globalization;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

/// <summary>
/// How many accounts and trades a change to the default trading-day rules would re-cut,
/// computed before anything is written so the UI can ask first.
/// </summary>
public sealed record TradingDayImpact(int Accounts, int Trades);

/// <summary>
/// Account lifecycle: deleting and editing accounts, and putting their trades back on
/// the trading day their rules give them.
/// </summary>
public sealed class AccountService
{
    private readonly AccountRepository _accounts;
    private readonly TradeRepository _trades;
    private readonly AppSettingsRepository _settings;
    private readonly DisciplineService _discipline;

    public AccountService(AccountRepository accounts, TradeRepository trades, AppSettingsRepository settings, DisciplineService discipline)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(discipline);
        _accounts = accounts;
        _trades = trades;
        _settings = settings;
        _discipline = discipline;
    }

    public void Delete(int accountId) => _accounts.Delete(accountId);

    /// <summary>
    /// Edits an account and reports how many trades the edit re-cut, so the screen can say so.
    ///
    /// The account's trades are re-cut only when its timezone or day boundary changes the
    /// trading-day rules it resolves to; otherwise nothing is re-cut and 0 is returned.
    /// </summary>
    public int Update(int accountId, string name, string currency, long startingBalanceMinor,
        string timeZoneId, TimeOnly? tradingDayStart)
    {
        // The account is read before it is written, so that before still holds the stored timezone
        // and day start that the old rules are resolved from.
        var before = _accounts.GetById(accountId)
            ?? throw new InvalidOperationException($"Account {accountId} does not exist.");

        _accounts.Update(accountId, name, currency, startingBalanceMinor, timeZoneId, tradingDayStart);

        var settings = _settings.GetTradingDayRules();
        var previous = before.ResolveTradingDayRules(settings);
        // Only the timezone and day start are swapped in, so a change to name, currency or balance
        // alone resolves to the same rules and returns 0 without re-cutting.
        var edited = before with { TimeZoneId = timeZoneId, TradingDayStart = tradingDayStart };
        var updated = edited.ResolveTradingDayRules(settings);

        // A re-cut uses the resolved rules of the edited copy, which match what was just stored,
        // rather than re-reading the account.
        return previous == updated ? 0 : Recut(accountId, updated);
    }

    /// <summary>Re-cuts every trade of the account under its current trading-day rules.</summary>
    public int RecutTradingDays(int accountId)
    {
        var account = _accounts.GetById(accountId)
            ?? throw new InvalidOperationException($"Account {accountId} does not exist.");
        return Recut(accountId, account.ResolveTradingDayRules(_settings.GetTradingDayRules()));
    }

    /// <summary>
    /// Recut reassigns every trade of the account, not only those whose day would change, so the
    /// count is simply all of the account's trades.
    /// </summary>
    public int CountTradesToRecut(int accountId) => _trades.GetAll(accountId).Count;

    /// <summary>
    /// What a change to the default timezone and trading-day boundary would touch,
    /// measured before anything is written: how many of the journal's active accounts
    /// would resolve to other rules, and how many trades those accounts hold.
    ///
    /// An account carrying its own timezone or boundary resolves to the same rules
    /// whatever the default becomes, so it is not counted.
    /// </summary>
    public TradingDayImpact MeasureDefaultTradingDayChange(TradingDayRules candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        // Materialised once so the count and the per-account trade sums come from the same set of
        // accounts.
        var moving = AccountsThatWouldMove(candidate).ToList();
        return new TradingDayImpact(
            moving.Count,
            moving.Sum(account => _trades.GetAll(account.Id).Count));
    }

    /// <summary>
    /// Stores the candidate and re-cuts every account whose rules it changes.
    ///
    /// The affected accounts are found before the settings are written, against the
    /// same defaults the preview was measured on.
    /// </summary>
    public int UpdateDefaultTradingDay(TradingDayRules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // This must run before the Set calls: afterwards the stored defaults equal the candidate
        // and no account would be found to differ.
        var moving = AccountsThatWouldMove(rules).ToList();
        _settings.Set(AppSettingsRepository.TimeZoneKey, rules.TimeZoneId);
        // Stored as HH:mm, so seconds are dropped; a start of 09:30:15 is saved as "09:30".
        _settings.Set(AppSettingsRepository.TradingDayStartKey, rules.SessionStart.ToString("HH:mm", CultureInfo.InvariantCulture));

        var recut = 0;
        foreach (var account in moving)
            recut += Recut(account.Id, account.ResolveTradingDayRules(rules));
        return recut;
    }

    /// <summary>
    /// The active accounts whose resolved trading-day rules differ between the stored
    /// defaults and the candidate.
    /// </summary>
    private IEnumerable<Account> AccountsThatWouldMove(TradingDayRules candidate)
    {
        // Inactive accounts are never considered, so their trades keep their current days through
        // a default change.
        var current = _settings.GetTradingDayRules();
        return _accounts.GetActive()
            .Where(account => account.ResolveTradingDayRules(current) != account.ResolveTradingDayRules(candidate));
    }

    /// <summary>
    /// Puts every trade of an account back on the day its opening instant belongs to,
    /// and recalculates the account's discipline counters.
    /// </summary>
    private int Recut(int accountId, TradingDayRules rules)
    {
        var assignments = _trades.GetAll(accountId)
            .Select(trade =>
            {
                var day = TradingDayCalculator.Calculate(trade.OpenedAt, rules);
                return new TradingDayAssignment(trade.Id, day.TradingDay, day.EntryHour, day.Weekday);
            })
            .ToList();

        // The method returns UpdateTradingDays' result as it stands. Discipline is recalculated
        // afterwards even when that result is 0.
        var moved = _trades.UpdateTradingDays(assignments);
        _discipline.RecalculateForAccount(accountId);
        return moved;
    }
}
