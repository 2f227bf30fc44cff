/*
 * Reads and writes single string values in the ui_state table by key, opening one connection per
 * call; Set upserts, so a key holds at most one value, and Get returns null for a key that was
 * never set.
 */
using Dapper;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Key/value persistence for client interface preferences. Stored client-wide, never per
/// account.
/// </summary>
public sealed class UiStateRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>Key of the client's last account selection, stored as its account id.</summary>
    public const string SelectedAccountKey = "ui.account.selected_id";

    /// <summary>
    /// Key of the cross-tag-analysis page's disable list: a JSON array of the
    /// <b>disabled</b> tag ids, so an empty list means nothing is disabled.
    /// </summary>
    public const string CrossTagAnalysisDisabledTagIdsKey = "ui.cross_tag_analysis.disabled_tag_ids";

    public UiStateRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);

        _connectionFactory = connectionFactory;
    }

    /// <summary>Returns the stored value for <paramref name="key"/>, or <see langword="null"/> when unset.</summary>
    public string? Get(string key)
    {
        // A null or blank key throws before any connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        using var connection = _connectionFactory.Open();
        return connection.QuerySingleOrDefault<string?>("SELECT value FROM ui_state WHERE key = @key;", new { key });
    }

    /// <summary>Stores <paramref name="value"/> for <paramref name="key"/>, replacing any prior value.</summary>
    public void Set(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // ON CONFLICT (key) needs a unique or primary-key constraint on key; a second Set for the
        // same key overwrites the first with the new value taken from excluded.
        const string sql = """
            INSERT INTO ui_state (key, value) VALUES (@key, @value)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value;
            """;

        using var connection = _connectionFactory.Open();
        connection.Execute(sql, new { key, value });
    }
}
