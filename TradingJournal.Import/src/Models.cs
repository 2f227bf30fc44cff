/*
 * Defines the immutable records that carry a broker export through import: parsing options go in,
 * and a validation preview with row errors and a currency check comes out, followed by the outcome
 * of a stored batch. Every member is init-only, and non-nullable members default to empty strings
 * or empty arrays, so only the explicitly nullable ones need null checks.
 */
using System.Collections.Generic;
using TradingJournal.Core;

namespace TradingJournal.Import;

/// <summary>
/// Thrown when a broker export's currency does not match the reporting currency.
/// </summary>
public sealed class CurrencyMismatchException : System.InvalidOperationException
{
    public CurrencyMismatchException(CurrencyCheck currency)
        : base($"The file is in {currency.Found} but the account is in {currency.Expected} " +
               $"({currency.MismatchedRows} row(s), first at row {currency.FirstMismatchedRow}).")
    {
        Currency = currency;
    }

    public CurrencyCheck Currency { get; }
}

/// <summary>
/// What the broker export was denominated in, and whether it matched the reporting currency.
/// </summary>
public sealed record CurrencyCheck
{
    public bool WasChecked { get; init; }
    public string Expected { get; init; } = string.Empty;
    public string Found { get; init; } = string.Empty;
    public int MismatchedRows { get; init; }
    public int FirstMismatchedRow { get; init; }
    /// <summary>
    /// Depends only on MismatchedRows, not on WasChecked or on comparing Expected with Found. For
    /// example, 3 mismatched rows block even when both strings are equal, and 0 never blocks.
    /// </summary>
    public bool IsBlocked => MismatchedRows > 0;
}

public sealed record ImportValidationResult
{
    public string Algorithm { get; init; } = string.Empty;
    public int TotalRows { get; init; }
    public int ValidCount { get; init; }
    public int ErrorCount { get; init; }
    /// <summary>
    /// An unset list is a shared empty array rather than null.
    /// </summary>
    public IReadOnlyList<ParseError> Errors { get; init; } = System.Array.Empty<ParseError>();
    public bool IsDuplicateFile { get; init; }
    /// <summary>
    /// new() yields WasChecked false and MismatchedRows 0, so a result built without a currency
    /// check is never blocked.
    /// </summary>
    public CurrencyCheck Currency { get; init; } = new();
    public string FileHash { get; init; } = string.Empty;
    public IReadOnlyList<PreviewTrade> Trades { get; init; } = System.Array.Empty<PreviewTrade>();
}

public sealed record ImportBatchResult
{
    public int BatchId { get; init; }
    public int RowsImported { get; init; }
    public int RowsSkipped { get; init; }
    public string Status { get; init; } = string.Empty;
    public IReadOnlyList<ParseError> Errors { get; init; } = System.Array.Empty<ParseError>();
    public IReadOnlyList<int> NewTradeIds { get; init; } = System.Array.Empty<int>();
}

public sealed record ImportProfileOptions
{
    /// <summary>
    /// Defaults describe a comma-delimited file with a header, no skipped rows, and '.' decimals.
    /// </summary>
    public char Delimiter { get; init; } = ',';
    public bool HasHeader { get; init; } = true;
    public int SkipRows { get; init; } = 0;
    public string DateFormat { get; init; } = "yyyy-MM-dd HH:mm:ss";
    public char DecimalSeparator { get; init; } = '.';
    public string Encoding { get; init; } = "utf-8";
    public string? SourceTimezone { get; init; }
    public string Algorithm { get; init; } = "fifo";
    public bool StripFuturesExpiry { get; init; } = false;
    public bool TradingViewSymbol { get; init; } = false;
    public string? RequiredStatus { get; init; } = null;
}

public sealed record ParseError
{
    public int RowNumber { get; init; }
    public ParseErrorReason Reason { get; init; }
    public string Message { get; init; } = string.Empty;
    // optional structured info for callers that need more detail
    public ParseErrorKind? Kind { get; init; }
    public string? Value { get; init; }
    public string? Extra { get; init; }
}

/// <summary>
/// Why a row was skipped. Commit writes these into import_batches.log as numbers, so a member's
/// value must never change.
/// </summary>
public enum ParseErrorReason
{
    MissingField = 1,
    BadValue = 2,
    UnknownSymbol = 3,
    WrongAccount = 4,
    NotExecuted = 5,
    AlreadyImported = 6,
    Duplicate = 7,
    InvalidTimestamp = 8,
}

/// <summary>The structured kind of a row error, from which the text shown to the user is built.</summary>
public enum ParseErrorKind
{
    MissingField,
    BadDateWithFormat,
    BadDateText,
    NonexistentLocalTime,
    BadNumber,
    BadDirection,
    BadSide,
    UnknownSymbol,
    WrongAccount,
    NotExecuted,
}
