/*
 * Turns an account copy outcome into one status line. Parts builds counted phrases from a fixed
 * category table, and Describe calls it twice: once reading the copied counts and once reading the
 * skipped counts. When nothing was copied, it returns a short message naming the target. Otherwise
 * it lists the copied phrases and adds a skipped sentence only when something was skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingJournal.App.Resources;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Formats an account copy outcome as one short status line, for
/// example "Copied from «Main»: 142 trades, 6 strategies and 2
/// auto-tag rules. Skipped: 1 strategy."
/// </summary>
public static class AccountCopySummary
{
    /// <summary>Describes the given copy outcome.</summary>
    public static string Describe(AccountCopyOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        var copied = Parts(outcome.Result, count => count.Copied);
        // When every copied count is zero, the skipped counts are never read, so a copy that only
        // skipped items still gets just the nothing-copied message.
        if (copied.Count == 0)
        {
            return Strings.Format(Strings.MessageCopyNothing, outcome.TargetName);
        }

        var sentence = Strings.Format(
            Strings.MessageCopyDone,
            outcome.TargetName,
            string.Join(", ", copied));

        var skipped = Parts(outcome.Result, count => count.Skipped);
        if (skipped.Count > 0)
        {
            // If only one strategy was skipped, this adds a single phrase after a space.
            sentence += " " + Strings.Format(
                Strings.MessageCopySkipped, string.Join(", ", skipped));
        }
        return sentence;
    }

    // Each category that actually took part, in English order, as
    // counted phrases ready to be joined with commas.
    private static List<string> Parts(
        AccountCopyResult result, Func<CopyCount, int> read)
    {
        var categories = new (CopyCount Count, string Phrase)[]
        {
            (result.Trades, Strings.CopySummaryTrades),
            (result.Strategies, Strings.CopySummaryStrategies),
            (result.Tags, Strings.CopySummaryTags),
            (result.DisciplineRules, Strings.CopySummaryDisciplineRules),
            (result.AutoTagRules, Strings.CopySummaryAutoTagRules),
        };

        // A category is dropped when its selected count is zero or less, and read runs twice for
        // each category that is kept.
        return categories
            .Where(category => read(category.Count) > 0)
            .Select(category => Strings.Format(category.Phrase, read(category.Count)))
            .ToList();
    }
}
