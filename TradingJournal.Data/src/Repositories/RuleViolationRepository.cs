/*
 * Keeps the violations the discipline engine finds in rule_violations through Dapper, one fresh
 * connection per call. A violation is identified by its (trade, rule) pair: Insert upserts on that
 * pair, so re-evaluating refreshes the detail and detection time and keeps a dismissal. The delete
 * methods clear only active rows, so a dismissal survives re-evaluation. The detail is stored as
 * camel-case JSON of its record and read back into the record that the rule's type produces. Rule
 * names and severities come from discipline_rules; trading day, symbol and direction of dismissed
 * rows come from trades and instruments.
 */
using System.Text.Json;
using Dapper;
using TradingJournal.Core.Discipline;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

public sealed class RuleViolationRepository
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The violation columns with its rule's name, type and severity; callers append a WHERE clause.</summary>
    private const string SelectColumns = """
        SELECT v.id           AS Id,
               v.trade_id     AS TradeId,
               v.rule_id      AS RuleId,
               r.name         AS RuleName,
               r.rule_type    AS RuleType,
               r.severity     AS Severity,
               v.detected_at  AS DetectedAt,
               v.detail       AS Detail,
               v.dismissed_at AS DismissedAt
        FROM rule_violations v
        JOIN discipline_rules r ON r.id = v.rule_id
        """;

    private readonly SqliteConnectionFactory _connectionFactory;

    public RuleViolationRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>Records a violation of the trade, refreshing an existing one for the same rule.</summary>
    public void Insert(int tradeId, RuleViolationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        using var connection = _connectionFactory.Open();
        connection.Execute("""
            INSERT INTO rule_violations (trade_id, rule_id, detected_at, detail)
            VALUES (@tradeId, @ruleId, @detectedAt, @detail)
            ON CONFLICT (trade_id, rule_id) DO UPDATE SET
                detected_at = excluded.detected_at,
                detail      = excluded.detail;
            """, new
            {
                tradeId,
                ruleId = result.RuleId,
                detectedAt = result.DetectedAt,
                detail = JsonSerializer.Serialize(result.Detail, result.Detail.GetType(), JsonOptions),
            });
    }

    /// <summary>Removes the trade's active violations.</summary>
    public void DeleteByTradeId(int tradeId)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "DELETE FROM rule_violations WHERE trade_id = @tradeId AND dismissed_at IS NULL;", new { tradeId });
    }

    /// <summary>Removes the rule's active violations.</summary>
    public void DeleteByRuleId(int ruleId)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "DELETE FROM rule_violations WHERE rule_id = @ruleId AND dismissed_at IS NULL;", new { ruleId });
    }

    /// <summary>Every active violation of the account's trades, with its rule's name, type and severity.</summary>
    public IReadOnlyList<ActiveViolation> GetActiveViolations(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ActiveViolation>("""
            SELECT v.trade_id AS TradeId,
                   v.rule_id  AS RuleId,
                   r.name     AS RuleName,
                   r.rule_type AS RuleType,
                   r.severity AS Severity
            FROM rule_violations v
            JOIN discipline_rules r ON r.id = v.rule_id
            JOIN trades t ON t.id = v.trade_id
            WHERE t.account_id = @accountId AND v.dismissed_at IS NULL
            ORDER BY v.trade_id, v.rule_id;
            """, new { accountId }).AsList();
    }

    /// <summary>The distinct severities of each trade's active violations.</summary>
    public static IReadOnlyDictionary<int, IReadOnlySet<string>> ToSeveritiesByTradeId(
        IReadOnlyList<ActiveViolation> activeViolations)
    {
        ArgumentNullException.ThrowIfNull(activeViolations);
        return activeViolations
            .GroupBy(violation => violation.TradeId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlySet<string>)group.Select(violation => violation.Severity).ToHashSet());
    }

    public IReadOnlyList<RuleViolation> GetActiveByTradeId(int tradeId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ViolationRow>(
                SelectColumns + " WHERE v.trade_id = @tradeId AND v.dismissed_at IS NULL ORDER BY v.detected_at, v.id;",
                new { tradeId })
            .Select(row => new RuleViolation
            {
                Id = row.Id,
                TradeId = row.TradeId,
                RuleId = row.RuleId,
                RuleName = row.RuleName,
                Severity = row.Severity,
                DetectedAt = row.DetectedAt,
                Detail = DeserializeDetail((RuleType)row.RuleType, row.Detail),
                DismissedAt = row.DismissedAt,
            })
            .ToList();
    }

    /// <summary>The account's dismissed violations, most recently dismissed first.</summary>
    public IReadOnlyList<DismissedViolation> GetAllDismissed(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<ViolationRow>("""
                SELECT v.id           AS Id,
                       v.trade_id     AS TradeId,
                       v.rule_id      AS RuleId,
                       r.name         AS RuleName,
                       r.rule_type    AS RuleType,
                       r.severity     AS Severity,
                       v.detected_at  AS DetectedAt,
                       v.detail       AS Detail,
                       v.dismissed_at AS DismissedAt,
                       t.trading_day  AS TradingDay,
                       i.symbol       AS InstrumentSymbol,
                       t.direction    AS Direction
                FROM rule_violations v
                JOIN discipline_rules r ON r.id = v.rule_id
                JOIN trades t ON t.id = v.trade_id
                JOIN instruments i ON i.id = t.instrument_id
                WHERE t.account_id = @accountId AND v.dismissed_at IS NOT NULL
                ORDER BY v.dismissed_at DESC, v.id DESC;
                """,
                new { accountId })
            .Select(row => new DismissedViolation
            {
                Id = row.Id,
                TradeId = row.TradeId,
                RuleName = row.RuleName,
                Severity = row.Severity,
                Detail = DeserializeDetail((RuleType)row.RuleType, row.Detail),
                DismissedAt = row.DismissedAt!.Value,
                TradingDay = row.TradingDay ?? string.Empty,
                InstrumentSymbol = row.InstrumentSymbol ?? string.Empty,
                Direction = row.Direction == "short" ? TradeDirection.Short : TradeDirection.Long,
            })
            .ToList();
    }

    /// <summary>Hides the violation; re-evaluation keeps it hidden.</summary>
    public void Dismiss(int id)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute(
            "UPDATE rule_violations SET dismissed_at = @timestamp WHERE id = @id AND dismissed_at IS NULL;",
            new { id, timestamp = DateTimeOffset.UtcNow });
    }

    /// <summary>Makes a dismissed violation active again.</summary>
    public void Restore(int id)
    {
        using var connection = _connectionFactory.Open();
        connection.Execute("UPDATE rule_violations SET dismissed_at = NULL WHERE id = @id;", new { id });
    }

    /// <summary>The detail record is chosen by the rule type that produced it.</summary>
    private static ViolationDetail DeserializeDetail(RuleType ruleType, string json) => ruleType switch
    {
        RuleType.MaxPositionSize => JsonSerializer.Deserialize<MaxPositionSizeDetail>(json, JsonOptions)!,
        RuleType.SizeAboveMedian => JsonSerializer.Deserialize<SizeAboveMedianDetail>(json, JsonOptions)!,
        RuleType.RevengeTrade => JsonSerializer.Deserialize<RevengeTradeDetail>(json, JsonOptions)!,
        RuleType.MaxTradesPerDay => JsonSerializer.Deserialize<MaxTradesPerDayDetail>(json, JsonOptions)!,
        RuleType.TradingHours => JsonSerializer.Deserialize<TradingHoursDetail>(json, JsonOptions)!,
        RuleType.EntryWithoutPlan => JsonSerializer.Deserialize<EntryWithoutPlanDetail>(json, JsonOptions)!,
        RuleType.SizeUpAfterLosses => JsonSerializer.Deserialize<SizeUpAfterLossesDetail>(json, JsonOptions)!,
        _ => throw new InvalidOperationException($"Unknown rule_type in DB: {(int)ruleType}"),
    };

    /// <summary>Detail stays raw JSON until the rule type is known; the last three columns are
    /// filled only by the dismissed-list query.</summary>
    private sealed record ViolationRow
    {
        public int Id { get; init; }
        public int TradeId { get; init; }
        public int RuleId { get; init; }
        public string RuleName { get; init; } = string.Empty;
        public int RuleType { get; init; }
        public string Severity { get; init; } = string.Empty;
        public DateTimeOffset DetectedAt { get; init; }
        public string Detail { get; init; } = "{}";
        public DateTimeOffset? DismissedAt { get; init; }
        public string? TradingDay { get; init; }
        public string? InstrumentSymbol { get; init; }
        public string? Direction { get; init; }
    }
}
