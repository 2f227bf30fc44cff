/*
 * Copies selected strategies, tags, discipline rules, auto-tag rules and trades from one account
 * into another inside a single SQLite transaction. Inventory and CountTrades preview what a copy
 * would take, and Copy then inserts everything with INSERT … SELECT statements. Each statement
 * gives copied rows new ids by adding the table's current maximum id. Child rows find their new
 * parent through that same offset, while strategies and tags are matched by name. The shared NOT
 * EXISTS predicates let the preview and the copy skip the same rows. After the commit, AfterCopy
 * asks the account, discipline and auto-tag services to refresh derived data.
 */
using System.Globalization;

using Dapper;

using Microsoft.Data.Sqlite;

using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

/// <summary>
/// Copies a chosen set of journal content from one account into another.
///
/// <para>
/// Every copied reference is remapped inside the copy statement itself — a
/// strategy resolves to the <i>matching</i> one in the target account or stays
/// null when there is no match, and a tag link is dropped when the target has
/// no matching tag.  Dictionaries are never created as a side effect.
/// </para>
/// </summary>
public sealed class AccountCopyService
{
    /// <summary>
    /// _accounts is only used to look up both accounts before copying; the three services are only
    /// called from AfterCopy, after the transaction has committed.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly AccountRepository _accounts;
    private readonly AccountService _service;
    private readonly DisciplineService _discipline;
    private readonly AutoTagService _autoTags;

    private const string SetupNotInTarget = """
        NOT EXISTS (
            SELECT 1 FROM setups t
            WHERE t.account_id = @target AND t.name = s.name)
        """;

    /// <summary>
    /// A tag counts as present when the target has one in the same tag group with the same name, or
    /// with the same normalized name when the target's normalized name is not null.
    /// </summary>
    private const string TagNotInTarget = """
        NOT EXISTS (
            SELECT 1 FROM tags t
            WHERE t.account_id = @target
              AND t.tag_group_id = s.tag_group_id
              AND (t.name = s.name
                   OR (t.normalized_name IS NOT NULL
                       AND t.normalized_name = s.normalized_name)))
        """;

    private const string DisciplineRuleNotInTarget = """
        NOT EXISTS (
            SELECT 1 FROM discipline_rules t
            WHERE t.account_id = @target AND t.name = s.name)
        """;

    /// <summary>
    /// Only live target rules block a copy, so a target rule that has been archived under the same
    /// name does not stop the source rule from being copied.
    /// </summary>
    private const string AutoTagRuleNotInTarget = """
        NOT EXISTS (
            SELECT 1 FROM tag_rules t
            WHERE t.account_id = @target
              AND t.archived_at IS NULL
              AND t.name = s.name)
        """;

    public AccountCopyService(
        SqliteConnectionFactory connectionFactory,
        AccountRepository accounts,
        AccountService service,
        DisciplineService discipline,
        AutoTagService autoTags)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(discipline);
        ArgumentNullException.ThrowIfNull(autoTags);

        _connectionFactory = connectionFactory;
        _accounts = accounts;
        _service = service;
        _discipline = discipline;
        _autoTags = autoTags;
    }

    /// <summary>
    /// Returns an empty string when no target is given, which leaves the query unfiltered;
    /// otherwise it prefixes the predicate with AND so it can follow the existing WHERE conditions.
    /// </summary>
    private static string Unless(string predicate, int? target)
    {
        if (target is null)
        {
            return string.Empty;
        }

        return $"AND {predicate}";
    }

    /// <summary>Everything that could be copied out of the account.</summary>
    public AccountCopyInventory Inventory(
        int accountId,
        int? targetAccountId = null)
    {
        using var connection = _connectionFactory.Open();
        // Binding target as null is harmless here, because Unless leaves every @target predicate
        // out of the SQL when targetAccountId is null.
        var parameters = new { accountId, target = targetAccountId };

        // The total counts every trade of the account, regardless of instrument, trading day or
        // whether the target already holds them.
        var total = connection.ExecuteScalar<long>(
            "SELECT count(*) FROM trades WHERE account_id = @accountId;",
            new { accountId });

        // Anything the target already has by the same identity is left out, so a
        // second run is a no-op rather than an error.
        var strategies = connection.Query<ItemRow>(
            $"""
            SELECT s.id AS Id, s.name AS Name FROM setups s
            WHERE s.account_id = @accountId AND s.archived_at IS NULL
              {Unless(SetupNotInTarget, targetAccountId)}
            ORDER BY s.name;
            """,
            parameters).Select(row => new CopyItem(row.Id, row.Name)).ToList();

        // AutoTagRuleType holds the type of one live auto-tag rule pointing at the tag, picked by
        // LIMIT 1, or null when the tag has no live rule; merged tags are left out because they
        // have been folded into another tag.
        var tags = connection.Query<TagRow>(
            $"""
            SELECT s.id AS Id, s.name AS Name, g.code AS GroupCode,
                   (SELECT r.rule_type FROM tag_rules r
                     WHERE r.tag_id = s.id AND r.archived_at IS NULL
                     LIMIT 1) AS AutoTagRuleType
            FROM tags s
            JOIN tag_groups g ON g.id = s.tag_group_id
            WHERE s.account_id = @accountId
              AND s.archived_at IS NULL
              AND s.merged_into_id IS NULL
              {Unless(TagNotInTarget, targetAccountId)}
            ORDER BY g.sort_order, s.name;
            """,
            parameters).Select(row => new CopyTagItem(
                row.Id,
                row.Name,
                row.GroupCode,
                row.AutoTagRuleType is null
                    ? (TagRuleType?)null
                    : TagRuleRepository.ParseRuleType(row.AutoTagRuleType))).ToList();

        var disciplineRules = connection.Query<ItemRow>(
            $"""
            SELECT s.id AS Id, s.name AS Name FROM discipline_rules s
            WHERE s.account_id = @accountId
              {Unless(DisciplineRuleNotInTarget, targetAccountId)}
            ORDER BY s.name;
            """,
            parameters).Select(row => new CopyItem(row.Id, row.Name)).ToList();

        // Archived rules are history, not configuration, and would clash with a
        // live rule of the same name.
        var autoTagRules = connection.Query<RuleRow>(
            $"""
            SELECT s.id AS Id, s.name AS Name, s.rule_type AS RuleType FROM tag_rules s
            WHERE s.account_id = @accountId AND s.archived_at IS NULL
              {Unless(AutoTagRuleNotInTarget, targetAccountId)}
            ORDER BY s.name;
            """,
            parameters).Select(row => new CopyRuleItem(
                row.Id,
                row.Name,
                TagRuleRepository.ParseRuleType(row.RuleType))).ToList();

        // Instruments are listed only when the account has trades on them, each with its trade
        // count; count(*) comes back as a long and is narrowed to int.
        var instruments = connection.Query<InstrumentRow>(
            """
            SELECT i.id AS Id, i.symbol AS Symbol, count(*) AS Trades
            FROM trades t
            JOIN instruments i ON i.id = t.instrument_id
            WHERE t.account_id = @accountId
            GROUP BY i.id, i.symbol
            ORDER BY i.symbol;
            """,
            new { accountId })
            .Select(row => new CopyInstrumentItem(row.Id, row.Symbol, (int)row.Trades))
            .ToList();

        return new AccountCopyInventory(
            (int)total, strategies, tags, disciplineRules, autoTagRules, instruments);
    }

    /// <summary>The first and last trading day of the account's trades.</summary>
    public (string? Earliest, string? Latest) TradeDays(int accountId)
    {
        using var connection = _connectionFactory.Open();

        // An aggregate without GROUP BY always returns exactly one row, so QuerySingle succeeds
        // even when the account has no trades; both days are then null.
        var row = connection.QuerySingle<TradeDayRow>(
            "SELECT min(trading_day) AS Earliest, max(trading_day) AS Latest "
            + "FROM trades WHERE account_id = @accountId;",
            new { accountId });

        return (row.Earliest, row.Latest);
    }

    /// <summary>How many trades the selection covers, for confirming the copy.</summary>
    public int CountTrades(int accountId, TradeSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // An empty selection returns 0 without opening a connection.
        if (selection.IsEmpty)
        {
            return 0;
        }

        using var connection = _connectionFactory.Open();

        // A null fromDay or toDay switches off that side of the date range inside TradeFilter, so
        // both may be passed as they are.
        return (int)connection.ExecuteScalar<long>(
            $"""
            SELECT count(*) FROM trades s
            WHERE s.account_id = @accountId
              {TradeFilter(selection)}
            """,
            new { accountId, fromDay = selection.FromDay, toDay = selection.ToDay });
    }

    /// <summary>
    /// Copies everything the options ask for into the target account, all or
    /// nothing.
    /// </summary>
    public AccountCopyResult Copy(
        int sourceAccountId,
        int targetAccountId,
        AccountCopyOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Both accounts must exist before the self-copy and currency checks run, so a missing id
        // is reported even when source and target are the same.
        var source = _accounts.GetById(sourceAccountId)
            ?? throw new InvalidOperationException(
                $"Account {sourceAccountId} does not exist.");
        var target = _accounts.GetById(targetAccountId)
            ?? throw new InvalidOperationException(
                $"Account {targetAccountId} does not exist.");

        if (sourceAccountId == targetAccountId)
        {
            throw new InvalidOperationException(
                "An account cannot be copied into itself.");
        }

        // Every amount is stored in minor units of the account's own currency,
        // so copying trades across currencies would silently rescale them.
        if (options.HasTrades
            && !string.Equals(source.Currency, target.Currency, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Trades cannot be copied from {source.Currency} account "
                + $"{sourceAccountId} to {target.Currency} account "
                + $"{targetAccountId}: every amount is stored in "
                + "minor units of the account's own currency.");
        }

        // Invalid requests still throw above; only a valid request that asks for nothing returns
        // the empty result, without opening a transaction.
        if (options.IsEmpty)
        {
            return AccountCopyResult.Nothing;
        }

        // The trade count is taken before the transaction starts, so the number skipped later is
        // this count minus the trades actually inserted.
        var selectedTrades = options.HasTrades
            ? CountTrades(sourceAccountId, options.Trades)
            : 0;

        // Every row copied in this run gets the same creation timestamp.
        var createdAt = DateTimeOffset.UtcNow;
        AccountCopyResult result;

        // If any step throws before Commit, disposing the uncommitted transaction rolls back every
        // insert made so far.
        using (var connection = _connectionFactory.Open())
        using (var transaction = connection.BeginTransaction())
        {
            var args = new CopyArgs(
                connection, transaction, sourceAccountId, targetAccountId, createdAt);

            // Copied trades find their strategy by name in the target account,
            // so strategies must exist before trades are copied.
            var strategies = CopyCount.None;
            if (options.Strategies.Count > 0)
            {
                var copied = CopyStrategies(args, options.Strategies);
                // Anything requested but not inserted is counted as skipped: 5 chosen strategies
                // with 3 inserted give CopyCount(3, 2), whether the other two already existed in
                // the target, were archived or were not in the source.
                strategies = new CopyCount(copied, options.Strategies.Count - copied);
            }

            var tags = CopyCount.None;
            if (options.Tags.Count > 0)
            {
                var copied = CopyTags(args, options.Tags);
                tags = new CopyCount(copied, options.Tags.Count - copied);
            }

            var disciplineRules = CopyCount.None;
            if (options.DisciplineRules.Count > 0)
            {
                var copied = CopyDisciplineRules(args, options.DisciplineRules);
                disciplineRules = new CopyCount(copied, options.DisciplineRules.Count - copied);
            }

            var autoTags = CopyCount.None;
            if (options.AutoTagRules.Count > 0)
            {
                var copied = CopyAutoTagRules(args, options.AutoTagRules);
                autoTags = new CopyCount(copied, options.AutoTagRules.Count - copied);
            }

            // Trades come last: they reference the strategies and tags copied
            // above, which now exist in the target account.
            var trades = CopyCount.None;
            if (options.HasTrades)
            {
                var copied = CopyTrades(args, options.Trades);
                // Trades whose executions already appear in the target account by external id are
                // not inserted, so they end up in the skipped count.
                trades = new CopyCount(copied, selectedTrades - copied);
            }

            transaction.Commit();

            result = new AccountCopyResult(
                trades, strategies, tags, disciplineRules, autoTags);
        }

        // AfterCopy runs outside the transaction, after the commit, so the copied rows stay in
        // place even if a refresh throws.
        AfterCopy(target.Id, result);
        return result;
    }

    private int CopyStrategies(CopyArgs args, IReadOnlyList<int> ids)
    {
        // New setup ids are source id plus the table's maximum id; with a maximum of 40, source
        // setup 7 becomes 47, which cannot collide because every existing id is at most 40.
        var setupOffset = Offset(args, "setups");
        var inserted = Execute(
            args,
            $"""
            INSERT INTO setups (id, account_id, name, description, archived_at, created_at)
            SELECT s.id + @setupOffset, @target, s.name, s.description, NULL, @createdAt
            FROM setups s
            WHERE s.account_id = @source
              AND s.archived_at IS NULL
              AND s.id IN {Chosen(ids)}
              AND {SetupNotInTarget};
            """,
            new { setupOffset });

        // When no setup was inserted there can be no checklist items to attach, so that statement
        // is skipped.
        if (inserted == 0)
        {
            return 0;
        }

        var itemOffset = Offset(args, "checklist_items");
        // Each live checklist item follows its setup by adding the same setup offset, and the
        // EXISTS test keeps only items whose shifted setup really was inserted for the target in
        // this run, not setups skipped as already present.
        Execute(
            args,
            """
            INSERT INTO checklist_items
                (id, setup_id, text, sort_order, is_required, archived_at, created_at)
            SELECT ci.id + @itemOffset, ci.setup_id + @setupOffset, ci.text,
                   ci.sort_order, ci.is_required, NULL, @createdAt
            FROM checklist_items ci
            JOIN setups ss ON ss.id = ci.setup_id AND ss.account_id = @source
            WHERE ci.archived_at IS NULL
              AND EXISTS (
                  SELECT 1 FROM setups ns
                  WHERE ns.id = ci.setup_id + @setupOffset AND ns.account_id = @target);
            """,
            new { setupOffset, itemOffset });

        return inserted;
    }

    private int CopyTags(CopyArgs args, IReadOnlyList<int> ids)
    {
        var offset = Offset(args, "tags");

        // Tags land live and unmerged in the target, keeping their group, colour and normalized
        // name; the returned row count is the number copied.
        return Execute(
            args,
            $"""
            INSERT INTO tags
                (id, account_id, tag_group_id, name, color, description,
                 merged_into_id, archived_at, created_at, normalized_name)
            SELECT s.id + @tagOffset, @target, s.tag_group_id, s.name, s.color,
                   s.description, NULL, NULL, @createdAt, s.normalized_name
            FROM tags s
            WHERE s.account_id = @source
              AND s.archived_at IS NULL
              AND s.merged_into_id IS NULL
              AND s.id IN {Chosen(ids)}
              AND {TagNotInTarget};
            """,
            new { tagOffset = offset });
    }

    private int CopyDisciplineRules(CopyArgs args, IReadOnlyList<int> ids)
    {
        var offset = Offset(args, "discipline_rules");

        // Discipline rules keep their type, parameters, severity and enabled flag; only those
        // without a same-named rule in the target are inserted.
        return Execute(
            args,
            $"""
            INSERT INTO discipline_rules
                (id, account_id, rule_type, name, params, severity, is_enabled, created_at)
            SELECT s.id + @ruleOffset, @target, s.rule_type, s.name, s.params,
                   s.severity, s.is_enabled, @createdAt
            FROM discipline_rules s
            WHERE s.account_id = @source
              AND s.id IN {Chosen(ids)}
              AND {DisciplineRuleNotInTarget};
            """,
            new { ruleOffset = offset });
    }

    private int CopyAutoTagRules(CopyArgs args, IReadOnlyList<int> ids)
    {
        // Rules dropped because their tag has no counterpart in the target are not inserted and so
        // are reported as skipped by Copy.
        var offset = Offset(args, "tag_rules");

        // The rule's tag is joined back by name/identity: the target one by name
        // or normalized name inside the same tag group.  A rule whose tag has no
        // counterpart is dropped.
        return Execute(
            args,
            $"""
            INSERT INTO tag_rules
                (id, account_id, rule_type, tag_id, name, params, is_enabled,
                 created_at, archived_at)
            SELECT s.id + @ruleOffset, @target, s.rule_type, dt.id, s.name,
                   s.params, s.is_enabled, @createdAt, NULL
            FROM tag_rules s
            JOIN tags st ON st.id = s.tag_id
            JOIN tags dt ON dt.account_id = @target
                        AND dt.tag_group_id = st.tag_group_id
                        AND dt.archived_at IS NULL
                        AND (dt.name = st.name
                             OR (dt.normalized_name IS NOT NULL
                                 AND dt.normalized_name = st.normalized_name))
            WHERE s.account_id = @source
              AND s.archived_at IS NULL
              AND s.id IN {Chosen(ids)}
              AND {AutoTagRuleNotInTarget};
            """,
            new { ruleOffset = offset });
    }

    private int CopyTrades(CopyArgs args, TradeSelection selection)
    {
        // Every child table of a trade below reaches its new trade by adding this offset to the
        // old trade id.
        var tradeOffset = Offset(args, "trades");

        // The setup is resolved by name among live setups of the target, giving null when none
        // matches, and a trade is left out when any of its executions has an external id already
        // present among the target's executions.
        var inserted = Execute(
            args,
            $"""
            INSERT INTO trades
               (id, account_id, instrument_id, setup_id, direction, status,
                opened_at, closed_at, trading_day, entry_hour, weekday,
                quantity, avg_entry_price, avg_exit_price, stop_loss_price,
                take_profit_price, gross_pnl_minor, commission_minor, swap_minor,
                net_pnl_minor, r_multiple, duration_seconds, notes, source,
                import_batch_id, created_at, updated_at)
            SELECT s.id + @tradeOffset, @target, s.instrument_id,
                  (SELECT ds.id FROM setups ds
                   WHERE ds.account_id = @target
                     AND ds.archived_at IS NULL
                     AND ds.name = (SELECT ss.name FROM setups ss WHERE ss.id = s.setup_id)),
                  s.direction, s.status, s.opened_at, s.closed_at, s.trading_day,
                  s.entry_hour, s.weekday, s.quantity, s.avg_entry_price,
                  s.avg_exit_price, s.stop_loss_price, s.take_profit_price,
                  s.gross_pnl_minor, s.commission_minor, s.swap_minor,
                  s.net_pnl_minor, s.r_multiple, s.duration_seconds, s.notes,
                  s.source, NULL, @createdAt, @createdAt
            FROM trades s
            WHERE s.account_id = @source
              {TradeFilter(selection)}
              AND NOT EXISTS (
                  SELECT 1 FROM executions se
                  JOIN executions de ON de.account_id = @target
                                    AND de.external_id = se.external_id
                  WHERE se.trade_id = s.id AND se.external_id IS NOT NULL);
            """,
            new
            {
                tradeOffset,
                fromDay = selection.FromDay,
                toDay = selection.ToDay,
            });

        // With no trades inserted there are no new parents for executions, tags, checklist
        // results, ratings or attachments, so those steps are skipped.
        if (inserted == 0)
        {
            return 0;
        }

        var executionOffset = Offset(args, "executions");

        // Executions keep their external ids and move to the target account; the EXISTS test
        // limits them to trades inserted in this run, so executions of skipped trades are not
        // copied.
        Execute(
            args,
            """
            INSERT INTO executions
                (id, trade_id, account_id, instrument_id, side, role, quantity,
                 price, executed_at, commission_minor, external_id, import_batch_id, created_at)
            SELECT e.id + @executionOffset, e.trade_id + @tradeOffset, @target,
                   e.instrument_id, e.side, e.role, e.quantity, e.price,
                   e.executed_at, e.commission_minor, e.external_id, NULL, @createdAt
            FROM executions e
            JOIN trades st ON st.id = e.trade_id AND st.account_id = @source
            WHERE EXISTS (
                SELECT 1 FROM trades nt
                WHERE nt.id = e.trade_id + @tradeOffset AND nt.account_id = @target);
            """,
            new { executionOffset, tradeOffset });

        // Joined back by tag group and name, never copied by raw id: tags are
        // per-account, so the source id would point at another account's tag.
        Execute(
            args,
            """
            INSERT INTO trade_tags (trade_id, tag_id)
            SELECT DISTINCT nt.id, dt.id
            FROM trade_tags tt
            JOIN trades st ON st.id = tt.trade_id AND st.account_id = @source
            JOIN trades nt ON nt.id = tt.trade_id + @tradeOffset AND nt.account_id = @target
            JOIN tags stg ON stg.id = tt.tag_id
            JOIN tags dt ON dt.account_id = @target
                        AND dt.tag_group_id = stg.tag_group_id
                        AND dt.archived_at IS NULL
                        AND (dt.name = stg.name
                             OR (dt.normalized_name IS NOT NULL
                                 AND dt.normalized_name = stg.normalized_name));
            """,
            new { tradeOffset });

        // Checklist results map to the target item with the same text on the new trade's setup.
        // When two source items share a text and match one target item, GROUP BY merges them into
        // a single row using min of their values. Trades whose setup resolved to null match no
        // item and get no results.
        Execute(
            args,
            """
            INSERT INTO trade_checklist_results
                (trade_id, checklist_item_id, is_met, item_text_snapshot)
            SELECT nt.id, dci.id, min(r.is_met), min(r.item_text_snapshot)
            FROM trade_checklist_results r
            JOIN trades st ON st.id = r.trade_id AND st.account_id = @source
            JOIN trades nt ON nt.id = r.trade_id + @tradeOffset AND nt.account_id = @target
            JOIN checklist_items sci ON sci.id = r.checklist_item_id
            JOIN checklist_items dci ON dci.setup_id = nt.setup_id
                                    AND dci.text = sci.text
                                    AND dci.archived_at IS NULL
            GROUP BY nt.id, dci.id;
            """,
            new { tradeOffset });

        // Ratings are copied as they are and only follow their trade id through the offset,
        // limited to trades inserted in this run.
        Execute(
            args,
            """
            INSERT INTO trade_discipline_ratings (trade_id, phase, score, comment)
            SELECT r.trade_id + @tradeOffset, r.phase, r.score, r.comment
            FROM trade_discipline_ratings r
            JOIN trades st ON st.id = r.trade_id AND st.account_id = @source
            WHERE EXISTS (
                SELECT 1 FROM trades nt
                WHERE nt.id = r.trade_id + @tradeOffset AND nt.account_id = @target);
            """,
            new { tradeOffset });

        // Attachments depend on the new trade ids, so they are copied last, with the same trade
        // offset.
        CopyAttachments(args, tradeOffset);
        return inserted;
    }

    /// <summary>
    /// Copies attachment metadata first and then the stored image and thumbnail data, both shifted
    /// by one attachment offset. That way each data row lands on the attachment id that was just
    /// inserted for it.
    /// </summary>
    private static void CopyAttachments(CopyArgs args, long tradeOffset)
    {
        // Read inside the transaction, so the offset sees every row inserted earlier in this run.
        var attachmentOffset = Offset(args, "attachments");

        Execute(
            args,
            """
            INSERT INTO attachments
                (id, trade_id, role, original_name, file_hash,
                 byte_size, width, height, caption, sort_order, created_at)
            SELECT a.id + @attachmentOffset, a.trade_id + @tradeOffset, a.role, a.original_name,
                   a.file_hash, a.byte_size, a.width, a.height, a.caption, a.sort_order, @createdAt
            FROM attachments a
            JOIN trades st ON st.id = a.trade_id AND st.account_id = @source
            WHERE EXISTS (
                SELECT 1 FROM trades nt
                WHERE nt.id = a.trade_id + @tradeOffset AND nt.account_id = @target);
            """,
            new { attachmentOffset, tradeOffset });

        // The data rows use the same EXISTS test on the shifted trade as the attachment rows, so
        // every copied data row has a copied attachment.
        Execute(
            args,
            """
            INSERT INTO attachment_data (attachment_id, image, thumbnail)
            SELECT d.attachment_id + @attachmentOffset, d.image, d.thumbnail
            FROM attachment_data d
            JOIN attachments a ON a.id = d.attachment_id
            JOIN trades st ON st.id = a.trade_id AND st.account_id = @source
            WHERE EXISTS (
                SELECT 1 FROM trades nt
                WHERE nt.id = a.trade_id + @tradeOffset AND nt.account_id = @target);
            """,
            new { attachmentOffset, tradeOffset });
    }

    /// <summary>
    /// When trades were copied, RecutTradingDays runs and the discipline recalculation does not;
    /// otherwise the discipline recalculation runs only if rules were copied. Auto-tags are
    /// recalculated when either trades or auto-tag rules arrived.
    /// </summary>
    private void AfterCopy(int targetAccountId, AccountCopyResult result)
    {
        if (result.Trades.Copied > 0)
        {
            _service.RecutTradingDays(targetAccountId);
        }
        else if (result.DisciplineRules.Copied > 0)
        {
            _discipline.RecalculateForAccount(targetAccountId);
        }

        if (result.Trades.Copied > 0 || result.AutoTagRules.Copied > 0)
        {
            _autoTags.RecalculateForAccount(targetAccountId);
        }
    }
    /// <summary>
    /// Formats ids with the invariant culture into a parenthesised list for an IN clause, e.g. ids
    /// 3 and 12 give (3,12).
    /// </summary>
    private static string Chosen(IReadOnlyList<int> ids) =>
        $"({string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)))})";

    private static string TradeFilter(TradeSelection selection)
    {
        // The instrument list is inlined rather than bound: SQLite caps the
        // number of parameters per statement, so a large selection would fail.
        return """
            AND (@fromDay IS NULL OR s.trading_day >= @fromDay)
              AND (@toDay IS NULL OR s.trading_day <= @toDay)
              AND s.instrument_id IN
            """ + Chosen(selection.InstrumentIds);
    }

    /// <summary>
    /// The private row types are Dapper targets whose property names match the column aliases in
    /// the queries.
    /// </summary>
    private sealed record ItemRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
    }

    private sealed record InstrumentRow
    {
        public int Id { get; init; }
        public string Symbol { get; init; } = string.Empty;
        public long Trades { get; init; }
    }

    private sealed record TagRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string GroupCode { get; init; } = string.Empty;
        public string? AutoTagRuleType { get; init; }
    }

    private sealed record RuleRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string RuleType { get; init; } = string.Empty;
    }

    /// <summary>
    /// Both properties are nullable because min and max return null when the account has no trades.
    /// </summary>
    private sealed class TradeDayRow
    {
        public string? Earliest { get; set; }
        public string? Latest { get; set; }
    }

    /// <summary>
    /// Carries the open connection, transaction, account ids and shared timestamp so that every
    /// copy step runs in the same transaction and binds the same values.
    /// </summary>
    private sealed record CopyArgs(
        SqliteConnection Connection,
        SqliteTransaction Transaction,
        int Source,
        int Target,
        DateTimeOffset CreatedAt);

    /// <summary>
    /// Returns the table's largest id, or 0 when it is empty. Adding it to any existing id gives a
    /// value above every current id. The table name is pasted into the SQL, so it must be a fixed
    /// table name.
    /// </summary>
    private static long Offset(CopyArgs args, string table) =>
        args.Connection.ExecuteScalar<long>(
            $"SELECT coalesce(max(id), 0) FROM {table};", transaction: args.Transaction);

    private static int Execute(CopyArgs args, string sql, object parameters)
    {
        var bound = new DynamicParameters(parameters);
        bound.Add("source", args.Source);
        bound.Add("target", args.Target);
        bound.Add("createdAt", args.CreatedAt);

        return args.Connection.Execute(sql, bound, transaction: args.Transaction);
    }
}
