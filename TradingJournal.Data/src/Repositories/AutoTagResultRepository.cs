/*
 * Keeps what the auto-tag rules found in auto_tag_results through Dapper, one fresh connection per
 * call. A result is identified by its (trade, rule) pair: Insert upserts on that pair, so
 * re-evaluating refreshes the detail and detection time and keeps a dismissal, and the delete
 * methods clear only active rows. The detail is stored as camel-case JSON of its record and read
 * back into the record that the rule's type produces. Rule names and tags come from tag_rules;
 * trading day, symbol and direction of dismissed rows come from trades and instruments.
 */
using System.Text.Json;
using Dapper;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;

namespace TradingJournal.Data.Repositories;

public sealed class AutoTagResultRepository
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly SqliteConnectionFactory _connectionFactory;

    public AutoTagResultRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>Records a result for the trade, refreshing an existing one of the same rule.</summary>
    public void Insert(int tradeId, TagRuleResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        using var connection = _connectionFactory.Open();
        connection.Execute("""
            INSERT INTO auto_tag_results (trade_id, tag_rule_id, detected_at, detail)
            VALUES (@tradeId, @tagRuleId, @detectedAt, @detail)
            ON CONFLICT (trade_id, tag_rule_id) DO UPDATE SET
                detected_at = excluded.detected_at,
                detail      = excluded.detail;
            """, new
            {
                tradeId,
                tagRuleId = result.TagRuleId,
                detectedAt = result.DetectedAt,
                detail = JsonSerializer.Serialize(result.Detail, result.Detail.GetType(), JsonOptions),
            });
    }

    /// <summary>Removes the trade's active results.</summary>
    public void DeleteByTradeId(int tradeId)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "DELETE FROM auto_tag_results WHERE trade_id = @tradeId AND dismissed_at IS NULL;", new { tradeId });
    }

    /// <summary>Removes the rule's active results.</summary>
    public void DeleteByRuleId(int tagRuleId)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "DELETE FROM auto_tag_results WHERE tag_rule_id = @tagRuleId AND dismissed_at IS NULL;", new { tagRuleId });
    }

    public IReadOnlyList<AutoTagResult> GetActiveByTradeId(int tradeId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ResultRow>("""
                SELECT a.id           AS Id,
                       a.trade_id     AS TradeId,
                       a.tag_rule_id  AS TagRuleId,
                       r.name         AS RuleName,
                       r.rule_type    AS RuleType,
                       r.tag_id       AS TagId,
                       a.detected_at  AS DetectedAt,
                       a.detail       AS Detail,
                       a.dismissed_at AS DismissedAt
                FROM auto_tag_results a
                JOIN tag_rules r ON r.id = a.tag_rule_id
                WHERE a.trade_id = @tradeId AND a.dismissed_at IS NULL
                ORDER BY a.detected_at, a.id;
                """, new { tradeId })
            .Select(row => new AutoTagResult
            {
                Id = row.Id,
                TradeId = row.TradeId,
                TagRuleId = row.TagRuleId,
                RuleName = row.RuleName,
                TagId = row.TagId,
                DetectedAt = row.DetectedAt,
                Detail = DeserializeDetail(row.RuleType, row.Detail),
                DismissedAt = row.DismissedAt,
            })
            .ToList();
    }

    /// <summary>The account's trades that carry at least one active result.</summary>
    public IReadOnlySet<int> GetTradeIdsWithActiveResults(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<int>("""
            SELECT DISTINCT a.trade_id
            FROM auto_tag_results a
            JOIN trades t ON t.id = a.trade_id
            WHERE t.account_id = @accountId AND a.dismissed_at IS NULL;
            """, new { accountId }).ToHashSet();
    }

    /// <summary>The account's dismissed results, most recently dismissed first.</summary>
    public IReadOnlyList<DismissedAutoTagResult> GetAllDismissed(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ResultRow>("""
                SELECT a.id           AS Id,
                       a.trade_id     AS TradeId,
                       a.tag_rule_id  AS TagRuleId,
                       r.name         AS RuleName,
                       r.rule_type    AS RuleType,
                       r.tag_id       AS TagId,
                       a.detected_at  AS DetectedAt,
                       a.detail       AS Detail,
                       a.dismissed_at AS DismissedAt,
                       t.trading_day  AS TradingDay,
                       i.symbol       AS InstrumentSymbol,
                       t.direction    AS Direction
                FROM auto_tag_results a
                JOIN tag_rules r ON r.id = a.tag_rule_id
                JOIN trades t ON t.id = a.trade_id
                JOIN instruments i ON i.id = t.instrument_id
                WHERE t.account_id = @accountId AND a.dismissed_at IS NOT NULL
                ORDER BY a.dismissed_at DESC, a.id DESC;
                """, new { accountId })
            .Select(row => new DismissedAutoTagResult
            {
                Id = row.Id,
                TradeId = row.TradeId,
                TagRuleId = row.TagRuleId,
                RuleName = row.RuleName,
                Detail = DeserializeDetail(row.RuleType, row.Detail),
                DismissedAt = row.DismissedAt!.Value,
                TradingDay = row.TradingDay ?? string.Empty,
                InstrumentSymbol = row.InstrumentSymbol ?? string.Empty,
                Direction = row.Direction == "short" ? TradeDirection.Short : TradeDirection.Long,
            })
            .ToList();
    }

    /// <summary>Hides the result; re-evaluation keeps it hidden.</summary>
    public void Dismiss(int id)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "UPDATE auto_tag_results SET dismissed_at = @timestamp WHERE id = @id AND dismissed_at IS NULL;",
            new { id, timestamp = DateTimeOffset.UtcNow });
    }

    /// <summary>Makes a dismissed result active again.</summary>
    public void Restore(int id)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute("UPDATE auto_tag_results SET dismissed_at = NULL WHERE id = @id;", new { id });
    }

    /// <summary>The detail record is chosen by the rule type, stored as text in tag_rules.</summary>
    private static TagRuleResultDetail DeserializeDetail(string ruleType, string json) =>
        TagRuleRepository.ParseRuleType(ruleType) switch
        {
            TagRuleType.NoStopLoss => JsonSerializer.Deserialize<NoStopLossDetail>(json, JsonOptions)!,
            TagRuleType.OversizedVsMedian => JsonSerializer.Deserialize<OversizedVsMedianDetail>(json, JsonOptions)!,
            TagRuleType.RevengeReentry => JsonSerializer.Deserialize<RevengeReentryDetail>(json, JsonOptions)!,
            TagRuleType.SizeUpAfterLosses => JsonSerializer.Deserialize<SizeUpAfterLossesDetail>(json, JsonOptions)!,
            TagRuleType.OutsideTypicalHours => JsonSerializer.Deserialize<OutsideTypicalHoursDetail>(json, JsonOptions)!,
            _ => throw new InvalidOperationException($"Unknown rule_type for deserialization: '{ruleType}'"),
        };

    /// <summary>Detail stays raw JSON until the rule type is known; the last three columns are
    /// filled only by the dismissed-list query.</summary>
    private sealed record ResultRow
    {
        public int Id { get; init; }
        public int TradeId { get; init; }
        public int TagRuleId { get; init; }
        public string RuleName { get; init; } = string.Empty;
        public string RuleType { get; init; } = string.Empty;
        public int TagId { get; init; }
        public DateTimeOffset DetectedAt { get; init; }
        public string Detail { get; init; } = "{}";
        public DateTimeOffset? DismissedAt { get; init; }
        public string? TradingDay { get; init; }
        public string? InstrumentSymbol { get; init; }
        public string? Direction { get; init; }
    }
}
