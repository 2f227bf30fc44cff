/*
 * Maps insight_rules rows to InsightRule objects and back through Dapper, opening a fresh
 * connection from the factory for each call. Insight rules belong to the journal, not to an
 * account. rule_type holds a snake_case text code, and params holds the rule's parameter record as
 * camel-case JSON, read back into the record that rule type uses.
 */
using System.Text.Json;
using Dapper;
using TradingJournal.Core.Insights;

namespace TradingJournal.Data.Repositories;

public sealed class InsightRuleRepository
{
    /// <summary>
    /// Update and ToRule share these options, so a record written with camel-case property names is
    /// read back under the same names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The aliases match RuleRow's property names, so Dapper maps each column by name. GetAll and
    /// GetEnabled append their own WHERE and ORDER BY clauses.
    /// </summary>
    private const string SelectColumns = """
        SELECT id         AS Id,
               rule_type  AS RuleType,
               name       AS Name,
               params     AS Params,
               is_enabled AS IsEnabled
        FROM insight_rules
        """;

    private readonly SqliteConnectionFactory _connectionFactory;

    public InsightRuleRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    public IReadOnlyList<InsightRule> GetAll()
    {
        using var connection = _connectionFactory.Open();
        // ToRule throws on any rule_type it does not recognise, so a single such row fails the
        // whole read instead of being skipped.
        return connection.Query<RuleRow>($"{SelectColumns} ORDER BY id;").Select(ToRule).ToList();
    }

    public IReadOnlyList<InsightRule> GetEnabled()
    {
        using var connection = _connectionFactory.Open();
        // is_enabled is stored as an integer, so the filter compares it with 1. Update writes 1 or
        // 0 to match.
        return connection.Query<RuleRow>($"{SelectColumns} WHERE is_enabled = 1 ORDER BY id;").Select(ToRule).ToList();
    }

    /// <summary>Rewrites the rule's name, params and enabled flag.</summary>
    public void Update(InsightRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        using var connection = _connectionFactory.Open();
        // Params is serialized with its concrete type, so all of that record's properties reach
        // the JSON. rule_type is not written, so a rule keeps the type it was stored with. An Id
        // that matches no row changes nothing and raises no error.
        connection.Execute(
            "UPDATE insight_rules SET name = @Name, params = @Params, is_enabled = @IsEnabled WHERE id = @Id;",
            new
            {
                rule.Id,
                rule.Name,
                Params = JsonSerializer.Serialize(rule.Params, rule.Params.GetType(), JsonOptions),
                IsEnabled = rule.IsEnabled ? 1 : 0,
            });
    }

    private static InsightRule ToRule(RuleRow row)
    {
        // Each text code selects both the enum value and the record type its params JSON is read
        // into. For example, "recent_trend" gives InsightType.RecentTrend and RecentTrendParams.
        var (type, paramsType) = row.RuleType switch
        {
            "costliest_pattern" => (InsightType.CostliestPattern, typeof(CostliestPatternParams)),
            "discipline_gap" => (InsightType.DisciplineGap, typeof(DisciplineGapParams)),
            "profit_concentration" => (InsightType.ProfitConcentration, typeof(ProfitConcentrationParams)),
            "current_streak" => (InsightType.CurrentStreak, typeof(CurrentStreakParams)),
            "session_hours_check" => (InsightType.SessionHoursCheck, typeof(SessionHoursCheckParams)),
            "recent_trend" => (InsightType.RecentTrend, typeof(RecentTrendParams)),
            "checklist_gap" => (InsightType.ChecklistGap, typeof(ChecklistGapParams)),
            "time_of_day" => (InsightType.TimeOfDay, typeof(TimeOfDayParams)),
            _ => throw new InvalidOperationException($"Unknown insight rule_type in DB: '{row.RuleType}'"),
        };

        // Params comes back as the record chosen above, matching what Update later serializes by
        // runtime type.
        return new InsightRule
        {
            Id = row.Id,
            RuleType = type,
            Name = row.Name,
            Params = JsonSerializer.Deserialize(row.Params, paramsType, JsonOptions)!,
            IsEnabled = row.IsEnabled,
        };
    }

    /// <summary>
    /// Dapper fills this row with params still as raw text, because the record it is read into
    /// depends on RuleType.
    /// </summary>
    private sealed record RuleRow
    {
        public int Id { get; init; }
        public string RuleType { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Params { get; init; } = "{}";
        public bool IsEnabled { get; init; }
    }
}
