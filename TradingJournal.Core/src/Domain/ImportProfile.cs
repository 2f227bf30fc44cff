/*
 * Holds, as an immutable record, everything needed to read one vendor's CSV export: delimiter and
 * decimal separator, text encoding, header and skipped rows, date format, source timezone, and a
 * map from journal fields to CSV columns kept as a JSON string.
 */
using System;

namespace TradingJournal.Core.Domain;

/// <summary>
/// A named, reusable description of how a vendor's CSV maps onto our schema.
/// Stored as DB rows for built-ins; user-defined profiles get the same shape.
/// </summary>
public sealed record ImportProfile
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;

    /// <summary>Lot-matching algorithm, e.g. "fifo".</summary>
    public string Algorithm { get; init; } = "fifo";

    /// <summary>
    /// Defaults describe a comma-delimited UTF-8 file whose first row is a header, with no rows
    /// skipped before it.
    /// </summary>
    public char Delimiter { get; init; } = ',';
    public string Encoding { get; init; } = "utf-8";
    public bool HasHeader { get; init; } = true;
    public int SkipRows { get; init; } = 0;

    /// <summary>.NET format string, e.g. "yyyy-MM-dd HH:mm:ss" or "MM/dd/yyyy HH:mm:ss".</summary>
    public string? DateFormat { get; init; }

    public char DecimalSeparator { get; init; } = '.';

    /// <summary>IANA timezone the vendor logs in, e.g. "America/New_York".</summary>
    public string? SourceTimezone { get; init; }

    /// <summary>JSON object: canonical-field → CSV-column-name.</summary>
    public string ColumnMap { get; init; } = "{}";

    /// <summary>
    /// As a record, two profiles compare equal only when every property matches, Id and CreatedAt
    /// included.
    /// </summary>
    public bool IsBuiltin { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
