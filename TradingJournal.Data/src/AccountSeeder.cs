/*
 * Gives a newly created account its default rule tags: for each entry in the fixed Rules table it
 * inserts a tag under the tag group named by the entry's group code, then inserts a disabled
 * tag_rules row that points at that tag. Both statements go through the caller's transaction, so a
 * failed seed is undone with whatever else the caller did in that transaction.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace TradingJournal.Data;

public static class AccountSeeder
{
    /// <summary>
    /// Positional order matters: Seed deconstructs each entry into tag and rule columns by
    /// position, so reordering the record's parameters reorders what is written.
    /// </summary>
    private static readonly SeedRule[] Rules =
    [
        new("no_stop_loss", "mistake", "No Stop-Loss",
            "nostoploss", "Closed trade had no stop-loss price recorded.", "{}"),
        new("oversized_vs_median", "mistake", "Oversized",
            "oversized", "Quantity exceeded the trailing median by the configured factor.", "{\"factor\":2.0,\"lookbackTrades\":50}"),
        new("revenge_reentry", "mistake", "Revenge Trade",
            "revengetrade", "Entered shortly after a losing trade closed.", "{\"minutesAfterLoss\":15}"),
        new("size_up_after_losses", "mistake", "Size-Up After Losses",
            "sizeupafterlosses", "Quantity increased after a run of consecutive losses.", "{\"consecutiveLosses\":2}"),
        new("outside_typical_hours", "market", "Outside Trading Hours",
            "outsidetradinghours", "Entered outside the configured trading-hours window.", "{\"from\":\"09:30:00\",\"to\":\"16:00:00\",\"timeZoneId\":\"America/New_York\"}")
    ];

    /// <summary>
    /// Number of rules Seed writes per account, and the number of tags it creates, one of each per
    /// entry; five with the table above.
    /// </summary>
    public static int RuleCount => Rules.Length;

    /// <summary>Inside an open transaction; the caller owns the transaction boundary.</summary>
    public static void Seed(SqliteConnection connection, SqliteTransaction transaction, int accountId, DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Each entry produces exactly one tag and one rule, so calling Seed twice for the same
        // account writes a second set.
        foreach (var (ruleType, groupCode, tagName, normalizedTagName, tagDescription, paramsJson) in Rules)
        {
            // last_insert_rowid() returns the id of the tag just inserted on this connection,
            // which the rule insert below needs as its tag_id.
            var tagId = connection.QuerySingle<int>(
                """
                INSERT INTO tags (account_id, tag_group_id, name, normalized_name, description, created_at)
                VALUES (
                    @accountId,
                    (SELECT id FROM tag_groups WHERE code = @groupCode),
                    @tagName, @normalizedTagName, @tagDescription, @createdAt);

                SELECT last_insert_rowid();
                """,
                new { accountId, groupCode, tagName, normalizedTagName, tagDescription, createdAt },
                transaction);
            // Every seeded rule starts with is_enabled = 0 and takes the tag's display name as its
            // own name, with the entry's JSON stored unchanged as params.
            connection.Execute(
                """
                INSERT INTO tag_rules
                    (account_id, rule_type, tag_id, name, params, is_enabled, created_at)
                VALUES (@accountId, @ruleType, @tagId, @name, @params, 0, @createdAt);
                """,
                new { accountId, ruleType, tagId, name = tagName, @params = paramsJson, createdAt },
                transaction);
        }
    }

    private sealed record SeedRule(
        string RuleType,
        string GroupCode,
        string TagName,
        string NormalizedTagName,
        string TagDescription,
        string Params);
}
