/*
 * Keeps each strategy's checklist items (checklist_items) and each trade's answers to them
 * (trade_checklist_results) through Dapper. Items are archived rather than deleted, and archived
 * items drop out of every list and count. SaveResults replaces a trade's answers as a whole, and
 * each answer keeps a snapshot of the item's text. The count methods look only at required items
 * of the trade's strategy: a trade whose strategy has none gets no entry.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

public sealed class ChecklistRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public ChecklistRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>The strategy's live items in their sort order.</summary>
    public IReadOnlyList<ChecklistItem> GetItemsForStrategy(int strategyId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ChecklistItem>("""
            SELECT id          AS Id,
                   setup_id    AS StrategyId,
                   text        AS Text,
                   sort_order  AS SortOrder,
                   is_required AS IsRequired,
                   CASE WHEN archived_at IS NULL THEN 0 ELSE 1 END AS IsArchived
            FROM checklist_items
            WHERE setup_id = @strategyId AND archived_at IS NULL
            ORDER BY sort_order, id;
            """, new { strategyId }).AsList();
    }

    public int AddItem(int strategyId, string text, bool isRequired, int sortOrder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        using var connection = _connectionFactory.Open();
        return connection.QuerySingle<int>("""
            INSERT INTO checklist_items (setup_id, text, sort_order, is_required, created_at)
            VALUES (@strategyId, @text, @sortOrder, @isRequired, @timestamp);

            SELECT last_insert_rowid();
            """, new { strategyId, text, sortOrder, isRequired = isRequired ? 1 : 0, timestamp = DateTimeOffset.UtcNow });
    }

    public void UpdateItem(int id, string text, bool isRequired, int sortOrder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        using var connection = _connectionFactory.Open();
        connection.Execute(
            "UPDATE checklist_items SET text = @text, is_required = @isRequired, sort_order = @sortOrder WHERE id = @id;",
            new { id, text, isRequired = isRequired ? 1 : 0, sortOrder });
    }

    /// <summary>Hides the item from its strategy; answers already given keep their snapshot.</summary>
    public void ArchiveItem(int id)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "UPDATE checklist_items SET archived_at = @timestamp WHERE id = @id AND archived_at IS NULL;",
            new { id, timestamp = DateTimeOffset.UtcNow });
    }

    public IReadOnlyList<ChecklistResult> GetResultsForTrade(int tradeId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ChecklistResult>("""
            SELECT trade_id           AS TradeId,
                   checklist_item_id  AS ChecklistItemId,
                   is_met             AS IsMet,
                   item_text_snapshot AS ItemTextSnapshot
            FROM trade_checklist_results
            WHERE trade_id = @tradeId
            ORDER BY checklist_item_id;
            """, new { tradeId }).AsList();
    }

    /// <summary>Replaces the trade's answers with <paramref name="results"/>.</summary>
    public void SaveResults(int tradeId, IReadOnlyList<(int ChecklistItemId, bool IsMet)> results)
    {
        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();
        SaveResults(connection, transaction, tradeId, results);
        transaction.Commit();
    }

    /// <summary>
    /// Replaces the trade's answers inside the caller's transaction; a null or empty list leaves
    /// the trade with none. An answer for an unknown item is not stored.
    /// </summary>
    public static void SaveResults(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int tradeId,
        IReadOnlyList<(int ItemId, bool Met)>? results)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        connection.Execute("DELETE FROM trade_checklist_results WHERE trade_id = @tradeId;", new { tradeId }, transaction);
        if (results is null || results.Count == 0)
            return;

        connection.Execute("""
            INSERT INTO trade_checklist_results (trade_id, checklist_item_id, is_met, item_text_snapshot)
            SELECT @tradeId, id, @isMet, text FROM checklist_items WHERE id = @itemId;
            """,
            results.Select(result => new { tradeId, itemId = result.ItemId, isMet = result.Met ? 1 : 0 }),
            transaction);
    }

    /// <summary>
    /// Per trade with required items on its strategy: how many there are, how many the trade met
    /// and how many it answered at all.
    /// </summary>
    public IReadOnlyDictionary<int, (int Total, int Checked, int Answered)> GetRequiredItemCounts(IEnumerable<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        using var connection = _connectionFactory.Open();
        return connection.Query<(int TradeId, int Total, int Checked, int Answered)>("""
            SELECT t.id                                     AS TradeId,
                   count(*)                                 AS Total,
                   count(CASE WHEN r.is_met = 1 THEN 1 END) AS Checked,
                   count(r.checklist_item_id)               AS Answered
            FROM trades t
            JOIN checklist_items ci ON ci.setup_id = t.setup_id
                                   AND ci.is_required = 1
                                   AND ci.archived_at IS NULL
            LEFT JOIN trade_checklist_results r ON r.trade_id = t.id AND r.checklist_item_id = ci.id
            WHERE t.id IN @tradeIds
            GROUP BY t.id;
            """, new { tradeIds = tradeIds.ToArray() })
            .ToDictionary(row => row.TradeId, row => (row.Total, row.Checked, row.Answered));
    }

    /// <summary>
    /// Whether each trade met every required item, for trades that answered them all; a trade
    /// without required items or with an unanswered one gets no entry.
    /// </summary>
    public IReadOnlyDictionary<int, bool> GetCompletionForTrades(IEnumerable<int> tradeIds) =>
        GetRequiredItemCounts(tradeIds)
            .Where(entry => entry.Value.Answered == entry.Value.Total)
            .ToDictionary(entry => entry.Key, entry => entry.Value.Checked == entry.Value.Total);
}
