/*
 * Edits the strategy, checklist answers and tag links of a batch of trades inside one SQLite
 * transaction. Apply removes duplicate ids and refuses contradictory tag lists. It then has Verify
 * check every trade, strategy, checklist item and tag against the account before anything is
 * written. An exception anywhere skips Commit, and disposing an uncommitted transaction rolls it
 * back. Writes always run in the same order: strategy, checklist answers, tag removal, tag
 * addition. Removal goes first so that a replace-all removal clears old links before the new set
 * is inserted.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

/// <summary>What a <see cref="BulkTradeEditService.Apply"/> call actually changed.</summary>
public sealed record BulkEditResult(
    int Trades,
    bool StrategyChanged,
    int TagLinksAdded,
    int TagLinksRemoved)
{
    /// <summary>
    /// Shared result for calls that change nothing, returned before any connection is opened.
    /// </summary>
    public static readonly BulkEditResult Nothing = new(0, false, 0, 0);
}

/// <summary>
/// Applies an <see cref="BulkTradeEdit"/> to a set of trades, all of them or none of them: one
/// transaction, and a rollback the moment a statement fails or a trade turns out not to belong to
/// the account.
/// </summary>
public sealed class BulkTradeEditService
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public BulkTradeEditService(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns counts taken from the statements themselves: Trades is the number of distinct ids,
    /// and the tag counts are the rows actually deleted or inserted, so a link that already existed
    /// adds nothing.
    /// </summary>
    public BulkEditResult Apply(int accountId, IReadOnlyList<int> tradeIds, BulkTradeEdit edit)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);
        ArgumentNullException.ThrowIfNull(edit);

        if (tradeIds.Count == 0 || edit.IsEmpty)
            return BulkEditResult.Nothing;

        // Duplicates are dropped because Verify compares a COUNT(*) with the array length: ids 3,
        // 3, 4 would match two rows against a length of three and be refused as missing.
        int[] ids = tradeIds.Distinct().ToArray();
        int[] toAdd = edit.TagsToAdd?.Distinct().ToArray() ?? [];
        // Only a Specific removal carries ids; AllExceptAdded leaves this empty and is handled
        // inside RemoveTags.
        int[] toRemove = edit.TagsToRemove is TagRemoval.Specific specific
            ? specific.TagIds.Distinct().ToArray()
            : [];

        // A tag named in both lists is a contradiction, not an instruction, and the service will not
        // pick an order for somebody else's data.
        int[] both = toAdd.Intersect(toRemove).ToArray();
        // Both lists are already distinct, so any overlap is a real conflict, and it is caught
        // before a connection is opened.
        if (both.Length > 0)
        {
            throw new InvalidOperationException(
                $"Tag {both[0]} is set to be both added and removed; " +
                "one tag cannot be two answers to the same question.");
        }

        using var connection = _connectionFactory.Open();
        // Every query, the checks included, runs on this transaction, so leaving by an exception
        // discards everything written so far.
        using var transaction = connection.BeginTransaction();

        // Runs before the first write, so a refusal never leaves a half-edited batch.
        Verify(connection, transaction, accountId, ids, edit, toAdd, toRemove);

        bool strategyChanged = false;
        // A non-null Strategy with a null StrategyId clears the strategy; Verify has already
        // refused checklist answers in that case.
        if (edit.Strategy is { } strategy)
        {
            ApplyStrategy(connection, transaction, ids, strategy.StrategyId);

            // Replace-all, not partial: every trade gets the same checklist answers.
            foreach (int tradeId in ids)
                ChecklistRepository.SaveResults(connection, transaction, tradeId, strategy.Checklist);

            strategyChanged = true;
        }

        // Removal must run before addition. Take AllExceptAdded, a trade tagged 1 and 2, and an
        // add list of 2 and 3: the delete removes two links, the insert then creates two, and 2
        // and 3 remain. The other order would delete the new links as well.
        int removed = edit.TagsToRemove is null ? 0 : RemoveTags(connection, transaction, ids, edit.TagsToRemove, toRemove);
        int added = edit.TagsToAdd is null ? 0 : AddTags(connection, transaction, ids, toAdd);

        transaction.Commit();

        return new BulkEditResult(ids.Length, strategyChanged, added, removed);
    }

    private static void ApplyStrategy(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int[] tradeIds,
        int? strategyId)
    {
        // One statement for the whole selection, not one per trade.
        connection.Execute("""
            UPDATE trades
            SET setup_id = @strategyId, updated_at = @timestamp
            WHERE id IN @tradeIds;
            """,
            new { strategyId, timestamp = DateTimeOffset.UtcNow, tradeIds },
            transaction);
    }

    private static int RemoveTags(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int[] tradeIds,
        TagRemoval removal,
        int[] specificTagIds)
    {
        // The specific id list is ignored here; this branch removes every link of the selected
        // trades.
        if (removal is TagRemoval.AllExceptAdded)
        {
            // Every trade whose ids are in this batch is being given one replacement set, so all of
            // its current tags go whether or not it is about to be given them back.
            return connection.Execute(
                "DELETE FROM trade_tags WHERE trade_id IN @tradeIds;",
                new { tradeIds },
                transaction);
        }

        // A Specific removal with no ids skips the query. The query maps each tag to the root of
        // its merge chain: if tag 5 was merged into 7, the chain holds (7,7) and (5,7), so
        // removing 7 deletes links to both 5 and 7.
        if (specificTagIds.Length == 0)
            return 0;

        // A tag that was merged into another keeps its old links, so removing the surviving tag
        // also removes the links of every tag that was merged into it.
        return connection.Execute("""
            WITH RECURSIVE chain (original_id, resolved_id) AS (
                SELECT id, id FROM tags WHERE merged_into_id IS NULL
                UNION ALL
                SELECT t.id, c.resolved_id
                FROM tags t JOIN chain c ON t.merged_into_id = c.original_id
            )
            DELETE FROM trade_tags
            WHERE trade_id IN @tradeIds
              AND tag_id IN (SELECT original_id FROM chain WHERE resolved_id IN @tagIds);
            """,
            new { tradeIds, tagIds = specificTagIds },
            transaction);
    }

    private static int AddTags(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int[] tradeIds,
        int[] tagIds)
    {
        // No tag ids means no pairs and no statement. With two trades and three tags, Dapper runs
        // six inserts and sums the rows they affect.
        if (tagIds.Length == 0)
            return 0;

        // Dapper runs the insert once for each trade/tag pair of the cross product, all inside the
        // one transaction; pairs that already exist are ignored.
        return connection.Execute(
            "INSERT OR IGNORE INTO trade_tags (trade_id, tag_id) VALUES (@tradeId, @tagId);",
            from tradeId in tradeIds from tagId in tagIds select new { tradeId, tagId },
            transaction);
    }

    /// <summary>
    /// Everything that must be true before anything is written. These are the checks that would
    /// otherwise surface as a foreign-key error nobody sees, or a tag assigned across the account
    /// boundary, both of which are worse than a refusal.
    /// </summary>
    private static void Verify(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int accountId,
        int[] tradeIds,
        BulkTradeEdit edit,
        int[] toAdd,
        int[] toRemove)
    {
        // The account check comes first, so a batch that holds another account's trade is reported
        // as foreign even when other ids are also missing.
        int? foreign = connection.QueryFirstOrDefault<int?>(
            "SELECT id FROM trades WHERE id IN @tradeIds AND account_id <> @accountId LIMIT 1;",
            new { tradeIds, accountId },
            transaction);
        if (foreign is not null)
            throw new InvalidOperationException($"Trade {foreign.Value} does not belong to account {accountId}.");

        int found = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM trades WHERE id IN @tradeIds;",
            new { tradeIds },
            transaction);
        // Reliable only because the ids are distinct; trades deleted since the selection was made
        // make the count fall short.
        if (found != tradeIds.Length)
            throw new InvalidOperationException($"{tradeIds.Length - found} of the {tradeIds.Length} trades no longer exist.");

        // The same account check for the strategy: a strategy id from another account must not be
        // written onto these trades.
        if (edit.Strategy is { StrategyId: { } strategyId })
        {
            int belongs = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM setups WHERE id = @strategyId AND account_id = @accountId;",
                new { strategyId, accountId },
                transaction);
            if (belongs == 0)
                throw new InvalidOperationException($"Strategy {strategyId} does not belong to account {accountId}.");

            // A checklist answer for a criterion of a different strategy could not be saved
            // afterwards either, but by then the strategy would already have been replaced.
            int[] itemIds = edit.Strategy.Checklist?.Select(answer => answer.ItemId).ToArray() ?? [];
            if (itemIds.Length > 0)
            {
                // An answer whose item belongs to another strategy, or does not exist, drops this
                // count below the number of answers.
                int ofStrategy = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM checklist_items WHERE id IN @itemIds AND setup_id = @strategyId;",
                    new { itemIds, strategyId },
                    transaction);
                if (ofStrategy != itemIds.Length)
                    throw new InvalidOperationException($"Checklist answers were given for criteria that do not belong to strategy {strategyId}.");
            }
        }
        else if (edit.Strategy is { Checklist.Count: > 0 })
        {
            // Reached only when Strategy is non-null but its id is null; a null Strategy passes,
            // because its checklist is never touched.
            throw new InvalidOperationException("Checklist answers were given while the strategy is being cleared.");
        }

        // Both tag lists are distinct, so the count in VerifyTagsBelong must equal the array
        // length exactly.
        VerifyTagsBelong(connection, transaction, accountId, toAdd, "added");
        VerifyTagsBelong(connection, transaction, accountId, toRemove, "removed");
    }

    private static void VerifyTagsBelong(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int accountId,
        int[] tagIds,
        string verb)
    {
        // An empty list, such as the removal list under AllExceptAdded, needs no query.
        if (tagIds.Length == 0)
            return;

        int belong = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM tags WHERE id IN @tagIds AND account_id = @accountId;",
            new { tagIds, accountId },
            transaction);
        if (belong != tagIds.Length)
            throw new InvalidOperationException($"Some tags to be {verb} do not belong to account {accountId}.");
    }
}
