/*
 * Reads every row of the tag_groups table, ordered by sort_order, through a connection opened from
 * the factory and disposed within the call.
 */
using Dapper;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Returns the read-only catalog of tag groups sorted by sort_order.
/// </summary>
public sealed class TagGroupRepository
{
    /// <summary>
    /// A new connection is opened from this factory on each call, not held open.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Initializes a new instance of the TagGroupRepository class.
    /// </summary>
    /// <param name="connectionFactory">The factory used to create SQLite connections. Cannot be null.</param>
    /// <exception cref="ArgumentNullException">Thrown if connectionFactory is null.</exception>
    public TagGroupRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    public IReadOnlyList<TagGroup> GetAll()
    {
        using var connection = _connectionFactory.Open();
        // Maps each column to a TagGroup property by alias and sorts by sort_order only, so rows
        // with equal sort_order come back in no defined order.
        return connection.Query<TagGroup>(
            """
            SELECT id         AS Id,
                   code       AS Code,
                   name       AS Name,
                   sort_order AS SortOrder
            FROM tag_groups
            ORDER BY sort_order;
            """).AsList();
    }
}
