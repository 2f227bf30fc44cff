/*
 * Reads and writes single values in the app_settings key/value table and builds the trading-day
 * rules from two of them. Get and Set each open their own connection. GetTradingDayRules calls Get
 * twice and uses the fixed Cme rules unless both a time zone and a parsable start are stored.
 */
using System.Globalization;
using Dapper;
using TradingJournal.Core.Trading;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Access to the <c>app_settings</c> key/value table.
/// </summary>
public sealed class AppSettingsRepository
{
    /// <summary>IANA zone name, or empty when the convention has not been chosen.</summary>
    public const string TimeZoneKey = "timezone";

    /// <summary>Local start of the trading day, as <c>HH:mm</c>.</summary>
    public const string TradingDayStartKey = "trading_day_start";

    /// <summary>ISO 4217 currency code used to group money in aggregated views.</summary>
    public const string BaseCurrencyKey = "base_currency";

    readonly SqliteConnectionFactory _connectionFactory;

    public AppSettingsRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>Returns the stored value, or <c>null</c> when the key is unset.</summary>
    public string? Get(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        using var connection = _connectionFactory.Open();
        // When no row exists, the result is null. The ON CONFLICT (key) upsert in Set requires key
        // to be unique, so at most one row can match.
        return connection.QuerySingleOrDefault<string?>(
            "SELECT value FROM app_settings WHERE key = @key;",
            new { key });
    }

    /// <summary>Stores a value, replacing any previous one.</summary>
    public void Set(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        using var connection = _connectionFactory.Open();
        // A second Set for the same key overwrites the value instead of adding a row. The value is
        // stored as given, including an empty string.
        connection.Execute(
            """
            INSERT INTO app_settings (key, value) VALUES (@key, @value)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value;
            """,
            new { key, value });
    }

    /// <summary>
    /// The trading-day convention the user has chosen. Falls back to
    /// <see cref="TradingDayRules.Cme"/> when either setting is missing or
    /// unreadable.
    /// </summary>
    public TradingDayRules GetTradingDayRules()
    {
        var timeZoneId = Get(TimeZoneKey);
        var startText = Get(TradingDayStartKey);

        // A blank time zone counts as unset, and the start must parse. A zone with "09:30" builds
        // rules starting at 9:30, while "9h30" or a missing start falls back to Cme. The zone name
        // itself is not checked here.
        if (string.IsNullOrWhiteSpace(timeZoneId)
            || !TimeOnly.TryParse(startText, CultureInfo.InvariantCulture, out var start))
        {
            return TradingDayRules.Cme;
        }

        return new TradingDayRules(timeZoneId, start);
    }
}
