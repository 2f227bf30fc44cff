/*
 * Chooses and formats the correctly pluralized interface text for a count. Each public helper
 * passes its three glossary variants to Counted. Counted asks Of for the plural form under the
 * current UI culture's two-letter language, then formats the chosen template with the count. Of
 * classifies counts by magnitude.
 */
using System;
using System.Globalization;

namespace TradingJournal.App.Resources;

/// <summary>Plural form of a count under a given language's pluralization rules.</summary>
internal enum PluralForm
{
    One,
    Few,
    Many,
}

/// <summary>
/// Picks a glossary string by count, driven by the *dynamic* UI culture. English has two forms
/// (one / many); Ukrainian and Russian have three (rule test: <c>n%10==1 &amp;&amp; n%100!=11</c> → one form,
/// <c>n%10 in 2..4 &amp;&amp; n%100 not in 12..14</c> → few form): 1 рядок / 2 рядки / 5 рядків,
/// 1 строка / 2 строки / 5 строк.
/// </summary>
internal static class Plural
{
    public static PluralForm Of(int count, string language)
    {
        // Negative counts are classified by magnitude, so -1 takes the one form; int.MinValue
        // makes Math.Abs throw OverflowException.
        int n = Math.Abs(count);
        // Every language other than uk and ru uses two forms, so Few is never returned for it; 0
        // gives Many.
        if (language is not ("uk" or "ru"))
            return n == 1 ? PluralForm.One : PluralForm.Many;

        int mod100 = n % 100;
        int mod10 = n % 10;
        // Teens 11–14 always take Many: 12 has mod10 2 but gives Many, while 22 gives Few and 21
        // gives One.
        if (mod100 is < 11 or > 14)
        {
            if (mod10 == 1)
                return PluralForm.One;
            if (mod10 is >= 2 and <= 4)
                return PluralForm.Few;
        }
        return PluralForm.Many;
    }

    public static string TrialDaysLeft(int days) =>
        Counted(days, Strings.TrialDaysLeftOne, Strings.TrialDaysLeftFew, Strings.TrialDaysLeftMany);

    public static string ValidationResult(int rows) =>
        Counted(rows, Strings.LabelValidationResultOne, Strings.LabelValidationResultFew,
            Strings.LabelValidationResultMany);

    public static string DuplicatesIgnored(int duplicates) =>
        Counted(duplicates, Strings.LabelDuplicatesIgnoredOne, Strings.LabelDuplicatesIgnoredFew,
            Strings.LabelDuplicatesIgnoredMany);

    public static string ImportSummary(int trades) =>
        Counted(trades, Strings.LabelImportSummaryOne, Strings.LabelImportSummaryFew,
            Strings.LabelImportSummaryMany);

    public static string ImportComplete(int trades) =>
        Counted(trades, Strings.LabelImportCompleteOne, Strings.LabelImportCompleteFew,
            Strings.LabelImportCompleteMany);

    public static string ImportPartial(int trades) =>
        Counted(trades, Strings.LabelImportPartialOne, Strings.LabelImportPartialFew,
            Strings.LabelImportPartialMany);

    private static string Counted(int count, string one, string few, string many)
    {
        // The culture is read on every call, so the text follows whichever UI language is current
        // at that moment.
        string form = Of(count, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) switch
        {
            PluralForm.One => one,
            PluralForm.Few => few,
            _ => many,
        };
        // The original signed count, not its magnitude, is inserted into the template.
        return Strings.Format(form, count);
    }
}
