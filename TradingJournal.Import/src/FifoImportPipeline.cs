/*
 * Turns a broker's export rows into matched positions plus a list of rejected rows. Parse maps
 * each row to named fields and filters it through TryParseRow; the row becomes either a
 * RawExecution or a ParseError, so a bad row never stops the import. The surviving executions are
 * grouped by account and symbol, sorted by time, and handed to FifoMatcher group by group. The
 * constructor's options, symbol set and account are fixed per instance and read by every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingJournal.Core.Import;

namespace TradingJournal.Import;

/// <summary>
/// One instance holds the settings for a single import profile, and Parse can be called on it
/// repeatedly.
/// </summary>
public sealed class FifoImportPipeline
{
    private readonly ImportProfileOptions _options;
    /// <summary>
    /// Case-insensitive, so a normalised symbol "es" is accepted when "ES" is known.
    /// </summary>
    private readonly HashSet<string> _knownSymbols;
    /// <summary>
    /// When null, the account guard is off and rows from every account are kept.
    /// </summary>
    private readonly string? _accountExternalId;

    public FifoImportPipeline(
        ImportProfileOptions options,
        IEnumerable<string> knownSymbols,
        string? accountExternalId)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // A null knownSymbols makes the HashSet constructor throw, just as a null options does on
        // the line above.
        _knownSymbols = new HashSet<string>(knownSymbols, StringComparer.OrdinalIgnoreCase);
        _accountExternalId = accountExternalId;
    }

    /// <summary>
    /// Parses rows and runs FIFO per account+instrument group.
    /// Rows are excluded from FIFO when: status != required, account mismatch, unknown symbol, or hard parse error (missing/bad required field).
    /// Each unknown symbol produces one ParseError per excluded row (not per group).
    /// </summary>
    public FifoParseResult Parse(
        IReadOnlyList<string[]> rows,
        Dictionary<string, int> columnMap)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnMap);

        var executions = new List<RawExecution>();
        var errors = new List<ParseError>();
        var dataOffset = _options.HasHeader ? 2 : 1;

        for (var i = 0; i < rows.Count; i++)
        {
            var rowNumber = i + dataOffset;
            // All later lookups use the logical names produced here ("status", "symbol",
            // "quantity" and so on), not raw column positions.
            var fields = ColumnMapper.MapRow(rows[i], columnMap);
            var (raw, error) = TryParseRow(fields, rowNumber);

            if (error is not null)
                errors.Add(error);
            else
                executions.Add(raw!);
        }

        var positions = new List<MatchedPosition>();

        // A null account becomes the empty string in the key, so rows without an account column
        // fall into one group per symbol.
        foreach (var group in executions
            .GroupBy(f => (f.AccountExternalId ?? string.Empty, f.InstrumentSymbol)))
        {
            // OrderBy is a stable sort, so fills with the same timestamp keep their file order
            // when FifoMatcher pairs them.
            var matched = FifoMatcher.Match(
                group.OrderBy(f => f.ExecutedAt).ToList());
            positions.AddRange(matched);
        }

        return new FifoParseResult(positions, errors);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. For example, a row with a
    /// wrong status and an unknown symbol is reported only as NotExecuted. Status and account are
    /// checked only when their column is present.
    /// </summary>
    private (RawExecution? Execution, ParseError? Error) TryParseRow(
        Dictionary<string, string> fields,
        int rowNumber)
    {
        // Status filter
        if (_options.RequiredStatus is not null
            && fields.TryGetValue("status", out var stat)
            && !string.Equals(stat.Trim(), _options.RequiredStatus, StringComparison.OrdinalIgnoreCase))
            return (null, new ParseError
            {
                RowNumber = rowNumber,
                Reason    = ParseErrorReason.NotExecuted,
                Message   = $"Row status '{stat.Trim()}' skipped — " + $"only '{_options.RequiredStatus}' rows are executions.",
                Kind      = ParseErrorKind.NotExecuted,
                Value     = stat.Trim(),
                Extra     = _options.RequiredStatus,
            });

        // Account guard
        if (_accountExternalId is not null
            && fields.TryGetValue("account", out var acct)
            && !string.Equals(acct.Trim(), _accountExternalId, StringComparison.OrdinalIgnoreCase))
            return (null, new ParseError
            {
                RowNumber = rowNumber,
                Reason    = ParseErrorReason.WrongAccount,
                Message   = $"Row account '{acct}' skipped — does not match selected account.",
                Kind      = ParseErrorKind.WrongAccount,
                Value     = acct.Trim(),
            });

        // Symbol
        if (!fields.TryGetValue("symbol", out var rawSym) || string.IsNullOrWhiteSpace(rawSym))
            return MissingField(rowNumber, "symbol");

        // The normalised form is used for the known-symbol check, for grouping, and as the stored
        // InstrumentSymbol.
        var symbol = RowParser.NormaliseSymbol(rawSym, _options.StripFuturesExpiry, _options.TradingViewSymbol);

        if (!_knownSymbols.Contains(symbol))
            return (null, new ParseError
            {
                RowNumber = rowNumber,
                Reason    = ParseErrorReason.UnknownSymbol,
                Message   = $"Unknown symbol '{symbol}'.",
                Kind      = ParseErrorKind.UnknownSymbol,
                Value     = symbol,
            });

        // Side
        if (!fields.TryGetValue("side", out var rawSide) || string.IsNullOrWhiteSpace(rawSide))
            return MissingField(rowNumber, "side");

        ExecutionSide side;
        // Every parser RowParseException is turned into a BadValue error for this row; other
        // exception types propagate out of Parse.
        try { side = RowParser.ParseSide(rawSide); }
        catch (RowParseException ex) { return BadValue(rowNumber, ex); }

        // DateTime
        if (!fields.TryGetValue("datetime", out var rawDt) || string.IsNullOrWhiteSpace(rawDt))
            return MissingField(rowNumber, "datetime");

        DateTimeOffset executedAt;
        try { executedAt = RowParser.ParseDateTime(rawDt, _options.DateFormat, _options.SourceTimezone); }
        catch (RowParseException ex) { return BadValue(rowNumber, ex); }

        // Quantity
        if (!fields.TryGetValue("quantity", out var rawQty))
            return MissingField(rowNumber, "quantity");

        double quantity;
        // The sign is dropped, so -3 and 3 both give 3; the direction of the fill comes only from
        // side.
        try { quantity = Math.Abs(RowParser.ParseDouble(rawQty, _options.DecimalSeparator)); }
        catch (RowParseException ex) { return BadValue(rowNumber, ex); }

        // Price
        if (!fields.TryGetValue("price", out var rawPrice))
            return MissingField(rowNumber, "price");

        double price;
        // Unlike quantity, price keeps its sign.
        try { price = RowParser.ParseDouble(rawPrice, _options.DecimalSeparator); }
        catch (RowParseException ex) { return BadValue(rowNumber, ex); }

        // Commission (optional)
        long commissionMinor = 0;
        // Commission never rejects a row: when it is absent, blank or unparseable, it is recorded
        // as 0 minor units.
        if (fields.TryGetValue("commission", out var rawComm) && !string.IsNullOrWhiteSpace(rawComm))
        {
            try { commissionMinor = RowParser.ParseCommissionMinor(rawComm, _options.DecimalSeparator); }
            catch (RowParseException) { /* optional — fall back to 0 */ }
        }

        // This field is optional; a missing or whitespace value is stored as null.
        fields.TryGetValue("external_id", out var rawExtId);

        return (new RawExecution
        {
            InstrumentSymbol  = symbol,
            AccountExternalId = fields.TryGetValue("account", out var acctVal) ? acctVal.Trim() : null,
            Side              = side,
            Quantity          = quantity,
            Price             = price,
            ExecutedAt        = executedAt,
            CommissionMinor   = commissionMinor,
            ExternalId        = string.IsNullOrWhiteSpace(rawExtId) ? null : rawExtId.Trim(),
            RowNumber         = rowNumber,
        }, null);
    }

    /// <summary>
    /// Value carries the name of the missing field, not any cell content.
    /// </summary>
    private static (RawExecution? Execution, ParseError? Error) MissingField(int rowNumber, string field)
        => (null, new ParseError
        {
            RowNumber = rowNumber,
            Reason    = ParseErrorReason.MissingField,
            Message   = $"Required field '{field}' is missing or empty.",
            Kind      = ParseErrorKind.MissingField,
            Value     = field,
        });

    /// <summary>
    /// Kind, Value and Extra are copied from the exception, so the parser's classification reaches
    /// the caller unchanged.
    /// </summary>
    private static (RawExecution? Execution, ParseError? Error) BadValue(int rowNumber, RowParseException ex)
        => (null, new ParseError
        {
            RowNumber = rowNumber,
            Reason    = ParseErrorReason.BadValue,
            Message   = ex.Message,
            Kind      = ex.Kind,
            Value     = ex.Value,
            Extra     = ex.Extra,
        });
}

/// <summary>
/// Positions and rejected rows are returned together. A row counted in Errors never contributes to
/// any position.
/// </summary>
public sealed record FifoParseResult(
    IReadOnlyList<MatchedPosition> Positions,
    IReadOnlyList<ParseError> Errors);
