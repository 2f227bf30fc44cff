/*
 * Maps discipline_rules rows to DisciplineRule objects and back through Dapper, opening a fresh
 * connection from the factory for each call. rule_type holds RuleType's integer value, and params
 * holds the rule's parameter record as camel-case JSON, read back into the record that rule type
 * uses. Delete removes the rule's violations together with the rule in one transaction.
 */
using System.Text.Json;
using Dapper;
using TradingJournal.Core.Discipline;

namespace TradingJournal.Data.Repositories;

public sealed class DisciplineRuleRepository
{
    /// <summary>Reads and writes share these options, so params round-trip.</summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private const string SelectColumns = """
        SELECT id         AS Id,
               account_id AS AccountId,
               rule_type  AS RuleType,
               name       AS Name,
               params     AS Params,
               severity   AS Severity,
               is_enabled AS IsEnabled
        FROM discipline_rules
        """;

    private readonly SqliteConnectionFactory _connectionFactory;

    public DisciplineRuleRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    public IReadOnlyList<DisciplineRule> GetAll(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<RuleRow>($"{SelectColumns} WHERE account_id = @accountId ORDER BY id;", new { accountId })
            .Select(ToRule)
            .ToList();
    }

    public IReadOnlyList<DisciplineRule> GetEnabled(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<RuleRow>(
                $"{SelectColumns} WHERE account_id = @accountId AND is_enabled = 1 ORDER BY id;", new { accountId })
            .Select(ToRule)
            .ToList();
    }

    /// <summary>The rule with this id, or <c>null</c> when none exists.</summary>
    public DisciplineRule? GetById(int id)
    {
        using var connection = _connectionFactory.Open();
        var row = connection.QuerySingleOrDefault<RuleRow>($"{SelectColumns} WHERE id = @id;", new { id });
        return row is null ? null : ToRule(row);
    }

    public int Insert(DisciplineRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        using var connection = _connectionFactory.Open();
        return connection.QuerySingle<int>("""
            INSERT INTO discipline_rules
                (account_id, rule_type, name, params, severity, is_enabled, created_at)
            VALUES (@AccountId, @RuleType, @Name, @Params, @Severity, @IsEnabled, @CreatedAt);

            SELECT last_insert_rowid();
            """, ToParameters(rule));
    }

    /// <summary>Rewrites the rule's type, name, params, severity and enabled flag.</summary>
    public void Update(DisciplineRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        using var connection = _connectionFactory.Open();
        connection.Execute("""
            UPDATE discipline_rules
            SET rule_type  = @RuleType,
                name       = @Name,
                params     = @Params,
                severity   = @Severity,
                is_enabled = @IsEnabled
            WHERE id = @Id;
            """, ToParameters(rule));
    }

    /// <summary>Deletes the rule and every violation it recorded.</summary>
    public void Delete(int id)
    {
        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();
        connection.Execute("DELETE FROM rule_violations WHERE rule_id = @id;", new { id }, transaction);
        connection.Execute("DELETE FROM discipline_rules WHERE id = @id;", new { id }, transaction);
        transaction.Commit();
    }

    /// <summary>How many trades carry a violation of the rule, dismissed ones included.</summary>
    public int CountTradesWithViolations(int id)
    {
        using var connection = _connectionFactory.Open();
        return connection.ExecuteScalar<int>(
            "SELECT count(DISTINCT trade_id) FROM rule_violations WHERE rule_id = @id;", new { id });
    }

    private static DisciplineRule ToRule(RuleRow row) => new()
    {
        Id = row.Id,
        AccountId = row.AccountId,
        RuleType = (RuleType)row.RuleType,
        Name = row.Name,
        Params = DeserializeParams((RuleType)row.RuleType, row.Params),
        Severity = row.Severity,
        IsEnabled = row.IsEnabled,
    };

    private static object ToParameters(DisciplineRule rule) => new
    {
        rule.Id,
        rule.AccountId,
        RuleType = (int)rule.RuleType,
        rule.Name,
        Params = JsonSerializer.Serialize(rule.Params, rule.Params.GetType(), JsonOptions),
        rule.Severity,
        IsEnabled = rule.IsEnabled ? 1 : 0,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>Each rule type reads its params into the one record the engine casts it to.</summary>
    private static object DeserializeParams(RuleType ruleType, string json) => ruleType switch
    {
        RuleType.MaxPositionSize => JsonSerializer.Deserialize<MaxPositionSizeParams>(json, JsonOptions)!,
        RuleType.SizeAboveMedian => JsonSerializer.Deserialize<SizeAboveMedianParams>(json, JsonOptions)!,
        RuleType.RevengeTrade => JsonSerializer.Deserialize<RevengeTradeParams>(json, JsonOptions)!,
        RuleType.MaxTradesPerDay => JsonSerializer.Deserialize<MaxTradesPerDayParams>(json, JsonOptions)!,
        RuleType.TradingHours => JsonSerializer.Deserialize<TradingHoursParams>(json, JsonOptions)!,
        RuleType.EntryWithoutPlan => JsonSerializer.Deserialize<EntryWithoutPlanParams>(json, JsonOptions)!,
        RuleType.SizeUpAfterLosses => JsonSerializer.Deserialize<SizeUpAfterLossesParams>(json, JsonOptions)!,
        _ => throw new InvalidOperationException($"Unknown rule_type in DB: {(int)ruleType}"),
    };

    /// <summary>RuleType and Params stay raw so ToRule can convert both.</summary>
    private sealed record RuleRow
    {
        public int Id { get; init; }
        public int AccountId { get; init; }
        public int RuleType { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Params { get; init; } = "{}";
        public string Severity { get; init; } = "warning";
        public bool IsEnabled { get; init; }
    }
}
