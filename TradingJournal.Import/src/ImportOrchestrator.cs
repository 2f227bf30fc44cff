/*
 * Turns a delimited broker export into trades for one account, in two modes picked by the
 * profile's algorithm: "direct" reads one trade per row, and any other value matches executions
 * first-in-first-out into positions. Validate, ProposeSourceTimeZone and DistinctStatusValues only
 * read the file and build previews or hints, while Commit repeats the same parsing and writes the
 * result. Each public method builds options from the profile, reads every row with CsvReader, and
 * resolves column indexes from the profile's column map. Commit runs the currency check before any
 * write, drops positions whose broker external ids are already stored, and then inserts the batch,
 * trades and executions through one shared connection and transaction.
 */
using System.IO;
using System.Security.Cryptography;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Import;
using TradingJournal.Core.Trading;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Import;

public sealed class ImportOrchestrator
{
    private readonly InstrumentRepository _instruments;
    private readonly TradeRepository _trades;
    private readonly ExecutionRepository _executions;
    private readonly ImportBatchRepository _batches;
    private readonly AccountRepository _accounts;

    /// <summary>
    /// Keys looked up in the parsed column map; their indexes point into each row array.
    /// </summary>
    private const string CurrencyField = "currency";
    private const string StatusField = "status";

    public ImportOrchestrator(
        InstrumentRepository instruments,
        TradeRepository trades,
        ExecutionRepository executions,
        ImportBatchRepository batches,
        AccountRepository accounts)
    {
        _instruments = instruments ?? throw new ArgumentNullException(nameof(instruments));
        _trades = trades ?? throw new ArgumentNullException(nameof(trades));
        _executions = executions ?? throw new ArgumentNullException(nameof(executions));
        _batches = batches ?? throw new ArgumentNullException(nameof(batches));
        _accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
    }

    /// <summary>
    /// Validates the import file: counts valid rows and errors, and produces trade preview.
    /// Does not write anything to the database.
    /// </summary>
    public ImportValidationResult Validate(
        string filePath,
        ImportProfile profile,
        int accountId)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(profile);

        var options = ToOptions(profile);
        var algorithm = profile.Algorithm;

        // ToDictionary throws if two active instruments have symbols that differ only in letter
        // case, because the comparer treats them as the same key.
        var instrumentMap = _instruments.GetActive()
            .ToDictionary(i => i.Symbol, StringComparer.OrdinalIgnoreCase);
        var knownSymbols = instrumentMap.Keys;

        // A missing account is allowed here: the currency check becomes unchecked and the
        // pipelines get a null external id, whereas Commit throws for the same case.
        var account = _accounts.GetById(accountId);

        var csvOptions = new CsvReaderOptions
        {
            Delimiter = options.Delimiter,
            HasHeader = options.HasHeader,
            SkipRows = options.SkipRows,
            Encoding = options.Encoding,
        };
        var csvResult = CsvReader.ReadAll(filePath, csvOptions);

        var columnMap = ColumnMapper.ParseColumnMap(profile.ColumnMap, csvResult.Headers);
        // The hash is taken over the raw file bytes, so the duplicate flag depends on the content
        // and not on the file name; an identical export under another name is still flagged.
        var fileHash = ComputeFileHash(filePath);
        var isDuplicateFile = _batches.FileHashExists(accountId, fileHash);
        var currency = CheckCurrency(csvResult.Rows, columnMap, options, account?.Currency);

        // Ordinal, case-sensitive match: "Direct", null or any other value takes the FIFO path
        // below, and the result then reports "fifo".
        if (algorithm == "direct")
        {
            var directPipeline = new DirectImportPipeline(options, knownSymbols, account?.ExternalId);
            var result = directPipeline.Parse(csvResult.Rows, columnMap);

            return new ImportValidationResult
            {
                Algorithm = algorithm,
                TotalRows = csvResult.Rows.Count,
                ValidCount = result.Valid.Count,
                ErrorCount = result.Errors.Count,
                Errors = result.Errors,
                IsDuplicateFile = isDuplicateFile,
                Currency = currency,
                FileHash = fileHash,
                Trades = result.Valid.Select(r =>
                {
                    // Preview P&L stays null for open trades with no exit price, and also when no
                    // gross can be found or computed.
                    long? netPnl = null;
                    if (r.ExitPrice.HasValue)
                    {
                        // A gross value read from the row is preferred; the instrument is needed
                        // only when the row carries none.
                        var gross = r.GrossPnlMinor;
                        if (!gross.HasValue && instrumentMap.TryGetValue(r.InstrumentSymbol, out var inst)
                            && inst.TickSize is > 0 && inst.TickValueMinor.HasValue)
                        {
                            // Computing needs an active instrument with a positive tick size and a
                            // known tick value, otherwise the preview shows no P&L instead of a
                            // wrong one.
                            gross = PnlCalculator.CalculateGrossPnlMinor(
                                inst, r.Direction, r.Quantity, r.EntryPrice, r.ExitPrice.Value);
                        }
                        if (gross.HasValue)
                            netPnl = PnlCalculator.CalculateNetPnlMinor(gross.Value, r.CommissionMinor, 0);
                    }
                    return new PreviewTrade
                    {
                        Symbol = r.InstrumentSymbol,
                        Direction = r.Direction,
                        OpenedAt = r.EntryAt,
                        ClosedAt = r.ExitAt,
                        Quantity = r.Quantity,
                        AvgEntryPrice = r.EntryPrice,
                        AvgExitPrice = r.ExitPrice,
                        NetPnlMinor = netPnl
                    };
                }).ToList()
            };
        }

        // The FIFO preview already drops positions whose external ids are stored for the account,
        // so Validate and Commit agree on which positions count as valid.
        var (positions, posErrors) = ResolveFifoPositions(
            csvResult.Rows, columnMap, options, knownSymbols, account?.ExternalId, accountId);

        return new ImportValidationResult
        {
            Algorithm = "fifo",
            TotalRows = csvResult.Rows.Count,
            ValidCount = positions.Count,
            ErrorCount = posErrors.Count,
            Errors = posErrors,
            IsDuplicateFile = isDuplicateFile,
            Currency = currency,
            FileHash = fileHash,
            Trades = positions.Select(p =>
            {
                long? netPnl = null;
                // Unlike the direct branch, a matched position carries no gross from the file, so
                // P&L is always computed from the instrument's tick settings.
                if (p.AvgExitPrice.HasValue && instrumentMap.TryGetValue(p.InstrumentSymbol, out var inst)
                    && inst.TickSize is > 0 && inst.TickValueMinor.HasValue)
                {
                    long grossPnl = PnlCalculator.CalculateGrossPnlMinor(
                        inst, p.Direction, p.Quantity, p.AvgEntryPrice, p.AvgExitPrice.Value);
                    netPnl = PnlCalculator.CalculateNetPnlMinor(grossPnl, p.CommissionMinor, 0);
                }
                return new PreviewTrade
                {
                    Symbol = p.InstrumentSymbol,
                    Direction = p.Direction,
                    OpenedAt = p.OpenedAt,
                    ClosedAt = p.ClosedAt,
                    Quantity = p.Quantity,
                    AvgEntryPrice = p.AvgEntryPrice,
                    AvgExitPrice = p.AvgExitPrice,
                    NetPnlMinor = netPnl
                };
            }).ToList()
        };
    }

    /// <summary>
    /// Proposes which time zone the CSV timestamps are in.
    /// </summary>
    public SourceTimeZoneProbeResult ProposeSourceTimeZone(
        string filePath,
        ImportProfile profile,
        string? accountTimeZoneId,
        string systemTimeZoneId)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(profile);

        // Nothing is read from the database; the probe sees only the rows, the column map and the
        // two zone ids passed in.
        var options = ToOptions(profile);
        var csvOptions = new CsvReaderOptions
        {
            Delimiter = options.Delimiter,
            HasHeader = options.HasHeader,
            SkipRows = options.SkipRows,
            Encoding = options.Encoding,
        };
        var csvResult = CsvReader.ReadAll(filePath, csvOptions);
        var columnMap = ColumnMapper.ParseColumnMap(profile.ColumnMap, csvResult.Headers);

        return new SourceTimeZoneProbe(options).Run(
            csvResult.Rows, columnMap, accountTimeZoneId, systemTimeZoneId);
    }

    /// <summary>
    /// Distinct non-empty, trimmed values of the mapped status column, in first-seen order.
    /// Returns empty when no status column is mapped.
    /// </summary>
    public IReadOnlyList<string> DistinctStatusValues(string filePath, ImportProfile profile)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(profile);

        var options = ToOptions(profile);
        var csvOptions = new CsvReaderOptions
        {
            Delimiter = options.Delimiter,
            HasHeader = options.HasHeader,
            SkipRows = options.SkipRows,
            Encoding = options.Encoding,
        };
        var csvResult = CsvReader.ReadAll(filePath, csvOptions);
        var columnMap = ColumnMapper.ParseColumnMap(profile.ColumnMap, csvResult.Headers);

        // Without a mapped status column there is nothing to list, so the file rows are not
        // scanned.
        if (!columnMap.TryGetValue(StatusField, out int statusIdx))
            return Array.Empty<string>();

        var found = new List<string>();
        foreach (var row in csvResult.Rows)
        {
            // Short rows that lack the status cell are skipped rather than treated as empty
            // values.
            if (statusIdx >= row.Length)
                continue;
            var value = row[statusIdx].Trim();
            if (value.Length == 0)
                continue;
            // Matching ignores case, so the first spelling seen is the one kept: "Filled" then
            // "FILLED" yields only "Filled".
            if (!found.Contains(value, StringComparer.OrdinalIgnoreCase))
                found.Add(value);
        }
        return found;
    }

    /// <summary>
    /// Runs the import inside a transaction, returns the outcome with the created trade ids.
    /// </summary>
    public ImportBatchResult Commit(
        string filePath,
        ImportProfile profile,
        int accountId,
        TradingDayRules tradingDayRules)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(tradingDayRules);

        var options = ToOptions(profile);
        var algorithm = profile.Algorithm;

        var instrumentMap = _instruments.GetActive()
            .ToDictionary(i => i.Symbol, StringComparer.OrdinalIgnoreCase);
        var knownSymbols = instrumentMap.Keys;
        // Commit needs the account's currency and external id, so a missing account stops the
        // import before any file work.
        var account = _accounts.GetById(accountId)
            ?? throw new InvalidOperationException($"Account {accountId} not found.");

        var csvFileOptions = new CsvReaderOptions
        {
            Delimiter = options.Delimiter,
            HasHeader = options.HasHeader,
            SkipRows = options.SkipRows,
            Encoding = options.Encoding,
        };
        var csvResult = CsvReader.ReadAll(filePath, csvFileOptions);
        var fileHash = ComputeFileHash(filePath);
        var columnMap = ColumnMapper.ParseColumnMap(profile.ColumnMap, csvResult.Headers);

        // A blocked currency check throws before any row is parsed or written, so a mismatched
        // file leaves the database untouched.
        var currencyCheck = CheckCurrency(csvResult.Rows, columnMap, options, account.Currency);
        if (currencyCheck.IsBlocked)
            throw new CurrencyMismatchException(currencyCheck);

        var allErrors = new List<ParseError>();
        var accepted = new List<(Trade Trade, Instrument Instrument, MatchedPosition Position)>();
        // Stays empty in direct mode, which inserts no executions; FIFO mode fills it from the
        // database below.
        var storedExternalIds = new HashSet<string>();

        if (algorithm == "direct")
        {
            var directPipeline = new DirectImportPipeline(options, knownSymbols, account.ExternalId);
            var directResult = directPipeline.Parse(csvResult.Rows, columnMap);
            allErrors.AddRange(directResult.Errors);

            foreach (var row in directResult.Valid)
            {
                // A row whose symbol is not an active instrument is dropped here without adding an
                // error of its own.
                if (!instrumentMap.TryGetValue(row.InstrumentSymbol, out var instrument))
                    continue;

                var tradeInput = ToTradeInput(row, accountId, instrument);
                // The record copy marks the trade as imported; the batch id is attached later,
                // once the batch row exists.
                var trade = TradeFactory.Create(tradeInput, instrument, tradingDayRules) with { Source = "import" };

                // Direct entries carry no position, so the insert loop writes a trade with no
                // executions for them.
                accepted.Add((trade, instrument, null!));
            }
        }
        else
        {
            var (positions, matchErrors) = ResolveFifoPositions(
                csvResult.Rows, columnMap, options, knownSymbols, account.ExternalId, accountId);
            allErrors.AddRange(matchErrors);

            // External ids already stored for the account; executions whose id is
            // already present are skipped on insert.
            storedExternalIds = _executions.GetExistingExternalIds(accountId);

            foreach (var position in positions)
            {
                if (!instrumentMap.TryGetValue(position.InstrumentSymbol, out var instrument))
                    continue;

                var tradeInput = ToTradeInput(position, accountId, instrument);
                var trade = TradeFactory.Create(tradeInput, instrument, tradingDayRules) with { Source = "import" };

                accepted.Add((trade, instrument, position));
            }
        }

        // NotExecuted errors do not make the import partial: two NotExecuted rows and nothing else
        // give status "ok", yet they still count as skipped and appear in the log.
        var errorCount = allErrors.Count(e => e.Reason != ParseErrorReason.NotExecuted);
        var status = errorCount > 0 ? "partial" : "ok";
        // The log keeps every error, NotExecuted ones included, as JSON with row number, reason
        // and message.
        var log = allErrors.Count > 0
            ? System.Text.Json.JsonSerializer.Serialize(allErrors.Select(e => new { e.RowNumber, e.Reason, e.Message }))
            : null;

        var (batchId, insertedIds) = _batches.RunInImmediateTransaction(
            (connection, transaction) =>
            {
                // The batch is inserted first with status "ok" and zero counts only to get an id
                // that trades and executions can reference; the real counts and status are written
                // at the end of the same transaction.
                var batch = new ImportBatch
                {
                    ProfileId = profile.Id > 0 ? profile.Id : null,
                    AccountId = accountId,
                    FileName = Path.GetFileName(filePath),
                    FileHash = fileHash,
                    ImportedAt = DateTimeOffset.UtcNow,
                    RowsTotal = csvResult.Rows.Count,
                    RowsImported = 0,
                    RowsSkipped = 0,
                    Status = "ok",
                };

                int batchId = _batches.Insert(batch, connection, transaction);

                // direct: trades only, no executions.
                // fifo: trade + entry/exit executions carrying the broker external id.
                var insertedIds = new List<int>(accepted.Count);
                foreach (var (trade, instrument, position) in accepted)
                {
                    // The trade keeps its factory-built values and only gains the batch id before
                    // insert.
                    var withBatch = trade with { ImportBatchId = batchId };
                    int tradeId = _trades.Insert(withBatch, connection, transaction);
                    insertedIds.Add(tradeId);

                    // Only FIFO entries carry a position; direct entries were added with a null
                    // position.
                    if (position is not null)
                    {
                        var executions = new List<Execution>();
                        // BuildExecutions is lazy, so its executions are built while this loop
                        // runs. A carried-over opening leg shares its id with the previous
                        // position's last exit, so only the first of the two is inserted.
                        foreach (var execution in BuildExecutions(position, tradeId, accountId, instrument.Id, batchId))
                        {
                            // An external id is stored once per account: a leg whose id is
                            // already stored or was already added in this commit is skipped.
                            if (execution.ExternalId is { } ext && !storedExternalIds.Add(ext))
                                continue;
                            executions.Add(execution);
                        }
                        // Called once per FIFO trade, even when every leg was skipped and the list
                        // is empty.
                        _executions.InsertBatch(executions, connection, transaction);
                    }
                }

                // Rows skipped are all errors, NotExecuted ones included, matching RowsSkipped in
                // the returned result.
                _batches.UpdateStatus(batchId, status, insertedIds.Count, allErrors.Count, log, connection, transaction);

                return (batchId, insertedIds);
            });

        return new ImportBatchResult
        {
            BatchId = batchId,
            RowsImported = insertedIds.Count,
            RowsSkipped = allErrors.Count,
            Status = status,
            Errors = allErrors,
            NewTradeIds = insertedIds,
        };
    }

    /// <summary>
    /// Runs the FIFO parser, then removes positions that would import an external id the account
    /// already has. Both Validate and Commit call it, so previews and commits drop the same
    /// positions.
    /// </summary>
    private (List<MatchedPosition> Positions, List<ParseError> Errors) ResolveFifoPositions(
        IReadOnlyList<string[]> rows,
        Dictionary<string, int> columnMap,
        ImportProfileOptions options,
        IEnumerable<string> knownSymbols,
        string? accountExternalId,
        int accountId)
    {
        var fifoPipeline = new FifoImportPipeline(options, knownSymbols, accountExternalId);
        var fifoResult = fifoPipeline.Parse(rows, columnMap);
        var allErrors = new List<ParseError>(fifoResult.Errors);

        // A position whose broker external ids are already stored is skipped with an
        // error. The only exempt id is an opening leg carried over from the previous
        // position's last exit.
        var validPositions = new List<MatchedPosition>();
        // This set grows with each accepted position's ids, so a later position in the same file
        // that reuses one of them is also rejected.
        var existingIds = _executions.GetExistingExternalIds(accountId);
        string? prevPositionLastExitId = null;
        foreach (var position in fifoResult.Positions)
        {
            var legIds = position.EntryLegs.Concat(position.ExitLegs)
                .Select(l => l.ExternalId).Where(id => id is not null).ToHashSet(StringComparer.Ordinal)!;
            var firstEntryId = position.EntryLegs.Count > 0
                ? position.EntryLegs[0].ExternalId
                : null;
            // Example: position A closes with exit id "x7", then position B opens with entry id
            // "x7". B's first entry is the leg carried over from A, and it is exempt even though A
            // just added "x7" to existingIds.
            var carriedOverId = firstEntryId is not null
                && string.Equals(firstEntryId, prevPositionLastExitId, StringComparison.Ordinal)
                ? firstEntryId
                : null;
            // The last exit id is updated before the collision check, so a skipped position still
            // passes its last exit id to the next one.
            prevPositionLastExitId = position.ExitLegs.Count > 0
                ? position.ExitLegs[^1].ExternalId
                : null;

            var collidingId = legIds
                .FirstOrDefault(id => !string.Equals(id, carriedOverId, StringComparison.Ordinal)
                    && existingIds.Contains(id));
            if (collidingId is not null)
            {
                // The error points at the first leg, entries before exits, that carries the
                // colliding id, so the reported row is one the user can find in the file.
                var first = position.EntryLegs.Concat(position.ExitLegs)
                    .First(l => l.ExternalId == collidingId);
                allErrors.Add(new ParseError
                {
                    RowNumber = first.RowNumber,
                    Reason = ParseErrorReason.AlreadyImported,
                    Message =
                        $"Position '{position.InstrumentSymbol}' opened at {position.OpenedAt:u} " +
                        $"skipped: already imported (partial overlap, external_id '{collidingId}').",
                });
                // The whole position is dropped: none of its legs are partly imported.
                continue;
            }

            validPositions.Add(position);
            // The ids are recorded only for an accepted position, so a rejected position's ids
            // cannot block later positions.
            existingIds.UnionWith(legIds);
        }

        return (validPositions, allErrors);
    }

    /// <summary>
    /// The underscore keys are options stored in the column map next to the column names, and are
    /// read out here as typed settings.
    /// </summary>
    private static ImportProfileOptions ToOptions(ImportProfile profile) => new()
    {
        Delimiter = profile.Delimiter,
        HasHeader = profile.HasHeader,
        SkipRows = profile.SkipRows,
        DateFormat = profile.DateFormat,
        DecimalSeparator = profile.DecimalSeparator,
        Encoding = profile.Encoding,
        SourceTimezone = profile.SourceTimezone,
        Algorithm = profile.Algorithm,
        StripFuturesExpiry = ColumnMapper.ParseBoolOption(profile.ColumnMap, "_strip_expiry"),
        TradingViewSymbol = ColumnMapper.ParseBoolOption(profile.ColumnMap, "_tv_symbol"),
        RequiredStatus = ColumnMapper.ParseStringOption(profile.ColumnMap, "_status_keep"),
    };

    private static TradeInput ToTradeInput(DirectLineRow row, int accountId, Instrument instrument)
    {
        // The row's gross value is used when present. With no exit price, the entry price is used
        // for both sides of the calculation.
        var grossPnlMinor = row.GrossPnlMinor
            ?? PnlCalculator.CalculateGrossPnlMinor(instrument, row.Direction, row.Quantity, row.EntryPrice, row.ExitPrice ?? row.EntryPrice);

        return new TradeInput
        {
            AccountId = accountId,
            Direction = row.Direction,
            OpenedAt = row.EntryAt,
            ClosedAt = row.ExitAt,
            Quantity = row.Quantity,
            EntryPrice = row.EntryPrice,
            ExitPrice = row.ExitPrice,
            CommissionMinor = row.CommissionMinor,
            GrossPnlMinor = grossPnlMinor,
            StopLossPrice = row.StopLossPrice,
            TakeProfitPrice = row.TakeProfitPrice,
            Notes = row.Notes,
        };
    }

    /// <summary>
    /// Prices are the position's averages; the per-fill details go to executions in
    /// BuildExecutions.
    /// </summary>
    private static TradeInput ToTradeInput(MatchedPosition pos, int accountId, Instrument instrument)
    {
        return new TradeInput
        {
            AccountId = accountId,
            Direction = pos.Direction,
            OpenedAt = pos.OpenedAt,
            ClosedAt = pos.ClosedAt,
            Quantity = pos.Quantity,
            EntryPrice = pos.AvgEntryPrice,
            ExitPrice = pos.AvgExitPrice,
            CommissionMinor = pos.CommissionMinor,
        };
    }

    /// <summary>
    /// Yields the entry legs first, then the exit legs, each in list order, with every leg tied to
    /// the trade, account, instrument and batch.
    /// </summary>
    private static IEnumerable<Execution> BuildExecutions(
        MatchedPosition pos,
        int tradeId,
        int accountId,
        int instrumentId,
        int batchId)
    {
        int totalExitLegs = pos.ExitLegs.Count;
        bool multiExit = totalExitLegs > 1;
        // Taken once, so every execution of a position shares one creation time.
        var now = DateTimeOffset.UtcNow;

        foreach (var (leg, i) in pos.EntryLegs.Select((l, i) => (l, i)))
        {
            // The first entry opens the position and each later entry adds to it.
            var role = i == 0 ? ExecutionRole.Entry : ExecutionRole.ScaleIn;
            yield return new Execution
            {
                TradeId = tradeId,
                AccountId = accountId,
                InstrumentId = instrumentId,
                Side = pos.Direction == TradeDirection.Long ? "buy" : "sell",
                Role = role,
                Quantity = leg.Quantity,
                Price = leg.Price,
                ExecutedAt = leg.ExecutedAt,
                CommissionMinor = leg.CommissionMinor,
                ExternalId = leg.ExternalId,
                ImportBatchId = batchId,
                CreatedAt = now,
            };
        }

        foreach (var (leg, i) in pos.ExitLegs.Select((l, i) => (l, i)))
        {
            bool isLastLeg = i == totalExitLegs - 1;
            // Only a single exit is marked Exit. With three exits, all three are ScaleOut, the last
            // one included, because multiExit is true.
            var role = isLastLeg && !multiExit ? ExecutionRole.Exit : ExecutionRole.ScaleOut;
            yield return new Execution
            {
                TradeId = tradeId,
                AccountId = accountId,
                InstrumentId = instrumentId,
                Side = pos.Direction == TradeDirection.Long ? "sell" : "buy",
                Role = role,
                Quantity = leg.Quantity,
                Price = leg.Price,
                ExecutedAt = leg.ExecutedAt,
                CommissionMinor = leg.CommissionMinor,
                ExternalId = leg.ExternalId,
                ImportBatchId = batchId,
                CreatedAt = now,
            };
        }
    }

    /// <summary>
    /// Compares the mapped currency column against the account's currency. Rows are filtered
    /// through the same <c>_status_keep</c> filter the parser applies, so rows with other
    /// statuses cannot fail the check.
    /// Returns an unchecked result when the currency column or account currency is unknown.
    /// </summary>
    private static CurrencyCheck CheckCurrency(
        IReadOnlyList<string[]> rows,
        IReadOnlyDictionary<string, int> columnMap,
        ImportProfileOptions options,
        string? accountCurrency)
    {
        // Without an account currency or a mapped currency column the check cannot run: WasChecked
        // stays at its default and only Expected is filled in.
        if (string.IsNullOrWhiteSpace(accountCurrency) || !columnMap.TryGetValue(CurrencyField, out int currencyIdx))
        {
            return new CurrencyCheck { Expected = accountCurrency ?? string.Empty };
        }

        var expected = accountCurrency.Trim();
        // 1-based row numbers: the header row consumes number 1 when present.
        int firstDataRowNumber = options.HasHeader ? 2 : 1;

        int mismatched = 0;
        string? found = null;
        int firstMismatchedRow = 0;

        // When no status column is mapped, statusIdx stays 0, but filterByStatus is then false, so
        // that index is never read.
        columnMap.TryGetValue(StatusField, out int statusIdx);
        bool filterByStatus = options.RequiredStatus is not null
            && columnMap.ContainsKey(StatusField);

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (currencyIdx >= row.Length)
                continue;
            // Rows whose status cell is missing or differs from RequiredStatus are ignored,
            // ignoring case and surrounding spaces in the cell, so cancelled or other rows cannot
            // block an import.
            if (filterByStatus
                && (statusIdx >= row.Length
                    || !string.Equals(row[statusIdx].Trim(), options.RequiredStatus, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var value = row[currencyIdx].Trim();
            // Empty currency cells never count as a mismatch, and matching ignores case, so "usd"
            // passes for an account in "USD".
            if (value.Length == 0 || string.Equals(value, expected, StringComparison.OrdinalIgnoreCase))
                continue;

            // Every mismatch is counted, but only the first mismatching value and its row number
            // are kept for the message.
            mismatched++;
            if (found is null)
            {
                // Found is upper-cased, so "eur" is reported as "EUR".
                found = value.ToUpperInvariant();
                firstMismatchedRow = i + firstDataRowNumber;
            }
        }

        return new CurrencyCheck
        {
            WasChecked = true,
            Expected = expected,
            Found = found,
            MismatchedRows = mismatched,
            FirstMismatchedRow = firstMismatchedRow,
        };
    }

    /// <summary>
    /// Gives the SHA-256 of the whole file as 64 lowercase hex characters, used both to flag
    /// duplicate files and as the stored batch hash.
    /// </summary>
    private static string ComputeFileHash(string filePath)
    {
        // The share flags let the file be hashed while another process holds it open for writing
        // or deletion. The file is opened apart from CsvReader, so it is read twice.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
