/*
 * Turns stored tag-rule, tag-group and insight names into display text in the current interface
 * language. A tag-rule name is translated only while it still equals its seeded English default,
 * so a name the user changed is shown as stored. Group codes and insight types map straight to
 * resource strings. Anything unrecognised falls back to the stored name.
 */
using System;
using TradingJournal.App.Resources;
using TradingJournal.Core.Insights;
using TradingJournal.Core.Tagging;

namespace TradingJournal.App.ViewModels;

public static class SeededTypeNames
{
    /// <summary>
    /// These must equal, character for character, the names the built-in tag rules are stored
    /// under; any difference makes For show the stored English text instead of the translation.
    /// </summary>
    internal const string SeededNoStopLoss = "No Stop-Loss";
    internal const string SeededOversized = "Oversized";
    internal const string SeededRevengeTrade = "Revenge Trade";
    internal const string SeededSizeUpAfterLosses = "Size-Up After Losses";
    internal const string SeededOutsideTradingHours = "Outside Trading Hours";

    public static string For(TagRuleType type, string storedName) => type switch
    {
        TagRuleType.NoStopLoss => Translate(storedName, SeededNoStopLoss, Strings.AutoTagTypeNoStopLoss),
        TagRuleType.OversizedVsMedian => Translate(storedName, SeededOversized, Strings.AutoTagTypeOversized),
        TagRuleType.RevengeReentry => Translate(storedName, SeededRevengeTrade, Strings.AutoTagTypeRevengeTrade),
        TagRuleType.SizeUpAfterLosses => Translate(storedName, SeededSizeUpAfterLosses, Strings.AutoTagTypeSizeUpAfterLosses),
        TagRuleType.OutsideTypicalHours => Translate(storedName, SeededOutsideTradingHours, Strings.AutoTagTypeOutsideTradingHours),
        _ => storedName
    };

    private static string Translate(string storedName, string seeded, string translated)
    {
        // The comparison is ordinal and case-sensitive, so a stored "no stop-loss" does not match
        // the seeded value and is shown unchanged.
        return string.Equals(storedName, seeded, StringComparison.Ordinal) ? translated : storedName;
    }

    /// <summary>
    /// A known group code always shows its translated column name and ignores storedName.
    /// </summary>
    public static string ForGroup(string code, string storedName) => code switch
    {
        "pattern" => Strings.ColumnPattern,
        "mistake" => Strings.ColumnMistake,
        "market" => Strings.ColumnMarket,
        "emotion" => Strings.ColumnEmotion,
        _ => storedName
    };

    /// <summary>
    /// Unlike tag rules, a known insight type is translated whatever its stored name is.
    /// </summary>
    public static string For(InsightType type, string storedName) => type switch
    {
        InsightType.CostliestPattern => Strings.InsightTypeCostliestPattern,
        InsightType.DisciplineGap => Strings.InsightTypeDisciplineGap,
        InsightType.ProfitConcentration => Strings.InsightTypeProfitConcentration,
        InsightType.CurrentStreak => Strings.InsightTypeCurrentStreak,
        InsightType.SessionHoursCheck => Strings.InsightTypeSessionHoursCheck,
        InsightType.RecentTrend => Strings.InsightTypeRecentTrend,
        InsightType.ChecklistGap => Strings.InsightTypeChecklistGap,
        InsightType.TimeOfDay => Strings.InsightTypeTimeOfDay,
        _ => storedName
    };
}
