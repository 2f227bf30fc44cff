/*
 * Stores CSV import profiles, both built-in and user-defined, and converts between the domain type
 * and the raw column types. Reads go through the private ImportProfileRow record, which mirrors
 * the stored types. FromRow then turns the one-character strings into chars and the 0/1 integers
 * into bools, and parses created_at. Writes take the reverse path through ToParameters. Update and
 * Delete filter on is_builtin = 0 in SQL, so built-in profiles can be read but never changed or
 * removed through this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Persists <see cref="ImportProfile"/> rows, both built-in and user-defined.
/// <para>
/// <c>delimiter</c> and <c>decimal_separator</c> are stored as their char string
/// (e.g. <c>","</c>, <c>"."</c>) and mapped back to <see cref="Char"/>.
/// <c>has_header</c> is a NOT NULL INTEGER (0/1) mapped to/from <c>bool</c>.
/// <c>is_builtin</c> is likewise a NOT NULL INTEGER (0/1) mapped back to <c>bool</c>.
/// </para>
/// </summary>
public sealed class ImportProfileRepository
{
    /// <summary>
    /// Aliases target ImportProfileRow, not ImportProfile, because delimiter, decimal separator,
    /// flags and created_at need conversion in FromRow after Dapper fills the row.
    /// </summary>
    private const string SelectColumns =
        """
        SELECT id               AS Id,
               name             AS Name,
               algorithm        AS Algorithm,
               delimiter        AS Delimiter,
               encoding         AS Encoding,
               has_header       AS HasHeader,
               skip_rows        AS SkipRows,
               date_format      AS DateFormat,
               decimal_separator AS DecimalSeparator,
               source_timezone  AS SourceTimezone,
               column_map       AS ColumnMap,
               is_builtin       AS IsBuiltin,
               created_at       AS CreatedAt
        FROM import_profiles
        """;

    private readonly SqliteConnectionFactory _connectionFactory;

    public ImportProfileRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>Returns all profiles (built-ins first, then user-defined by name).</summary>
    public IReadOnlyList<ImportProfile> GetAll()
    {
        // is_builtin DESC puts rows with 1 before rows with 0, and each group is then sorted by
        // name.
        const string sql = SelectColumns + " ORDER BY is_builtin DESC, name;";

        using var connection = _connectionFactory.Open();
        return connection.Query<ImportProfileRow>(sql)
                         .Select(FromRow)
                         .ToList();
    }

    /// <summary>Returns the profile with the given id, or <c>null</c> if not found.</summary>
    public ImportProfile? GetById(int id)
    {
        const string sql = SelectColumns + " WHERE id = @id;";

        using var connection = _connectionFactory.Open();
        // Returns null when no row matches; Dapper's QuerySingleOrDefault throws if the query
        // yields more than one row.
        var row = connection.QuerySingleOrDefault<ImportProfileRow>(sql, new { id });
        return row is null ? null : FromRow(row);
    }

    /// <summary>Inserts a new profile and returns the generated row id.</summary>
    public int Insert(ImportProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        const string sql =
            """
            INSERT INTO import_profiles (
                name, algorithm, delimiter, encoding, has_header, skip_rows,
                date_format, decimal_separator, source_timezone, column_map,
                is_builtin, created_at)
            VALUES (
                @Name, @Algorithm, @Delimiter, @Encoding, @HasHeader, @SkipRows,
                @DateFormat, @DecimalSeparator, @SourceTimezone, @ColumnMap,
                @IsBuiltin, @CreatedAt);

            SELECT last_insert_rowid();
            """;

        using var connection = _connectionFactory.Open();
        // created_at is always set to the current UTC time, whatever profile.CreatedAt holds.
        // is_builtin is taken from the profile, so a profile inserted with IsBuiltin true becomes
        // one that Update and Delete will refuse.
        return connection.QuerySingle<int>(sql, ToParameters(profile, DateTimeOffset.UtcNow));
    }

    /// <summary>Updates an existing non-built-in profile. No-op for built-ins.</summary>
    public void Update(ImportProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Built-ins and unknown ids both affect zero rows, and the caller gets no signal either
        // way; created_at and is_builtin are never changed by an update.
        const string sql =
            """
            UPDATE import_profiles SET
                name              = @Name,
                algorithm         = @Algorithm,
                delimiter         = @Delimiter,
                encoding          = @Encoding,
                has_header        = @HasHeader,
                skip_rows         = @SkipRows,
                date_format       = @DateFormat,
                decimal_separator = @DecimalSeparator,
                source_timezone   = @SourceTimezone,
                column_map        = @ColumnMap
            WHERE id = @Id AND is_builtin = 0;
            """;

        using var connection = _connectionFactory.Open();
        // The timestamp passed here is not referenced by the UPDATE, so it has no effect.
        connection.Execute(sql, ToParameters(profile, DateTimeOffset.UtcNow));
    }

    /// <summary>Deletes a user-defined profile. No-op for built-ins.</summary>
    public void Delete(int id)
    {
        // Zero rows are deleted for a built-in or a missing id, without error.
        const string sql = "DELETE FROM import_profiles WHERE id = @id AND is_builtin = 0;";
        using var connection = _connectionFactory.Open();
        connection.Execute(sql, new { id });
    }

    /// <summary>
    /// An empty delimiter or decimal separator falls back to ',' or '.', and only the first
    /// character is kept. Any nonzero flag reads as true, so a stored 2 gives true. created_at is
    /// parsed with DateTimeOffset.Parse under the current culture, and an unparsable value throws
    /// FormatException.
    /// </summary>
    private static ImportProfile FromRow(ImportProfileRow r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Algorithm = r.Algorithm,
        Delimiter = r.Delimiter.Length > 0 ? r.Delimiter[0] : ',',
        Encoding = r.Encoding,
        HasHeader = r.HasHeader != 0,
        SkipRows = r.SkipRows,
        DateFormat = r.DateFormat,
        DecimalSeparator = r.DecimalSeparator.Length > 0 ? r.DecimalSeparator[0] : '.',
        SourceTimezone = r.SourceTimezone,
        ColumnMap = r.ColumnMap,
        IsBuiltin = r.IsBuiltin != 0,
        CreatedAt = DateTimeOffset.Parse(r.CreatedAt),
    };

    /// <summary>
    /// The reverse of FromRow: for example, a ';' delimiter is stored as ";", true becomes 1 and
    /// false becomes 0, and now is sent as CreatedAt.
    /// </summary>
    private static object ToParameters(ImportProfile p, DateTimeOffset now) => new
    {
        p.Id,
        p.Name,
        p.Algorithm,
        Delimiter = p.Delimiter.ToString(),
        p.Encoding,
        HasHeader = p.HasHeader ? 1 : 0,
        p.SkipRows,
        p.DateFormat,
        DecimalSeparator = p.DecimalSeparator.ToString(),
        p.SourceTimezone,
        p.ColumnMap,
        IsBuiltin = p.IsBuiltin ? 1 : 0,
        CreatedAt = now,
    };

    /// <summary>
    /// Mirrors the stored column types rather than the domain types: chars kept as strings,
    /// booleans as integers, and created_at as text, so FromRow does every conversion in one place.
    /// </summary>
    private sealed record ImportProfileRow
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Algorithm { get; init; } = "fifo";
        public string Delimiter { get; init; } = ",";
        public string Encoding { get; init; } = "utf-8";
        public int HasHeader { get; init; } = 1;
        public int SkipRows { get; init; }
        public string DateFormat { get; init; } = string.Empty;
        public string DecimalSeparator { get; init; } = ".";
        public string SourceTimezone { get; init; } = string.Empty;
        public string ColumnMap { get; init; } = "{}";
        public int IsBuiltin { get; init; }
        public string CreatedAt { get; init; } = string.Empty;
    }
}
