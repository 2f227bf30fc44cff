/*
 * Keeps the strategies of an account as rows of the setups table, and each method opens its own
 * connection from the factory and disposes it before returning. The two reads share one column
 * list and one case-insensitive name order. They differ only in whether rows with archived_at set
 * are filtered out. Writes trim the name and stamp times in UTC. Archive hides a row from
 * GetActive without removing it. Delete, inside one transaction, first checks that no trade points
 * at the strategy, then removes its checklist results, its checklist items and the row itself.
 */
using Dapper;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Retrieves and modifies trading strategies used in the journal.
/// </summary>
/// <remarks>This repository provides methods to fetch, create, update, archive, and delete trading strategies,
/// as well as check their usage across trades. All strategies are associated with an account. Sensitive
/// operations (such as creation, update, and deletion) validate input and may throw exceptions for invalid arguments or
/// constraint violations.</remarks>
public sealed class StrategyRepository
{
    // A strategy is considered archived when archived_at is set. The boolean is exposed to models.
    private const string SelectColumns = """
        SELECT id          AS Id,
               account_id   AS AccountId,
               name         AS Name,
               description  AS Description,
               CASE WHEN archived_at IS NULL THEN 0 ELSE 1 END AS IsArchived
        FROM setups
        """;

    /// <summary>
    /// Holds the statement's closing semicolon, so it must be appended after any WHERE clause, at
    /// the very end of a query.
    /// </summary>
    private const string OrderByName = "ORDER BY name COLLATE NOCASE;";
    /// <summary>
    /// Kept so that every method can open a fresh connection; no connection is held between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Initializes a new instance of the StrategyRepository class using the specified SQLite connection factory.
    /// </summary>
    /// <param name="connectionFactory">The factory used to create SQLite connections for repository operations. Cannot be null.</param>
    /// <exception cref="ArgumentNullException">Thrown if connectionFactory is null.</exception>
    public StrategyRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the read-only list of all strategies (including archived) for an account.
    /// Used by the Strategies manager dialog.
    /// </summary>
    /// <param name="accountId">The account id to filter.</param>
    public IReadOnlyList<Strategy> GetAll(int accountId)
    {
        using var connection = _connectionFactory.Open();
        // The WHERE clause lands between "FROM setups" and the ORDER BY, so archived rows are
        // returned too, with IsArchived set to 1.
        return connection.Query<Strategy>($"{SelectColumns} WHERE account_id = @accountId {OrderByName}", new { accountId })
            .AsList();
    }

    /// <summary>
    /// Returns the read-only list of strategies that are currently active (excluding archived ones) for an account.
    /// Used wherever strategies are selected for trades or templates (editor, account defaults).
    /// </summary>
    /// <param name="accountId">The account id to filter.</param>
    public IReadOnlyList<Strategy> GetActive(int accountId)
    {
        using var connection = _connectionFactory.Open();
        // Uses the same archived_at IS NULL test as the CASE in SelectColumns, so every row
        // returned here has IsArchived 0.
        return connection.Query<Strategy>($"{SelectColumns} WHERE account_id = @accountId AND archived_at IS NULL {OrderByName}", new { accountId })
            .AsList();
    }

    /// <summary>
    /// Inserts a new strategy linked to an account and returns its new id.
    /// The name is trimmed; description is optional.
    /// </summary>
    /// <param name="accountId">The account id the strategy belongs to.</param>
    /// <param name="name">The strategy name (required, trimmed).</param>
    /// <param name="description">An optional strategy description.</param>
    /// <returns>The new setup id.</returns>
    public int Create(int accountId, string name, string? description = null)
    {
        // Rejects null, empty and whitespace-only names before any connection is opened. For
        // example, "   " throws, while "  Breakout " is stored as "Breakout". The description is
        // stored as given, without trimming, and null is allowed.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using var connection = _connectionFactory.Open();
        // Both statements run as one command on the same connection, so last_insert_rowid()
        // returns the id of this insert. archived_at is left unset, so the new strategy is active
        // at once.
        return connection.QuerySingle<int>(
            """
            INSERT INTO setups (account_id, name, description, created_at)
            VALUES (@accountId, @name, @description, @timestamp);

            SELECT last_insert_rowid();
            """,
            new
            {
                accountId,
                name = name.Trim(),
                description,
                timestamp = DateTimeOffset.UtcNow,
            });
    }

    /// <summary>
    /// Updates the name and description of an existing strategy.
    /// </summary>
    /// <param name="id">The setup id to update.</param>
    /// <param name="name">The new name (required, trimmed).</param>
    /// <param name="description">The new description (optional, may be null).</param>
    public void Update(int id, string name, string? description)
    {
        // Uses the same name rule as Create.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using var connection = _connectionFactory.Open();
        // An unknown id updates no rows and raises no error. archived_at is not touched, so an
        // archived strategy stays archived after a rename.
        connection.Execute(
            "UPDATE setups SET name = @name, description = @description WHERE id = @id;",
            new { id, name = name.Trim(), description });
    }

    /// <summary>
    /// Checks whether any trade references this strategy before deleting it.
    /// </summary>
    /// <param name="id">The setup id to check.</param>
    /// <returns>True if at least one trade references the strategy; otherwise false.</returns>
    public bool IsUsedByAnyTrade(int id)
    {
        using var connection = _connectionFactory.Open();
        // EXISTS yields 0 or 1, which is read as a long and compared with 1.
        return connection.ExecuteScalar<long>(
            "SELECT EXISTS(SELECT 1 FROM trades WHERE setup_id = @id);",
            new { id }) == 1;
    }

    /// <summary>
    /// Hard-deletes a strategy that is not referenced by any trade; also removes its checklist items and their results.
    /// </summary>
    /// <param name="id">The setup id to remove.</param>
    /// <returns>True if the strategy was deleted; false if it is still referenced by a trade (cannot delete).</returns>
    public bool Delete(int id)
    {
        using var connection = _connectionFactory.Open();
        // The usage check and the three deletes share this transaction, so a trade cannot be
        // checked in one state and the strategy deleted in another.
        using var transaction = connection.BeginTransaction();

        var used = connection.ExecuteScalar<long>(
            "SELECT EXISTS(SELECT 1 FROM trades WHERE setup_id = @id);",
            new { id },
            transaction) == 1;

        if (used)
        {
            // Returns before Commit, and nothing has been written yet; disposing the transaction
            // discards it.
            return false;
        }

        // Results must be removed first, because this subquery finds them through checklist_items
        // rows that the next statement deletes; in the other order the results would be left
        // behind.
        connection.Execute(
            """
            DELETE FROM trade_checklist_results
            WHERE checklist_item_id IN (SELECT id FROM checklist_items WHERE setup_id = @id);
            """,
            new { id },
            transaction);

        connection.Execute(
            "DELETE FROM checklist_items WHERE setup_id = @id;",
            new { id },
            transaction);

        // An id with no row deletes nothing, yet the method still returns true.
        connection.Execute(
            "DELETE FROM setups WHERE id = @id;",
            new { id },
            transaction);

        // All three deletes become visible together; an exception before this point leaves every
        // row in place.
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Archives a strategy (sets archived_at) so it no longer appears in active pickers but remains visible in the manager; idempotent for already-archived rows.
    /// </summary>
    /// <param name="id">The setup id to archive.</param>
    public void Archive(int id)
    {
        using var connection = _connectionFactory.Open();
        // The archived_at IS NULL guard keeps the first archive time, so a second call changes
        // nothing.
        connection.Execute(
            "UPDATE setups SET archived_at = @timestamp WHERE id = @id AND archived_at IS NULL;",
            new { id, timestamp = DateTimeOffset.UtcNow });
    }
}
