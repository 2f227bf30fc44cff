/*
 * Validates a broker file in the background and turns the result into what the import wizard's
 * validation step shows. RunAsync clears the error lists and currency notes, runs the
 * orchestrator's Validate on a worker thread, then sorts the row errors by reason into errors,
 * duplicates and unexecuted orders. It also builds preview rows in a resolved display zone and
 * checks the file's currency. CanProceed is the gate the wizard reads: it is true only after a run
 * with at least one valid row and a currency that does not block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Import;
using TradingJournal.Core.Domain;
using TradingJournal.App.Resources;
using TradingJournal.App.Models;
namespace TradingJournal.App.ViewModels;

public sealed partial class ValidationStepViewModel : ObservableObject
{
    /// <summary>
    /// True for the whole of RunAsync; the finally block clears it even when validation throws.
    /// </summary>
    [ObservableProperty]
    private bool _isValidating;

    /// <summary>Per-row errors other than duplicates and not executed orders.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrors))]
    private IReadOnlyList<ParseError> _errors = Array.Empty<ParseError>();

    /// <summary>Same broker orders re-exported. Separate from real failures so a duplicate-heavy file with zero valid rows doesn't read as a parse failure.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDuplicates))]
    private IReadOnlyList<ParseError> _duplicates = Array.Empty<ParseError>();

    /// <summary>Orders reported as not executed: noted, but not an error.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotExecuted))]
    private IReadOnlyList<ParseError> _notExecuted = Array.Empty<ParseError>();

    /// <summary>Whether <see cref="Errors"/> is non empty, so the wizard can show the list exactly when there is anything to list.</summary>
    public bool HasErrors => Errors.Count > 0;

    /// <summary>Whether <see cref="Duplicates"/> is non empty, so the wizard can show the note exactly when there is anything to list.</summary>
    public bool HasDuplicates => Duplicates.Count > 0;

    /// <summary>Whether there is a not executed order to note.</summary>
    public bool HasNotExecuted => NotExecuted.Count > 0;
    /// <summary>
    /// Holds the orchestrator's trades as returned, while TradeRows holds the same trades converted
    /// for display.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTrades))]
    private IReadOnlyList<PreviewTrade> _trades = Array.Empty<PreviewTrade>();

    /// <summary>Whether <see cref="Trades"/> is non empty, so the wizard can show the preview list exactly when there is anything to show.</summary>
    public bool HasTrades => Trades.Count > 0;

    /// <summary>
    /// Stays null until a Validate call returns, because the assignment happens only after the
    /// await succeeds.
    /// </summary>
    public ImportValidationResult? ValidationResult { get; private set; }

    public ImportProfile? CurrentProfile { get; set; }

    /// <summary>
    /// displayTimeZoneId goes unchanged to PreviewTradeRow.ResolveDisplayZone, which returns both
    /// the zone and the sentence naming it.
    /// </summary>
    public async Task RunAsync(ImportOrchestrator orchestrator, string filePath, ImportProfile profile, int accountId, string? displayTimeZoneId = null)
    {
        IsValidating = true;
        // Cleared first so the wizard cannot move on while a new file is still being checked.
        CanProceed = false;
        ResultSummary = Strings.WizardValidating;
        Errors = Array.Empty<ParseError>();
        Duplicates = Array.Empty<ParseError>();
        NotExecuted = Array.Empty<ParseError>();
        CurrencyMismatch = null;
        CurrencyWarning = null;

        try
        {
            // Task.Run keeps parsing off the UI thread; the code after the await resumes on the
            // caller's context, so the property setters below notify there.
            ValidationResult = await Task.Run(
                () => orchestrator.Validate(filePath, profile, accountId));

            // The skipped clause is built from the full error list, so duplicates and unexecuted
            // orders count in the summary even though they are split out below.
            ResultSummary = Plural.ValidationResult(ValidationResult.ValidCount)
                            + ImportErrorSummary.BuildSkippedClause(ValidationResult.Errors) + ".";
            // These three filters cover every reason exactly once; for example 10 errors with 3
            // duplicates and 2 unexecuted give lists of 5, 3 and 2.
            Errors = ValidationResult.Errors
                .Where(e => e.Reason != ParseErrorReason.Duplicate && e.Reason != ParseErrorReason.NotExecuted)
                .ToList();
            Duplicates = ValidationResult.Errors
                .Where(e => e.Reason == ParseErrorReason.Duplicate)
                .ToList();
            NotExecuted = ValidationResult.Errors
                .Where(e => e.Reason == ParseErrorReason.NotExecuted)
                .ToList();
            Trades = ValidationResult.Trades;
            (var zone, var zoneNote) = PreviewTradeRow.ResolveDisplayZone(displayTimeZoneId);
            // Every row is converted with the same zone, so the whole preview shows one clock, and
            // PreviewZoneNote names it.
            TradeRows = ValidationResult.Trades.Select(t => new PreviewTradeRow(t, zone)).ToList();
            PreviewZoneNote = zoneNote;

            // The currency is checked before anything is written, so a file in another currency is
            // reported here rather than after the import.
            var currency = ValidationResult.Currency;

            // Describe words the mismatch by count: one mismatched row names just that row, while
            // 4 rows name the first and say 3 more.
            if (currency.IsBlocked)
            {
                // Blocked rather than warned: the mismatch is named and the import stays forbidden.
                CurrencyMismatch = Describe(currency);
                // Appended to the count sentence, so the summary still tells how many rows were
                // valid while saying the import is stopped.
                ResultSummary = ResultSummary + " " + Strings.ImportCurrencyStopped;
            }
            else if (!currency.WasChecked)
            {
                // Only reached when the currency does not block; the warning leaves CanProceed
                // untouched.
                CurrencyWarning = Strings.Format(Strings.ImportCurrencyUnchecked, currency.Expected);
            }

            // Errors and duplicates do not withhold the import; a blocked currency does.
            CanProceed = ValidationResult.ValidCount > 0 && !currency.IsBlocked;
        }
        catch (Exception ex)
        {
            // The exception's message becomes the summary, and the lists cleared at the start stay
            // empty.
            ResultSummary = ex.Message;
            CanProceed = false;
        }
        finally
        {
            // Runs on both success and failure, so the busy state never sticks.
            IsValidating = false;
        }
    }

    /// <summary>
    /// The sentence for a currency the file does not match, worded for a single mismatched row or for
    /// several.
    /// </summary>
    internal static string Describe(CurrencyCheck currency) => currency.MismatchedRows == 1
        ? Strings.Format(Strings.ImportCurrencyMismatchSingle, currency.Found, currency.Expected, currency.FirstMismatchedRow)
        : Strings.Format(Strings.ImportCurrencyMismatch, currency.Found, currency.Expected, currency.FirstMismatchedRow, currency.MismatchedRows - 1);

    /// <summary>Whether <see cref="CurrencyMismatch"/> holds a sentence, so the wizard can show the notes exactly then.</summary>
    public bool HasCurrencyMismatch => !string.IsNullOrEmpty(CurrencyMismatch);

    /// <summary>The sentence when the currency was not checked at all: the import carries on, but the reader should know that.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCurrencyWarning))]
    private string? _currencyWarning;

    /// <summary>
    /// Refreshed whenever CurrencyWarning changes, through the NotifyPropertyChangedFor attribute
    /// on its field.
    /// </summary>
    public bool HasCurrencyWarning => !string.IsNullOrEmpty(CurrencyWarning);

    /// <summary>
    /// The rows that will be imported, shown in the chosen display zone rather than in the one they were
    /// written in.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PreviewTradeRow> _tradeRows = Array.Empty<PreviewTradeRow>();

    /// <summary>Names the zone the preview rows are shown in.</summary>
    [ObservableProperty]
    private string _previewZoneNote = string.Empty;

    /// <summary>
    /// Shows the validating text during a run, then either the count sentence or the exception
    /// message.
    /// </summary>
    [ObservableProperty]
    private string _resultSummary = string.Empty;

    /// <summary>
    /// Set false at the start and on failure, and true only when valid rows exist and the currency
    /// is not blocked.
    /// </summary>
    [ObservableProperty]
    private bool _canProceed;

    /// <summary>
    /// The sentence for a currency the file does not match, or null when the currency does not block the
    /// import.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCurrencyMismatch))]
    private string? _currencyMismatch;
}
