/*
 * Checks mapped trade rows for the direct import path, where each source row already describes one
 * trade with its entry and an optional exit. Parse maps every raw row through ColumnMapper.MapRow.
 * TryParseRow then checks the fields in a fixed order (account, symbol, direction, entry date,
 * entry price, quantity, exit, commission, P&L) and stops at the first problem. Every row ends up
 * either as a DirectLineRow or as a single ParseError. The profile options, the known-symbol set
 * and the expected account are fixed at construction and only read afterwards, so one instance can
 * parse several batches with the same settings.
 */
using System.Linq;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Import;

namespace TradingJournal.Import;
/// <summary>
/// Valid and Errors together account for every input row, and each row appears in exactly one of
/// them.
/// </summary>
public sealed record DirectParseResult(
    IReadOnlyList<DirectLineRow> Valid,
    IReadOnlyList<ParseError>    Errors);
public sealed class DirectImportPipeline
{
    private readonly ImportProfileOptions _options;
    private readonly HashSet<string>      _knownSymbols;
    private readonly string?              _accountExternalId;

    public DirectImportPipeline(
        ImportProfileOptions options,
        IEnumerable<string>  knownSymbols,
        string?              accountExternalId)
    {
        _options           = options ?? throw new ArgumentNullException(nameof(options));
        // The symbols are copied into a case-insensitive set, so later changes to the caller's
        // collection have no effect and "es" matches "ES".
        _knownSymbols      = new HashSet<string>(knownSymbols, StringComparer.OrdinalIgnoreCase);
        _accountExternalId = accountExternalId;
    }
    /// <summary>
    /// Rows are expected to hold data records only, with any header already removed, and columnMap
    /// comes from ColumnMapper.ParseColumnMap.
    /// </summary>
    public DirectParseResult Parse(
        IReadOnlyList<string[]>       rows,
        Dictionary<string, int>       columnMap)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnMap);

        var valid  = new List<DirectLineRow>();
        var errors = new List<ParseError>();

        // 1-based row number in source file: add 1 for header row, another 1 for 1-based indexing
        var offset = _options.HasHeader ? 2 : 1;

        for (var i = 0; i < rows.Count; i++)
        {
            // With a header, the first data row (i = 0) is reported as row 2; without one, it is
            // row 1.
            var rowNumber = i + offset;
            var fields    = ColumnMapper.MapRow(rows[i], columnMap);
            // Exactly one of Row and Error is non-null, which is why Row can be dereferenced with
            // ! here.
            var result    = TryParseRow(fields, rowNumber);
            if (result.Error is not null)   errors.Add(result.Error);
            else                            valid.Add(result.Row!);
        }

        return new DirectParseResult(valid, errors);
    }
    /// <summary>
    /// Returns a row or an error, never both. The first failing check decides the error, so a row
    /// with both a wrong account and an unknown symbol is reported only as WrongAccount.
    /// </summary>
    private (DirectLineRow? Row, ParseError? Error) TryParseRow(
        Dictionary<string, string> fields,
        int                        rowNumber)
    {
        // ── Account cross-check ───────────────────────────────────────────────
        if (_accountExternalId is not null
            && fields.TryGetValue("account", out var rowAccount)
            && !string.Equals(rowAccount.Trim(), _accountExternalId, StringComparison.OrdinalIgnoreCase))
        {
            // This fires only when an account was selected and the row maps an account column. The
            // row value is trimmed and compared ignoring case, while the selected id is used as
            // given.
            return (null, new ParseError
            {
                RowNumber = rowNumber,
                Reason    = ParseErrorReason.WrongAccount,
                Message   = $"Row account '{rowAccount}' does not match selected account '{_accountExternalId}'.",
                Kind      = ParseErrorKind.WrongAccount,
                Value     = rowAccount.Trim(),
            });
        }

        // ── Symbol ────────────────────────────────────────────────────────────
        if (!fields.TryGetValue("symbol", out var rawSymbol) || string.IsNullOrWhiteSpace(rawSymbol))
            return Fail(rowNumber, "symbol", "Required field 'symbol' is missing or empty.");

        // The symbol is normalised before the lookup, so the known set must hold normalised
        // symbols, and the normalised form is what gets stored and reported.
        var normSymbol = RowParser.NormaliseSymbol(rawSymbol, _options.StripFuturesExpiry, _options.TradingViewSymbol);
        if (!_knownSymbols.Contains(normSymbol))
        {
            return (null, new ParseError
            {
                RowNumber = rowNumber,
                Reason    = ParseErrorReason.UnknownSymbol,
                Message   = $"Unknown symbol '{normSymbol}'.",
                Kind      = ParseErrorKind.UnknownSymbol,
                Value     = normSymbol,
            });
        }

        // ── Direction ─────────────────────────────────────────────────────────
        if (!fields.TryGetValue("direction", out var rawDir) || string.IsNullOrWhiteSpace(rawDir))
            return Fail(rowNumber, "direction", "Required field 'direction' is missing or empty.");

        TradeDirection direction;
        // RowParser failures become BadValue errors that keep the exception's kind, value and
        // extra detail.
        try { direction = RowParser.ParseDirection(rawDir); }
        catch (RowParseException ex) { return Fail(rowNumber, ex); }

        // ── Datetime / price / quantity ───────────────────────────────────────
        if (!TryGetField(fields, out var rawEntryDt, "entry_datetime", "entry_date"))
            return Fail(rowNumber, "entry_datetime", "Required field 'entry_datetime' is missing or empty.");

        DateTimeOffset entryAt;
        // When entry_datetime is missing or blank, entry_date is used instead. Either one is
        // parsed with the profile's date format and source timezone.
        try { entryAt = RowParser.ParseDateTime(rawEntryDt, _options.DateFormat, _options.SourceTimezone); }
        catch (RowParseException ex) { return Fail(rowNumber, ex); }

        // Unlike symbol and direction, a blank entry price or quantity is not caught here; it is
        // handed on to ParseDouble to judge.
        if (!fields.TryGetValue("entry_price", out var rawEntryPrice))
            return Fail(rowNumber, "entry_price", "Required field 'entry_price' is missing or empty.");

        double entryPrice;
        try { entryPrice = RowParser.ParseDouble(rawEntryPrice, _options.DecimalSeparator); }
        catch (RowParseException ex) { return Fail(rowNumber, ex); }

        if (!fields.TryGetValue("quantity", out var rawQty))
            return Fail(rowNumber, "quantity", "Required field 'quantity' is missing or empty.");

        double quantity;
        try { quantity = RowParser.ParseDouble(rawQty, _options.DecimalSeparator); }
        catch (RowParseException ex) { return Fail(rowNumber, ex); }

        // ── Exit fields (optional — open trade imports omit them) ──────────────
        DateTimeOffset? exitAt    = null;
        double?         exitPrice = null;

        // Exit data is read only when an exit price is present. An exit date without an exit price
        // is ignored, and an exit price without a date leaves ExitAt null.
        if (fields.TryGetValue("exit_price", out var rawExitPrice) && !string.IsNullOrWhiteSpace(rawExitPrice))
        {
            try { exitPrice = RowParser.ParseDouble(rawExitPrice, _options.DecimalSeparator); }
            catch (RowParseException ex) { return Fail(rowNumber, ex); }

            if (TryGetField(fields, out var rawExitDt, "exit_datetime", "exit_date"))
            {
                try { exitAt = RowParser.ParseDateTime(rawExitDt, _options.DateFormat, _options.SourceTimezone); }
                catch (RowParseException ex) { return Fail(rowNumber, ex); }
            }
        }

        // ── Optional numeric fields ────────────────────────────────────────────
        long     commissionMinor = 0;
        // Commission defaults to zero when absent, while P&L stays null, so an absent P&L can be
        // told apart from a zero one.
        if (fields.TryGetValue("commission", out var rawComm) && !string.IsNullOrWhiteSpace(rawComm))
        {
            try { commissionMinor = RowParser.ParseCommissionMinor(rawComm, _options.DecimalSeparator); }
            catch (RowParseException ex) { return Fail(rowNumber, ex); }
        }

        long? grossPnlMinor = null;
        if (fields.TryGetValue("pnl", out var rawPnl) && !string.IsNullOrWhiteSpace(rawPnl))
        {
            try { grossPnlMinor = RowParser.ParsePnlMinor(rawPnl, _options.DecimalSeparator); }
            catch (RowParseException ex) { return Fail(rowNumber, ex); }
        }

        // Stop loss and take profit are optional. Unreadable values become null instead of
        // rejecting the row.
        double? stopLoss   = TryParseOptionalDouble(fields, "stop_loss",   _options.DecimalSeparator);
        double? takeProfit = TryParseOptionalDouble(fields, "take_profit", _options.DecimalSeparator);
        fields.TryGetValue("notes",       out var rawNotes);
        fields.TryGetValue("external_id", out var rawExternalId);

        // AccountExternalId is the trimmed row value whenever an account column is mapped, even if
        // that value is blank, and null only when no account column exists. Notes and external id
        // become null when blank.
        var row = new DirectLineRow
        {
            InstrumentSymbol = normSymbol,
            AccountExternalId = fields.TryGetValue("account", out var rawAccountId)
                ? rawAccountId.Trim() : null,
            Direction        = direction,
            EntryAt          = entryAt,
            EntryPrice       = entryPrice,
            ExitAt           = exitAt,
            ExitPrice        = exitPrice,
            Quantity         = quantity,
            CommissionMinor  = commissionMinor,
            GrossPnlMinor    = grossPnlMinor,
            StopLossPrice    = stopLoss,
            TakeProfitPrice  = takeProfit,
            Notes            = string.IsNullOrWhiteSpace(rawNotes) ? null : rawNotes.Trim(),
            ExternalId       = string.IsNullOrWhiteSpace(rawExternalId) ? null : rawExternalId.Trim(),
        };

        return (row, null);
    }
    /// <summary>
    /// Tries the keys in order and returns the first non-blank value, so the first key takes
    /// precedence over its alias. When none match, the out value is an empty string.
    /// </summary>
    private static bool TryGetField(
        Dictionary<string, string> fields,
        out string value,
        params string[] keys)
    {
        foreach (var key in keys)
        {
            if (fields.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
            {
                value = v;
                return true;
            }
        }
        value = string.Empty;
        return false;
    }
    /// <summary>
    /// Returns null when the key is absent, blank or unparsable, so these fields never fail a row.
    /// </summary>
    private static double? TryParseOptionalDouble(
        Dictionary<string, string> fields,
        string                     key,
        char                       decimalSeparator)
    {
        if (!fields.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return null;
        try { return RowParser.ParseDouble(raw, decimalSeparator); }
        catch (RowParseException) { return null; }   // optional field — don't fail row
    }
    /// <summary>
    /// Missing-field errors put the field name, not a cell value, in Value.
    /// </summary>
    private static (DirectLineRow? Row, ParseError? Error) Fail(int rowNumber, string field, string message) =>
        (null, new ParseError
        {
            RowNumber = rowNumber,
            Reason    = ParseErrorReason.MissingField,
            Message   = message,
            Kind      = ParseErrorKind.MissingField,
            Value     = field,
        });

    /// <summary>
    /// Keeps the exception's own Kind, unlike the missing-field overload, which always uses
    /// MissingField.
    /// </summary>
    private static (DirectLineRow? Row, ParseError? Error) Fail(int rowNumber, RowParseException ex) =>
        (null, new ParseError
        {
            RowNumber = rowNumber,
            Reason    = ParseErrorReason.BadValue,
            Message   = ex.Message,
            Kind      = ex.Kind,
            Value     = ex.Value,
            Extra     = ex.Extra,
        });
}
