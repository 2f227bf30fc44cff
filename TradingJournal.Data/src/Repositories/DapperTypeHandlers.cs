/*
 * Adds the UTC text handler to Dapper's global mapper, so every DateTimeOffset parameter and
 * column goes through it.
 */
using Dapper;

namespace TradingJournal.Data.Repositories;

/// <summary>Registers the application's Dapper type handlers.</summary>
internal static class DapperTypeHandlers
{
    internal static void EnsureRegistered()
    {
        SqlMapper.AddTypeHandler(new Utc8601DateTimeOffsetHandler());
    }
}
