/*
 * Builds the clause that the import wizard's summaries append after the trade count: how many
 * duplicate rows were ignored and how many rows were skipped for any other reason.
 */
using TradingJournal.App.Resources;
using TradingJournal.Import;

namespace TradingJournal.App.ViewModels;

internal static class ImportErrorSummary
{
    /// <summary>
    /// ", 2 duplicates ignored, 3 skipped due to errors" — each part only when its count is above
    /// zero, so no errors give an empty clause.
    /// </summary>
    public static string BuildSkippedClause(IReadOnlyList<ParseError> errors)
    {
        ArgumentNullException.ThrowIfNull(errors);
        var duplicates = errors.Count(e => e.Reason == ParseErrorReason.Duplicate);
        var skipped = errors.Count - duplicates;
        var clause = "";
        if (duplicates > 0)
            clause += ", " + Plural.DuplicatesIgnored(duplicates);
        if (skipped > 0)
            clause += ", " + skipped + " " + Strings.LabelSkippedDueToError;
        return clause;
    }
}
