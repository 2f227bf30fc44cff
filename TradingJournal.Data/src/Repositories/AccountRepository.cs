/*
 * Reads and writes the accounts table and removes everything tied to an account. All reads share
 * one column list that maps snake_case columns onto AccountRow. ToAccount turns that row into the
 * domain Account and parses the stored HH:mm trading-day start back into a TimeOnly. Writes
 * normalise the currency code and format the session start the same way, so values round-trip.
 * Create and Delete each run inside one transaction, and Update calls HasTrades before writing so
 * the currency stays fixed once trades exist. Every method opens and disposes its own connection,
 * so no state is held between calls.
 */
using System.Globalization;
using Dapper;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Persistence for trading accounts — the context that every trade, setup, tag,
/// rule, and import batch belongs to, and the unit at which those things can be
/// kept apart from one another.
/// </summary>
public sealed class AccountRepository
{
    /// <summary>
    /// Column aliases match AccountRow property names so Dapper can bind by name. Callers append
    /// their own WHERE and ORDER BY, which is why the text ends without a semicolon.
    /// </summary>
    const string SelectColumns =
        """
        SELECT id                     AS Id,
               name                   AS Name,
               broker                 AS Broker,
               currency               AS Currency,
               external_id            AS ExternalId,
               starting_balance_minor AS StartingBalanceMinor,
               is_default             AS IsDefault,
               timezone               AS TimeZoneId,
               trading_day_start      AS TradingDayStart
        FROM accounts
        """;

    /// <summary>A trading session's start is stored as <c>HH:mm</c>.</summary>
    const string SessionStartFormat = "HH:mm";

    readonly SqliteConnectionFactory _connectionFactory;

    public AccountRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// The accounts that can be switched to — the non-archived ones.
    /// </summary>
    public IReadOnlyList<Account> GetActive()
    {
        using var connection = _connectionFactory.Open();
        // The default account comes first, then the rest alphabetically by name.
        var rows = connection.Query<AccountRow>(
            $"{SelectColumns} WHERE archived_at IS NULL ORDER BY is_default DESC, name;");
        return rows.Select(ToAccount).ToList();
    }

    /// <summary>
    /// The non-archived account flagged default, falling back to the lowest id
    /// so the result is deterministic even if the flag is ever clear.
    /// </summary>
    public Account GetDefault()
    {
        using var connection = _connectionFactory.Open();
        // QueryFirst throws when no non-archived account exists, so this call needs at least one
        // active account. Ties on is_default are broken by id: with no flag set and active ids 3
        // and 7, account 3 is returned.
        var row = connection.QueryFirst<AccountRow>(
            $"""
            {SelectColumns} WHERE archived_at IS NULL
            ORDER BY is_default DESC, id LIMIT 1;
            """);
        return ToAccount(row);
    }

    /// <summary>Returns the account with that key, or <c>null</c> when none has it.</summary>
    public Account? GetById(int id)
    {
        using var connection = _connectionFactory.Open();
        // QuerySingleOrDefault yields null when no row matches, and GetById passes that null
        // through rather than mapping it.
        var row = connection.QuerySingleOrDefault<AccountRow>(
            $"{SelectColumns} WHERE id = @id;",
            new { id });
        return row is null ? null : ToAccount(row);
    }

    /// <summary>
    /// The number of accounts, archived ones included.
    /// </summary>
    public int Count()
    {
        using var connection = _connectionFactory.Open();
        return connection.ExecuteScalar<int>("SELECT count(*) FROM accounts;");
    }

    /// <summary>
    /// Whether the account holds any trades. The currency of such an account is
    /// frozen: every amount recorded against it is stored in minor units of that
    /// currency, so renaming the code would silently re-label real money.
    /// </summary>
    public bool HasTrades(int id)
    {
        using var connection = _connectionFactory.Open();
        // Any positive count means true; an id with no account behind it simply yields false.
        return connection.ExecuteScalar<long>(
            "SELECT count(*) FROM trades WHERE account_id = @id;",
            new { id }) > 0;
    }

    /// <summary>
    /// Counts what deleting the account would touch.
    /// </summary>
    public AccountDeletionCounts CountForDeletion(int id)
    {
        using var connection = _connectionFactory.Open();
        // Each figure is a scalar subquery, so exactly one row comes back even for an unknown id,
        // with every count zero. Screenshots are attachments counted through the trades they
        // belong to. SQLite returns the counts as 64-bit values, which are narrowed to int here.
        var row = connection.QuerySingle<CountsRow>(
            """
            SELECT
                (SELECT count(*) FROM trades           WHERE account_id = @id) AS Trades,
                (SELECT count(*) FROM setups           WHERE account_id = @id) AS Strategies,
                (SELECT count(*) FROM tags             WHERE account_id = @id) AS Tags,
                (SELECT count(*) FROM discipline_rules WHERE account_id = @id) AS DisciplineRules,
                (SELECT count(*) FROM attachments a
                 JOIN trades t ON t.id = a.trade_id
                 WHERE t.account_id = @id) AS Screenshots;
            """,
            new { id });
        return new AccountDeletionCounts(
            (int)row.Trades,
            (int)row.Strategies,
            (int)row.Tags,
            (int)row.DisciplineRules,
            (int)row.Screenshots);
    }

    /// <summary>Adds an account and seeds its starting data.</summary>
    public int Create(
        string name,
        string currency,
        long startingBalanceMinor = 0L,
        string? timeZoneId = null,
        TimeOnly? tradingDayStart = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Validation runs before any connection opens, so bad input never starts a transaction;
        // for example, " eur " is stored as "EUR".
        var code = NormalizeCurrency(currency);
        ArgumentOutOfRangeException.ThrowIfNegative(startingBalanceMinor);

        // One timestamp serves both the created_at column and the seeder, so seeded rows share the
        // account's creation time.
        var now = DateTimeOffset.UtcNow;
        using var connection = _connectionFactory.Open();
        // The insert and the seeding commit together. If Seed throws, the transaction is disposed
        // uncommitted and the new account row is rolled back too.
        using var transaction = connection.BeginTransaction();

        // New accounts are never inserted as default. last_insert_rowid in the same batch returns
        // the new id, which Seed needs. A start of 9:30 is stored as "09:30", and a null start
        // stays NULL.
        var id = connection.QuerySingle<int>(
            """
            INSERT INTO accounts
                (name, currency, starting_balance_minor, is_default, timezone, trading_day_start, created_at)
            VALUES (@name, @currency, @startingBalanceMinor, 0, @timeZoneId, @tradingDayStart, @createdAt);

            SELECT last_insert_rowid();
            """,
            new
            {
                name = name.Trim(),
                currency = code,
                startingBalanceMinor,
                timeZoneId,
                tradingDayStart = FormatSessionStart(tradingDayStart),
                createdAt = now,
            },
            transaction);

        // Seed runs on the same connection and transaction, so it sees the account row before it
        // is committed.
        AccountSeeder.Seed(connection, transaction, id, now);
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Changes an account's label, currency, opening balance, and trading hours.
    /// </summary>
    public void Update(
        int id,
        string name,
        string currency,
        long startingBalanceMinor,
        string? timeZoneId,
        TimeOnly? tradingDayStart)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegative(startingBalanceMinor);
        var code = NormalizeCurrency(currency);

        // Only a real currency change on an account that already holds trades is refused.
        // Renaming, changing the balance, or passing the same code in another case ("usd" for
        // "USD" after normalising) goes through. When no account has the id, the check is skipped
        // and the UPDATE below matches no rows without error.
        var existing = GetById(id);
        if (existing is not null
            && !string.Equals(existing.Currency, code, StringComparison.Ordinal)
            && HasTrades(id))
        {
            throw new InvalidOperationException(
                $"Account {id} already holds trades, so its currency cannot be changed from {existing.Currency} to {code}. " +
                "Every amount recorded against it is stored in minor units of the original currency.");
        }

        using var connection = _connectionFactory.Open();
        // Every column is overwritten, so passing null for the time zone or trading-day start
        // clears the stored value.
        connection.Execute(
            """
            UPDATE accounts
            SET name = @name,
                currency = @currency,
                starting_balance_minor = @startingBalanceMinor,
                timezone = @timeZoneId,
                trading_day_start = @tradingDayStart
            WHERE id = @id;
            """,
            new
            {
                id,
                name = name.Trim(),
                currency = code,
                startingBalanceMinor,
                timeZoneId,
                tradingDayStart = FormatSessionStart(tradingDayStart),
            });
    }

    /// <summary>
    /// Deletes an account and everything recorded against it.
    ///
    /// Refused when it is the last account: with no accounts left there is
    /// nothing for the next trade to be recorded against.
    /// </summary>
    public void Delete(int id)
    {
        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        // The count includes archived accounts, so an account can be deleted while only archived
        // ones remain. For an id with no account behind it, the count equals the table size and
        // the deletes below match nothing.
        var remaining = connection.ExecuteScalar<int>(
            "SELECT count(*) FROM accounts WHERE id <> @id;",
            new { id },
            transaction);
        if (remaining == 0)
        {
            throw new InvalidOperationException(
                $"Account {id} is the only account in this journal and cannot be deleted. " +
                "A journal with no account has nowhere to record a trade.");
        }

        // `merged_into_id` points from one tag to another, so it is cleared
        // before the rows it names go.
        connection.Execute(
            "DELETE FROM trades WHERE account_id = @id;",
            new { id }, transaction);
        connection.Execute(
            "DELETE FROM executions WHERE account_id = @id;",
            new { id }, transaction);
        // Checklist results are reached only through checklist_items and setups, so they go first,
        // while those rows still exist to join against. Items are then removed before their setups
        // for the same reason.
        connection.Execute(
            """
            DELETE FROM trade_checklist_results
            WHERE checklist_item_id IN (
                SELECT ci.id FROM checklist_items ci
                JOIN setups s ON s.id = ci.setup_id
                WHERE s.account_id = @id);
            """,
            new { id }, transaction);
        connection.Execute(
            """
            DELETE FROM checklist_items
            WHERE setup_id IN (SELECT id FROM setups WHERE account_id = @id);
            """,
            new { id }, transaction);
        connection.Execute(
            "DELETE FROM setups WHERE account_id = @id;",
            new { id }, transaction);
        connection.Execute(
            "DELETE FROM tag_rules WHERE account_id = @id;",
            new { id }, transaction);
        connection.Execute(
            "UPDATE tags SET merged_into_id = NULL WHERE account_id = @id;",
            new { id }, transaction);
        connection.Execute(
            "DELETE FROM tags WHERE account_id = @id;",
            new { id }, transaction);
        connection.Execute(
            "DELETE FROM discipline_rules WHERE account_id = @id;",
            new { id }, transaction);
        connection.Execute(
            "DELETE FROM import_batches WHERE account_id = @id;",
            new { id }, transaction);
        // The account row goes last, after every row that names it by account_id.
        connection.Execute(
            "DELETE FROM accounts WHERE id = @id;",
            new { id }, transaction);

        // Nothing is committed until every step has succeeded, so a failing statement leaves the
        // journal unchanged.
        transaction.Commit();
    }

    /// <summary>
    /// Only TradingDayStart needs conversion; a NULL or unreadable stored value becomes null rather
    /// than failing the read.
    /// </summary>
    static Account ToAccount(AccountRow row) => new()
    {
        Id = row.Id,
        Name = row.Name,
        Broker = row.Broker,
        Currency = row.Currency,
        ExternalId = row.ExternalId,
        StartingBalanceMinor = row.StartingBalanceMinor,
        IsDefault = row.IsDefault,
        TimeZoneId = row.TimeZoneId,
        TradingDayStart = ParseSessionStart(row.TradingDayStart),
    };

    /// <summary>
    /// The invariant culture with HH:mm gives zero-padded 24-hour text: 14:05 becomes "14:05" and
    /// 7:00 becomes "07:00". Seconds are dropped.
    /// </summary>
    static string? FormatSessionStart(TimeOnly? value) =>
        value?.ToString(SessionStartFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// TryParse returns false on null, so a missing value and a malformed one both map to null.
    /// </summary>
    static TimeOnly? ParseSessionStart(string? stored) =>
        TimeOnly.TryParse(stored, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// The code is trimmed, checked only for a length of three, then upper-cased. " gbp " becomes
    /// "GBP", while "EURO" or a blank string throws ArgumentException.
    /// </summary>
    static string NormalizeCurrency(string currency)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        if (currency.Trim().Length != 3)
        {
            throw new ArgumentException("Currency must be a three-letter ISO 4217 code.", nameof(currency));
        }

        return currency.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Row shape for SelectColumns; TradingDayStart stays as raw text until ToAccount parses it.
    /// </summary>
    sealed record AccountRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string? Broker { get; init; }
        public string Currency { get; init; } = "USD";
        public string? ExternalId { get; init; }
        public long StartingBalanceMinor { get; init; }
        public bool IsDefault { get; init; }
        public string? TimeZoneId { get; init; }
        public string? TradingDayStart { get; init; }
    }

    /// <summary>
    /// These fields are long because SQLite count(*) yields 64-bit integers; CountForDeletion
    /// narrows them to int.
    /// </summary>
    sealed record CountsRow
    {
        public long Trades { get; init; }
        public long Strategies { get; init; }
        public long Tags { get; init; }
        public long DisciplineRules { get; init; }
        public long Screenshots { get; init; }
    }
}
