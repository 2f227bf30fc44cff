/*
 * Reads the instruments the journal can trade from the instruments table through Dapper, opening a
 * fresh connection from the factory for each call. The column aliases match Instrument property
 * names, so rows map by name.
 */
using Dapper;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>Read access to the instrument catalogue.</summary>
public sealed class InstrumentRepository
{
    private const string SelectColumns = """
        SELECT id                       AS Id,
               symbol                   AS Symbol,
               display_name             AS DisplayName,
               asset_class              AS AssetClass,
               currency                 AS Currency,
               tick_size                AS TickSize,
               tick_value_minor         AS TickValueMinor,
               contract_multiplier      AS ContractMultiplier,
               default_commission_minor AS DefaultCommissionMinor
        FROM instruments
        """;

    private readonly SqliteConnectionFactory _connectionFactory;

    public InstrumentRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>The instruments that are not archived, ordered by symbol.</summary>
    public IReadOnlyList<Instrument> GetActive()
    {
        using var connection = _connectionFactory.Open();
        return connection.Query<Instrument>(SelectColumns + " WHERE archived_at IS NULL ORDER BY symbol;")
            .AsList();
    }
}
