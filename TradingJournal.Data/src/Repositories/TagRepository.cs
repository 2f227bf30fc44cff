/*
 * Keeps each account's tags in SQLite through Dapper, opening a fresh connection from the factory
 * in every method so no connection or transaction outlives a call. Reads share one column list
 * that maps snake_case columns onto Tag properties. Delete and RemoveFromTradesAndDelete check
 * references before removing anything. Merge only records a pointer on the source tag and moves no
 * trade rows. The trade lookups follow those pointers at read time with a recursive query, so
 * callers always see the tag at the end of each merge chain.
 */
using Dapper;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tags;

namespace TradingJournal.Data.Repositories;

public sealed class TagRepository
{
    /// <summary>
    /// Aliases match Tag property names so Dapper maps by name, and IsArchived is derived as 0 or 1
    /// because the table stores a timestamp rather than a flag; callers append a clause that starts
    /// with a space.
    /// </summary>
    private const string SelectColumns = """
        SELECT id             AS Id,
               account_id     AS AccountId,
               tag_group_id   AS TagGroupId,
               name           AS Name,
               color          AS Color,
               description    AS Description,
               merged_into_id AS MergedIntoId,
               CASE WHEN archived_at IS NULL THEN 0 ELSE 1 END AS IsArchived
        FROM tags
        """;

    private readonly SqliteConnectionFactory _connectionFactory;

    public TagRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);

        _connectionFactory = connectionFactory;
    }

    public IReadOnlyList<TagGroup> GetGroups()
    {
        using var connection = _connectionFactory.Open();

        // Not filtered by account, so every account sees the same groups, ordered by sort_order.
        return connection.Query<TagGroup>("""
            SELECT id AS Id, code AS Code, name AS Name, sort_order AS SortOrder
            FROM tag_groups
            ORDER BY sort_order;
            """).AsList();
    }

    public IReadOnlyList<Tag> GetAll(int accountId)
    {
        using var connection = _connectionFactory.Open();

        // Unlike GetActive, this includes archived and merged-away tags, ordered by group and then
        // by name.
        return connection.Query<Tag>(
                SelectColumns + " WHERE account_id = @accountId ORDER BY tag_group_id, name;",
                new { accountId })
            .AsList();
    }

    /// <summary>
    /// Tags a picker may offer: not archived and not merged away.
    /// </summary>
    public IReadOnlyList<Tag> GetActive(int accountId)
    {
        using var connection = _connectionFactory.Open();

        return connection.Query<Tag>(
                SelectColumns +
                " WHERE account_id = @accountId AND archived_at IS NULL AND merged_into_id IS NULL " +
                "ORDER BY name;",
                new { accountId })
            .AsList();
    }

    public IReadOnlyList<Tag> GetByGroup(int accountId, int tagGroupId)
    {
        using var connection = _connectionFactory.Open();

        // Archived and merged-away tags are included here too.
        return connection.Query<Tag>(
                SelectColumns + " WHERE account_id = @accountId AND tag_group_id = @tagGroupId ORDER BY name;",
                new { accountId, tagGroupId })
            .AsList();
    }

    public int Create(int accountId, int tagGroupId, string name, string? color = null, string? description = null)
    {
        // A null or whitespace-only name throws before any connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using var connection = _connectionFactory.Open();

        // The insert and last_insert_rowid() run as one command on the same connection, so the
        // returned ID is the row just inserted. The stored name is trimmed, while normalized_name
        // comes from TagName.Normalize applied to the untrimmed input.
        return connection.QuerySingle<int>("""
            INSERT INTO tags (account_id, tag_group_id, name, normalized_name, color, description, created_at)
            VALUES (@accountId, @tagGroupId, @name, @normalizedName, @color, @description, @timestamp);

            SELECT last_insert_rowid();
            """, new
            {
                accountId,
                tagGroupId,
                name = name.Trim(),
                normalizedName = TagName.Normalize(name),
                color,
                description,
                timestamp = DateTimeOffset.UtcNow,
            });
    }

    public void Rename(int id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using var connection = _connectionFactory.Open();

        // Name and normalized_name are written together so they stay in step; an unknown id
        // updates no row and raises no error.
        connection.Execute("""
            UPDATE tags SET name = @name, normalized_name = @normalizedName WHERE id = @id;
            """, new { id, name = name.Trim(), normalizedName = TagName.Normalize(name) });
    }

    public void Archive(int id)
    {
        using var connection = _connectionFactory.Open();

        // The archived_at IS NULL condition keeps the first archive timestamp, so archiving an
        // already archived tag changes nothing.
        connection.Execute("""
            UPDATE tags SET archived_at = @timestamp WHERE id = @id AND archived_at IS NULL;
            """, new { id, timestamp = DateTimeOffset.UtcNow });
    }

    public TagUsage CountUsage(int id)
    {
        using var connection = _connectionFactory.Open();

        // Each subquery counts one kind of reference. An unused or nonexistent id yields three
        // zeros.
        var row = connection.QuerySingle<UsageRow>("""
            SELECT
                (SELECT count(*) FROM trade_tags WHERE tag_id = @id) AS Trades,
                (SELECT count(*) FROM tag_rules WHERE tag_id = @id) AS AutoTagRules,
                (SELECT count(*) FROM tags WHERE merged_into_id = @id) AS MergedFrom;
            """, new { id });

        // SQLite count(*) yields 64-bit values, read into UsageRow's long properties and narrowed
        // to int here.
        return new TagUsage((int)row.Trades, (int)row.AutoTagRules, (int)row.MergedFrom);
    }

    public bool Delete(int id)
    {
        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        // EXISTS combined with OR evaluates to the integer 1 or 0. Any trade link, tag rule, or
        // tag merged into this one blocks the delete.
        if (connection.ExecuteScalar<long>("""
                SELECT EXISTS(SELECT 1 FROM trade_tags WHERE tag_id = @id)
                    OR EXISTS(SELECT 1 FROM tag_rules WHERE tag_id = @id)
                    OR EXISTS(SELECT 1 FROM tags WHERE merged_into_id = @id);
                """, new { id }, transaction) == 1)
        {
            // Leaving without Commit lets the transaction's disposal roll it back, so nothing is
            // changed.
            return false;
        }

        connection.Execute("DELETE FROM tags WHERE id = @id;", new { id }, transaction);
        transaction.Commit();

        // True is also returned when no tag with this id existed, since the DELETE simply affects
        // no rows.
        return true;
    }

    public int? RemoveFromTradesAndDelete(int id)
    {
        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        // Trade links do not block this path, but rules, tags merged into this one, or this tag
        // itself being merged into another all return null.
        if (connection.ExecuteScalar<long>("""
                SELECT EXISTS(SELECT 1 FROM tag_rules WHERE tag_id = @id)
                    OR EXISTS(SELECT 1 FROM tags WHERE merged_into_id = @id)
                    OR EXISTS(SELECT 1 FROM tags WHERE id = @id AND merged_into_id IS NOT NULL);
                """, new { id }, transaction) == 1)
        {
            return null;
        }

        // The count of removed trade links becomes the result, so an unused tag that gets deleted
        // returns 0 rather than null.
        var removed = connection.Execute("DELETE FROM trade_tags WHERE tag_id = @id;", new { id }, transaction);
        connection.Execute("DELETE FROM tags WHERE id = @id;", new { id }, transaction);
        // Link removal and tag deletion commit together, so neither half persists alone.
        transaction.Commit();

        return removed;
    }

    public void Merge(int sourceId, int targetId)
    {
        using var connection = _connectionFactory.Open();

        // Both tags are read in one query and keyed by Id, so a missing row shows up as a failed
        // lookup below.
        var tags = connection.Query<Tag>(SelectColumns + " WHERE id IN (@sourceId, @targetId);", new { sourceId, targetId })
            .ToDictionary(tag => tag.Id);

        if (!tags.TryGetValue(sourceId, out var source))
        {
            throw new InvalidOperationException($"Tag {sourceId} does not exist.");
        }

        if (!tags.TryGetValue(targetId, out var target))
        {
            throw new InvalidOperationException($"Tag {targetId} does not exist.");
        }

        if (source.AccountId != target.AccountId)
        {
            throw new InvalidOperationException(
                $"Tag {sourceId} (account {source.AccountId}) cannot be merged into " +
                $"tag {targetId} (account {target.AccountId}): they belong to different accounts.");
        }

        if (!TagMerge.CanMerge(source, target))
        {
            throw new InvalidOperationException(
                $"Tag {sourceId} (group {source.TagGroupId}) cannot be merged into " +
                $"tag {targetId} (group {target.TagGroupId}): they must be in the same group.");
        }

        // The whole account's id-to-merged_into_id map is loaded so TagMerge.WouldCreateCycle can
        // follow chains in memory instead of querying once per step.
        var mergedInto = connection
            .Query<(int Id, int? MergedIntoId)>(
                "SELECT id AS Id, merged_into_id AS MergedIntoId FROM tags WHERE account_id = @accountId;",
                new { accountId = source.AccountId })
            .ToDictionary(row => row.Id, row => row.MergedIntoId);

        if (TagMerge.WouldCreateCycle(sourceId, targetId, mergedInto))
        {
            throw new InvalidOperationException(
                $"Merging tag {sourceId} into tag {targetId} would create a cycle: " +
                $"tag {targetId} already reaches {sourceId} through its merge chain.");
        }

        // Only the source row changes; its trade_tags rows stay as they are and are resolved to
        // the target when read. Example: with 1 merged into 2 and then 2 merged into 3, a trade
        // tagged 1 is reported with tag 3.
        connection.Execute(
            "UPDATE tags SET merged_into_id = @targetId WHERE id = @sourceId;",
            new { sourceId, targetId });
    }

    // Resolves each tag to its canonical ID at read time: a trade stays tagged with merged-away
    // tags, but callers see the tag at the end of its merge chain.
    public IReadOnlyDictionary<int, IReadOnlyList<int>> GetTagIdsByTradeIds(IEnumerable<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        using var connection = _connectionFactory.Open();

        // The anchor holds every root tag mapped to itself, and each recursive step adds the tags
        // pointing at an already chained tag, inheriting its root. Example: with 1→2, 2→3 and 3 a
        // root, chain yields (3,3), (2,3), (1,3). GROUP BY collapses duplicates when a trade
        // carries both a merged tag and its target. Trades with no tags are absent from the
        // dictionary rather than mapped to an empty list.
        return connection.Query<(int TradeId, int TagId)>("""
            WITH RECURSIVE chain (original_id, resolved_id) AS (
                SELECT id, id FROM tags WHERE merged_into_id IS NULL
                UNION ALL
                SELECT t.id, c.resolved_id
                FROM tags t JOIN chain c ON t.merged_into_id = c.original_id
            )
            SELECT tt.trade_id AS TradeId, c.resolved_id AS TagId
            FROM trade_tags tt
            JOIN chain c ON tt.tag_id = c.original_id
            WHERE tt.trade_id IN @tradeIds
            GROUP BY tt.trade_id, c.resolved_id;
            """, new { tradeIds = tradeIds.ToArray() })
            .GroupBy(row => row.TradeId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<int>)group.Select(row => row.TagId).ToList());
    }

    // GetTagIdsByTradeIds plus tags from Tag Rules with a result for the trade, so automatically
    // tagged trades count as tagged. Dismissed results are excluded.
    public IReadOnlyDictionary<int, IReadOnlyList<int>> GetEffectiveTagIdsByTradeIds(IEnumerable<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        using var connection = _connectionFactory.Open();

        // Rule results reach a tag through tag_rules.tag_id and are resolved through the same
        // chain. UNION, not UNION ALL, removes the pair that appears when a tag is both assigned
        // manually and produced by a rule.
        return connection.Query<(int TradeId, int TagId)>("""
            WITH RECURSIVE chain (original_id, resolved_id) AS (
                SELECT id, id FROM tags WHERE merged_into_id IS NULL
                UNION ALL
                SELECT t.id, c.resolved_id
                FROM tags t JOIN chain c ON t.merged_into_id = c.original_id
            )
            SELECT tt.trade_id AS TradeId, c.resolved_id AS TagId
            FROM trade_tags tt
            JOIN chain c ON tt.tag_id = c.original_id
            WHERE tt.trade_id IN @tradeIds

            UNION

            SELECT atr.trade_id AS TradeId, c.resolved_id AS TagId
            FROM auto_tag_results atr
            JOIN tag_rules tr ON tr.id = atr.tag_rule_id
            JOIN chain c ON tr.tag_id = c.original_id
            WHERE atr.trade_id IN @tradeIds AND atr.dismissed_at IS NULL;
            """, new { tradeIds = tradeIds.ToArray() })
            .GroupBy(row => row.TradeId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<int>)group.Select(row => row.TagId).ToList());
    }

    // Tags from undismissed auto results minus Tags added manually via trade_tags, so a manual
    // assignment wins over an auto result.
    public IReadOnlyDictionary<int, IReadOnlyList<int>> GetAutoOnlyTagIdsByTradeIds(IEnumerable<int> tradeIds)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        using var connection = _connectionFactory.Open();

        // EXCEPT compares resolved IDs, so a manual tag later merged into the same canonical tag
        // as the rule's tag also suppresses the auto result; EXCEPT also removes duplicate pairs.
        return connection.Query<(int TradeId, int TagId)>("""
            WITH RECURSIVE chain (original_id, resolved_id) AS (
                SELECT id, id FROM tags WHERE merged_into_id IS NULL
                UNION ALL
                SELECT t.id, c.resolved_id
                FROM tags t JOIN chain c ON t.merged_into_id = c.original_id
            )
            SELECT atr.trade_id AS TradeId, c.resolved_id AS TagId
            FROM auto_tag_results atr
            JOIN tag_rules tr ON tr.id = atr.tag_rule_id
            JOIN chain c ON tr.tag_id = c.original_id
            WHERE atr.trade_id IN @tradeIds AND atr.dismissed_at IS NULL

            EXCEPT

            SELECT tt.trade_id AS TradeId, c.resolved_id AS TagId
            FROM trade_tags tt
            JOIN chain c ON tt.tag_id = c.original_id
            WHERE tt.trade_id IN @tradeIds;
            """, new { tradeIds = tradeIds.ToArray() })
            .GroupBy(row => row.TradeId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<int>)group.Select(row => row.TagId).ToList());
    }

    /// <summary>
    /// Replaces the trade's whole tag set: an empty tagIds leaves the trade with no manual tags.
    /// </summary>
    public void SetTradeTags(int tradeId, IEnumerable<int> tagIds)
    {
        ArgumentNullException.ThrowIfNull(tagIds);

        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        // The delete and the inserts share one transaction, so a failing insert leaves the
        // previous tags intact when the uncommitted transaction is disposed.
        connection.Execute("DELETE FROM trade_tags WHERE trade_id = @tradeId;", new { tradeId }, transaction);
        // Given a sequence of parameter objects, Dapper runs the insert once per element,
        // enumerating tagIds inside the transaction.
        connection.Execute(
            "INSERT INTO trade_tags (trade_id, tag_id) VALUES (@tradeId, @tagId);",
            tagIds.Select(tagId => new { tradeId, tagId }),
            transaction);

        transaction.Commit();
    }

    /// <summary>
    /// The properties are long because SQLite returns count(*) as a 64-bit integer; CountUsage
    /// narrows them to int.
    /// </summary>
    private sealed record UsageRow
    {
        public long Trades { get; init; }

        public long AutoTagRules { get; init; }

        public long MergedFrom { get; init; }
    }
}
