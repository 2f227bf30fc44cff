/*
 * Maps tag_rules rows to TagRule objects and back through Dapper, opening a fresh connection from
 * the factory for each call. Reads land in RuleRow, and ToRule then parses the rule_type text code
 * into the enum and uses the same code to pick the params class for the JSON. Writes go through
 * ToParameters, which turns the enum back into its code and serializes params as camel-case JSON.
 * Every read leaves out rows whose archived_at is set.
 */
using System.Text.Json;
using Dapper;
using TradingJournal.Core.Tagging;

namespace TradingJournal.Data.Repositories;

public sealed class TagRuleRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// Reads and writes share these options, so a property stored under its camelCase key reads
    /// back into the same property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The aliases map snake_case columns onto RuleRow property names for Dapper, and each query
    /// appends its own WHERE clause to this text.
    /// </summary>
    private const string SelectColumns = """
        SELECT id         AS Id,
               account_id AS AccountId,
               rule_type  AS RuleType,
               tag_id     AS TagId,
               name       AS Name,
               params     AS Params,
               is_enabled AS IsEnabled
        FROM tag_rules
        """;

    public TagRuleRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    public IReadOnlyList<TagRule> GetAll(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection
            .Query<RuleRow>($"{SelectColumns} WHERE account_id = @accountId AND archived_at IS NULL ORDER BY id;",
                param: new { accountId })
            .Select(ToRule)
            .ToList();
    }

    /// <summary>
    /// Works like GetAll but also requires is_enabled = 1, which matches the 1 or 0 that
    /// ToParameters writes.
    /// </summary>
    public IReadOnlyList<TagRule> GetEnabled(int accountId)
    {
        using var connection = _connectionFactory.Open();
        return connection
            .Query<RuleRow>($"{SelectColumns} WHERE account_id = @accountId AND archived_at IS NULL AND is_enabled = 1 ORDER BY id;",
                param: new { accountId })
            .Select(ToRule)
            .ToList();
    }

    /// <summary>
    /// Returns null both when no row has this id and when that row has been archived.
    /// </summary>
    public TagRule? GetById(int id)
    {
        using var connection = _connectionFactory.Open();
        var row = connection.QuerySingleOrDefault<RuleRow>(
            $"{SelectColumns} WHERE archived_at IS NULL AND id = @id;",
            new { id });

        return row is null ? null : ToRule(row);
    }

    public int Insert(TagRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        using var connection = _connectionFactory.Open();
        // Both statements run on one connection, and last_insert_rowid gives the id of the row
        // just inserted on that same connection.
        return connection.QuerySingle<int>("""
            INSERT INTO tag_rules
                (account_id, rule_type, tag_id, name, params, is_enabled, created_at)
            VALUES (@AccountId, @RuleType, @TagId, @Name, @Params, @IsEnabled, @CreatedAt);

            SELECT last_insert_rowid();
            """, ToParameters(rule));
    }

    public void Update(TagRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        using var connection = _connectionFactory.Open();
        // Only the rule's kind, tag, name, params and enabled flag change, while account, creation
        // time and archived_at keep their stored values.
        connection.Execute("""
            UPDATE tag_rules
            SET rule_type  = @RuleType,
                tag_id     = @TagId,
                name       = @Name,
                params     = @Params,
                is_enabled = @IsEnabled
            WHERE id = @Id;
            """, ToParameters(rule));
    }

    public void Archive(int id)
    {
        using var connection = _connectionFactory.Open();
        // Sets archived_at to a round-trip ISO 8601 UTC string, so the row stays in the table but
        // no read returns it. An unknown id changes no row and raises no error.
        connection.Execute(
            "UPDATE tag_rules SET archived_at = @ArchivedAt WHERE id = @id;",
            new { ArchivedAt = DateTimeOffset.UtcNow.ToString("O"), id });
    }

    /// <summary>
    /// Initializers run in order, so ParseRuleType rejects an unknown code before DeserializeParams
    /// is reached.
    /// </summary>
    private static TagRule ToRule(RuleRow row) => new()
    {
        Id        = row.Id,
        AccountId = row.AccountId,
        RuleType  = ParseRuleType(row.RuleType),
        TagId     = row.TagId,
        Name      = row.Name,
        Params    = DeserializeParams(row.RuleType, row.Params),
        IsEnabled = row.IsEnabled,
    };

    private object ToParameters(TagRule rule) => new
    {
        rule.Id,
        rule.AccountId,
        RuleType  = SerializeRuleType(rule.RuleType),
        rule.TagId,
        rule.Name,
        Params    = JsonSerializer.Serialize(rule.Params, rule.Params.GetType(), JsonOptions),
        IsEnabled = rule.IsEnabled ? 1 : 0,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// These codes must match ParseRuleType and DeserializeParams exactly, or a rule written here
    /// throws when it is read back.
    /// </summary>
    private static string SerializeRuleType(TagRuleType type) => type switch
    {
        TagRuleType.NoStopLoss             => "no_stop_loss",
        TagRuleType.OversizedVsMedian      => "oversized_vs_median",
        TagRuleType.RevengeReentry         => "revenge_reentry",
        TagRuleType.SizeUpAfterLosses      => "size_up_after_losses",
        TagRuleType.OutsideTypicalHours    => "outside_typical_hours",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    internal static TagRuleType ParseRuleType(string dbValue) => dbValue switch
    {
        "no_stop_loss"            => TagRuleType.NoStopLoss,
        "oversized_vs_median"     => TagRuleType.OversizedVsMedian,
        "revenge_reentry"         => TagRuleType.RevengeReentry,
        "size_up_after_losses"    => TagRuleType.SizeUpAfterLosses,
        "outside_typical_hours"   => TagRuleType.OutsideTypicalHours,
        _ => throw new InvalidOperationException($"Unknown rule_type in DB: '{dbValue}'"),
    };

    /// <summary>
    /// Keyed by the raw text code, with each code mapped to exactly one params class and read with
    /// the same camel-case options used on write.
    /// </summary>
    internal static object DeserializeParams(string ruleType, string json) => ruleType switch
    {
        "no_stop_loss"          => JsonSerializer.Deserialize<NoStopLossParams>(json, JsonOptions)!,
        "oversized_vs_median"   => JsonSerializer.Deserialize<OversizedVsMedianParams>(json, JsonOptions)!,
        "revenge_reentry"       => JsonSerializer.Deserialize<RevengeReentryParams>(json, JsonOptions)!,
        "size_up_after_losses"  => JsonSerializer.Deserialize<SizeUpAfterLossesParams>(json, JsonOptions)!,
        "outside_typical_hours" => JsonSerializer.Deserialize<OutsideTypicalHoursParams>(json, JsonOptions)!,
        _ => throw new InvalidOperationException($"Unknown rule_type for deserialization: '{ruleType}'"),
    };

    /// <summary>
    /// RuleType and Params stay as raw text so that ToRule can convert both of them.
    /// </summary>
    private sealed record RuleRow
    {
        public int    Id        { get; init; }
        public int    AccountId { get; init; }
        public string RuleType  { get; init; } = null!;
        public int    TagId     { get; init; }
        public string Name      { get; init; } = null!;
        public string Params    { get; init; } = null!;
        public bool   IsEnabled { get; init; }
    }
}
