/*
 * Reads and writes trade executions in SQLite, translating the execution role between the enum and
 * a fixed set of lowercase text values. Single inserts and reads each open and dispose their own
 * connection from the factory. Batch inserts instead run on a connection and transaction the
 * caller owns. The same role constants are used when writing parameters and inside the CASE
 * expression that turns stored text back into enum numbers on reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Persists <see cref="Execution"/> rows. The <c>role</c> column is stored as
/// TEXT and mapped by hand to keep the storage format under our control.
/// </summary>
public sealed class ExecutionRepository
{
    /// <summary>
    /// These strings are the exact values stored in the role column; writing uses them in
    /// RoleToText and reading matches them in the SelectColumns CASE, so both sides change
    /// together, but rows already holding an old spelling would then read back with a NULL role.
    /// </summary>
    private const string RoleEntry = "entry";
    private const string RoleScaleIn = "scale_in";
    private const string RoleScaleOut = "scale_out";
    private const string RoleExit = "exit";

    private readonly SqliteConnectionFactory _connectionFactory;

    public ExecutionRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>Inserts a single execution and returns the generated row id.</summary>
    public int Insert(Execution execution)
    {
        ArgumentNullException.ThrowIfNull(execution);

        const string sql =
            """
            INSERT INTO executions (
                trade_id, account_id, instrument_id, side, role,
                quantity, price, executed_at, commission_minor,
                external_id, import_batch_id, created_at)
            VALUES (
                @TradeId, @AccountId, @InstrumentId, @Side, @Role,
                @Quantity, @Price, @ExecutedAt, @CommissionMinor,
                @ExternalId, @ImportBatchId, @CreatedAt);

            SELECT last_insert_rowid();
            """;

        using var connection = _connectionFactory.Open();
        // The INSERT and SELECT last_insert_rowid() run as one command on the same connection, so
        // the returned value is the id of the row just inserted.
        return connection.QuerySingle<int>(sql, ToParameters(execution));
    }

    /// <summary>
    /// Inserts a batch of executions within the caller's transaction (import apply).
    /// Uses <c>@TradeId</c> as supplied — the caller is expected to populate it.
    /// </summary>
    public void InsertBatch(
        IEnumerable<Execution> executions,
        System.Data.IDbConnection connection,
        System.Data.IDbTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(executions);
        ArgumentNullException.ThrowIfNull(connection);

        const string sql =
            """
            INSERT INTO executions (
                trade_id, account_id, instrument_id, side, role,
                quantity, price, executed_at, commission_minor,
                external_id, import_batch_id, created_at)
            VALUES (
                @TradeId, @AccountId, @InstrumentId, @Side, @Role,
                @Quantity, @Price, @ExecutedAt, @CommissionMinor,
                @ExternalId, @ImportBatchId, @CreatedAt);
            """;

        // Each execution is a separate INSERT inside the caller's transaction and nothing is
        // committed here; if one row fails, the exception leaves earlier rows pending for the
        // caller to commit or roll back, and an empty sequence inserts nothing.
        foreach (var execution in executions)
        {
            connection.Execute(sql, ToParameters(execution), transaction);
        }
    }

    /// <summary>Returns all executions for a parent trade, ordered by execution time.</summary>
    public IReadOnlyList<Execution> GetByTradeId(int tradeId)
    {
        // Ordering by id after executed_at keeps executions with the same timestamp in insertion
        // order, so repeated reads return a stable sequence.
        var sql = SelectColumns + " WHERE trade_id = @tradeId ORDER BY executed_at, id;";

        using var connection = _connectionFactory.Open();
        return connection.Query<Execution>(sql, new { tradeId }).AsList();
    }

    /// <summary>
    /// Returns the set of existing external ids for an account, used to skip
    /// rows already imported.
    /// </summary>
    public HashSet<string> GetExistingExternalIds(int accountId)
    {
        const string sql =
            "SELECT external_id FROM executions " +
            "WHERE account_id = @accountId AND external_id IS NOT NULL;";

        using var connection = _connectionFactory.Open();
        // Ordinal comparison treats ids differing only in letter case as different; NULL ids are
        // filtered in SQL, so the set never contains null.
        return connection.Query<string>(sql, new { accountId }).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Property names match the @ placeholders in both INSERT statements; only Role is transformed,
    /// from the enum to its stored text.
    /// </summary>
    private static object ToParameters(Execution e) => new
    {
        e.TradeId,
        e.AccountId,
        e.InstrumentId,
        e.Side,
        Role = RoleToText(e.Role),
        e.Quantity,
        e.Price,
        e.ExecutedAt,
        e.CommissionMinor,
        e.ExternalId,
        e.ImportBatchId,
        e.CreatedAt,
    };

    /// <summary>
    /// A null role is stored as NULL; an enum value outside the four handled ones throws before the
    /// row's statement runs, so in InsertBatch earlier rows are already pending in the transaction.
    /// </summary>
    private static string? RoleToText(ExecutionRole? role) => role switch
    {
        null => null,
        ExecutionRole.Entry => RoleEntry,
        ExecutionRole.ScaleIn => RoleScaleIn,
        ExecutionRole.ScaleOut => RoleScaleOut,
        ExecutionRole.Exit => RoleExit,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, null),
    };

    /// <summary>
    /// Built once per type: the interpolation inlines the role text and the enum's integer values
    /// as SQL literals, so for example a stored 'scale_out' comes back as the number of
    /// ExecutionRole.ScaleOut, which Dapper maps to the enum. Text matching no WHEN yields NULL.
    /// </summary>
    private static readonly string SelectColumns =
        $"""
        SELECT id                AS Id,
               trade_id          AS TradeId,
               account_id        AS AccountId,
               instrument_id     AS InstrumentId,
               side              AS Side,
               CASE role
                   WHEN '{RoleEntry}'    THEN {(int)ExecutionRole.Entry}
                   WHEN '{RoleScaleIn}'  THEN {(int)ExecutionRole.ScaleIn}
                   WHEN '{RoleScaleOut}' THEN {(int)ExecutionRole.ScaleOut}
                   WHEN '{RoleExit}'     THEN {(int)ExecutionRole.Exit}
               END               AS Role,
               quantity          AS Quantity,
               price             AS Price,
               executed_at       AS ExecutedAt,
               commission_minor  AS CommissionMinor,
               external_id       AS ExternalId,
               import_batch_id   AS ImportBatchId,
               created_at        AS CreatedAt
        FROM executions
        """;
}
