/*
 * Maps Trade objects to and from the trades table with Dapper. Each call opens a fresh connection
 * from the factory and disposes it before returning. Writes go through ToParameters, which turns
 * the direction and status enums into the text constants and adds one UTC timestamp. Reads go
 * through SelectColumns, which aliases the snake_case columns to Trade property names and turns
 * that same text back into the integers 1 and 2. Both sides must use the same constants, or the
 * CASE yields NULL. Only UpdateTradingDays opens its own transaction, and the second Insert
 * overload joins the caller's.
 */
using Dapper;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Persistence for <see cref="Trade"/>. The direction and status columns are persisted as text
/// and mapped back to their enum values when read.
/// </summary>
public sealed class TradeRepository
{
    /// <summary>
    /// Shared by every method; because each call opens its own connection, no connection or
    /// transaction is held between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    public TradeRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);

        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Inserts <paramref name="trade"/> and returns the generated identifier. Both timestamps
    /// are stamped in UTC at write time.
    /// </summary>
    public int Insert(Trade trade)
    {
        ArgumentNullException.ThrowIfNull(trade);

        using var connection = _connectionFactory.Open();
        // InsertSql ends with SELECT last_insert_rowid(), and QuerySingle reads that single value
        // as the new id; created_at and updated_at both receive the same instant.
        return connection.QuerySingle<int>(InsertSql, ToParameters(trade, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Inserts <paramref name="trade"/> through a connection and transaction supplied by the
    /// caller, so the insert commits or aborts together with the caller's other work;
    /// <see cref="Insert(Trade)"/> runs the same statement on a connection of its own.
    /// </summary>
    public int Insert(Trade trade, System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(trade);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        // Nothing is committed here, so the returned id is only final once the caller commits, and
        // the row disappears if the caller's transaction rolls back.
        return connection.QuerySingle<int>(InsertSql, ToParameters(trade, DateTimeOffset.UtcNow), transaction);
    }

    /// <summary>Updates every column of <paramref name="trade"/>, stamping <c>updated_at</c>.</summary>
    public void Update(Trade trade)
    {
        ArgumentNullException.ThrowIfNull(trade);

        const string sql = """
            UPDATE trades SET
                account_id        = @AccountId,
                instrument_id     = @InstrumentId,
                setup_id          = @StrategyId,
                direction         = @Direction,
                status            = @Status,
                opened_at         = @OpenedAt,
                closed_at         = @ClosedAt,
                trading_day       = @TradingDay,
                entry_hour        = @EntryHour,
                weekday           = @Weekday,
                quantity          = @Quantity,
                avg_entry_price   = @AvgEntryPrice,
                avg_exit_price    = @AvgExitPrice,
                stop_loss_price   = @StopLossPrice,
                take_profit_price = @TakeProfitPrice,
                gross_pnl_minor   = @GrossPnlMinor,
                commission_minor  = @CommissionMinor,
                swap_minor        = @SwapMinor,
                net_pnl_minor     = @NetPnlMinor,
                r_multiple        = @RMultiple,
                duration_seconds  = @DurationSeconds,
                notes             = @Notes,
                updated_at        = @Timestamp
            WHERE id = @Id;
            """;

        using var connection = _connectionFactory.Open();
        // Rows are matched on Id and the affected-row count is ignored, so an unknown id changes
        // nothing and raises no error; created_at is not in the SET list, so it keeps its insert
        // value.
        connection.Execute(sql, ToParameters(trade, DateTimeOffset.UtcNow));
    }

    /// <summary>Retrieves a trade by identifier, or <see langword="null"/> when none exists.</summary>
    public Trade? GetById(int id)
    {
        using var connection = _connectionFactory.Open();
        // Returns null when no row matches; QuerySingleOrDefault would throw if more than one row
        // matched.
        return connection.QuerySingleOrDefault<Trade>(SelectColumns + " WHERE id = @id;", new { id });
    }

    /// <summary>
    /// The instrument on the account's most recently opened trade, or <see langword="null"/>
    /// when the account has no trades.
    /// </summary>
    public int? GetMostRecentInstrumentId(int accountId)
    {
        using var connection = _connectionFactory.Open();
        // Ties on opened_at go to the larger id; with no rows, QuerySingleOrDefault gives null.
        return connection.QuerySingleOrDefault<int?>(
            """
            SELECT instrument_id FROM trades
            WHERE account_id = @accountId
            ORDER BY opened_at DESC, id DESC LIMIT 1;
            """,
            new { accountId });
    }

    /// <summary>
    /// The oldest <c>created_at</c> in the journal, or <see langword="null"/> for an
    /// empty one, read without loading any trades.
    /// </summary>
    public DateTimeOffset? GetEarliestCreatedAt()
    {
        using var connection = _connectionFactory.Open();
        // MIN over an empty table yields one row holding NULL, which comes back as null rather
        // than as an error.
        return connection.QuerySingleOrDefault<DateTimeOffset?>(
            "SELECT MIN(created_at) FROM trades;");
    }

    /// <summary>
    /// The most recent instant a trade or attachment was written to the journal, or
    /// <see langword="null"/> for an empty one.
    /// </summary>
    public DateTimeOffset? GetLatestWrittenAt()
    {
        using var connection = _connectionFactory.Open();
        // Each inner MAX is NULL when its table is empty, and the outer MAX skips NULLs, so one
        // non-empty source is enough and three empty ones give null. Example: newest trade created
        // 10:00 and updated 11:30, newest attachment 11:00, gives 11:30.
        return connection.QuerySingleOrDefault<DateTimeOffset?>(
            """
            SELECT MAX(stamp) FROM (
                SELECT MAX(created_at) AS stamp FROM trades
                UNION ALL SELECT MAX(updated_at) FROM trades
                UNION ALL SELECT MAX(created_at) FROM attachments
            );
            """);
    }

    /// <summary>
    /// Every trade belonging to <paramref name="accountId"/>, most recent first. An empty
    /// collection is returned when the account has no trades.
    /// </summary>
    public IReadOnlyList<Trade> GetAll(int accountId)
    {
        using var connection = _connectionFactory.Open();
        // Ties on opened_at fall back to id descending, so the order is the same on every call;
        // Dapper's Query buffers by default, so the list is complete before the connection closes.
        return connection.Query<Trade>(
                SelectColumns + " WHERE account_id = @accountId ORDER BY opened_at DESC, id DESC;",
                new { accountId })
            .AsList();
    }

    /// <summary>
    /// The subset of <paramref name="tradeIds"/> that belong to <paramref name="accountId"/>.
    /// Unknown ids are dropped rather than reported.
    /// </summary>
    public IReadOnlyList<int> FilterByAccount(int accountId, IReadOnlyList<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);
        // Returns early on an empty list, so no IN clause without values is ever sent.
        if (tradeIds.Count == 0)
        {
            return [];
        }

        using var connection = _connectionFactory.Open();
        // Dapper expands IN @tradeIds into one parameter per id. Each matching row comes back
        // once, so duplicate input ids collapse, and with no ORDER BY the result order is whatever
        // SQLite returns. Example: ids 3, 7 and 9, where only 3 and 9 belong to the account, give
        // 3 and 9.
        return connection.Query<int>(
                "SELECT id FROM trades WHERE id IN @tradeIds AND account_id = @accountId;",
                new { tradeIds = tradeIds.ToArray(), accountId })
            .AsList();
    }

    /// <summary>
    /// Every closed trade belonging to <paramref name="accountId"/>, most recent first.
    /// </summary>
    public IReadOnlyList<Trade> GetClosed(int accountId)
    {
        using var connection = _connectionFactory.Open();
        // The 'closed' literal must equal StatusClosed, the text that ToParameters writes for
        // TradeStatus.Closed.
        return connection.Query<Trade>(
                SelectColumns + " WHERE account_id = @accountId AND status = 'closed' ORDER BY opened_at DESC, id DESC;",
                new { accountId })
            .AsList();
    }

    /// <summary>
    /// Every closed trade belonging to <paramref name="accountId"/>, oldest first by closing
    /// time.
    /// </summary>
    public IReadOnlyList<Trade> GetClosedChronological(int accountId)
    {
        using var connection = _connectionFactory.Open();
        // Sorted by closed_at rather than opened_at, with id as the tie-breaker, for callers that
        // walk trades in the order they were closed.
        return connection.Query<Trade>(
                SelectColumns + " WHERE account_id = @accountId AND status = 'closed' ORDER BY closed_at ASC, id ASC;",
                new { accountId })
            .AsList();
    }

    /// <summary>
    /// Rewrites the trading-day fields of many trades in one transaction. Returns the number
    /// of rows changed.
    /// </summary>
    public int UpdateTradingDays(IReadOnlyList<TradingDayAssignment> assignments)
    {
        ArgumentNullException.ThrowIfNull(assignments);
        // An empty list returns 0 without opening a connection.
        if (assignments.Count == 0)
        {
            return 0;
        }

        const string sql = """
            UPDATE trades
            SET trading_day = @TradingDay,
                entry_hour  = @EntryHour,
                weekday     = @Weekday
            WHERE id = @TradeId;
            """;

        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();
        // Dapper runs the statement once per assignment, binding TradeId, TradingDay, EntryHour
        // and Weekday from each, and sums the affected rows. An id with no row adds 0, so the
        // result can be lower than the list's count.
        var changed = connection.Execute(sql, assignments, transaction);
        // If any statement throws, Commit is never reached and disposing the transaction rolls
        // every assignment back, so the batch applies in full or not at all.
        transaction.Commit();

        return changed;
    }

    /// <summary>Builds the named parameters shared by insert and update statements.</summary>
    private static object ToParameters(Trade trade, DateTimeOffset timestamp) => new
    {
        trade.Id,
        trade.AccountId,
        trade.InstrumentId,
        trade.StrategyId,
        Direction = trade.Direction == TradeDirection.Long ? DirectionLong : DirectionShort,
        Status = trade.Status == TradeStatus.Closed ? StatusClosed : StatusOpen,
        trade.OpenedAt,
        trade.ClosedAt,
        trade.TradingDay,
        trade.EntryHour,
        trade.Weekday,
        trade.Quantity,
        trade.AvgEntryPrice,
        trade.AvgExitPrice,
        trade.StopLossPrice,
        trade.TakeProfitPrice,
        trade.GrossPnlMinor,
        trade.CommissionMinor,
        trade.SwapMinor,
        trade.NetPnlMinor,
        trade.RMultiple,
        trade.DurationSeconds,
        trade.Notes,
        trade.Source,
        trade.ImportBatchId,
        Timestamp = timestamp
    };

    /// <summary>
    /// The text stored in the direction and status columns; the same constants feed both the writes
    /// in ToParameters and the CASE mappings in SelectColumns.
    /// </summary>
    private const string DirectionLong = "long";
    private const string DirectionShort = "short";
    private const string StatusOpen = "open";
    private const string StatusClosed = "closed";

    private const string InsertSql = """
        INSERT INTO trades (
            account_id, instrument_id, setup_id, direction, status,
            opened_at, closed_at, trading_day, entry_hour, weekday,
            quantity, avg_entry_price, avg_exit_price, stop_loss_price, take_profit_price,
            gross_pnl_minor, commission_minor, swap_minor, net_pnl_minor,
            r_multiple, duration_seconds, notes, source, import_batch_id, created_at, updated_at)
        VALUES (
            @AccountId, @InstrumentId, @StrategyId, @Direction, @Status,
            @OpenedAt, @ClosedAt, @TradingDay, @EntryHour, @Weekday,
            @Quantity, @AvgEntryPrice, @AvgExitPrice, @StopLossPrice, @TakeProfitPrice,
            @GrossPnlMinor, @CommissionMinor, @SwapMinor, @NetPnlMinor,
            @RMultiple, @DurationSeconds, @Notes, @Source, @ImportBatchId, @Timestamp, @Timestamp);

        SELECT last_insert_rowid();
        """;

    /// <summary>
    /// The {1} and {2} holes interpolate the integers 1 and 2, so 'long' reads as 1, 'short' as 2,
    /// 'open' as 1 and 'closed' as 2. These must match the underlying values of TradeDirection and
    /// TradeStatus for Dapper's enum mapping, and any other stored text yields NULL. Each alias
    /// must match a Trade property name.
    /// </summary>
    private static readonly string SelectColumns = $"""
        SELECT id               AS Id,
               account_id       AS AccountId,
               instrument_id    AS InstrumentId,
               setup_id         AS StrategyId,
               CASE direction
                   WHEN '{DirectionLong}'  THEN {1}
                   WHEN '{DirectionShort}' THEN {2}
               END              AS Direction,
               CASE status
                   WHEN '{StatusOpen}'   THEN {1}
                   WHEN '{StatusClosed}' THEN {2}
               END              AS Status,
               opened_at        AS OpenedAt,
               closed_at        AS ClosedAt,
               trading_day      AS TradingDay,
               entry_hour       AS EntryHour,
               weekday          AS Weekday,
               quantity         AS Quantity,
               avg_entry_price  AS AvgEntryPrice,
               avg_exit_price   AS AvgExitPrice,
               stop_loss_price  AS StopLossPrice,
               take_profit_price AS TakeProfitPrice,
               gross_pnl_minor  AS GrossPnlMinor,
               commission_minor AS CommissionMinor,
               swap_minor       AS SwapMinor,
               net_pnl_minor    AS NetPnlMinor,
               r_multiple       AS RMultiple,
               duration_seconds AS DurationSeconds,
               notes            AS Notes,
               source           AS Source,
               import_batch_id  AS ImportBatchId
        FROM trades
        """;
}
