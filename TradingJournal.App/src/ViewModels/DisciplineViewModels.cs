/*
 * Holds fixed row objects for the discipline history breakdown tables and formatting helpers that
 * turn numbers, missing values and discipline levels into display text. Each row copies its values
 * once at construction, and the strategy row formats its percentage at that time through
 * DisciplineFormat.Percent. LevelName maps a level to its resource string, and LevelNameInSentence
 * lower-cases that string under the current UI culture.
 */
using System;
using System.Globalization;
using SkiaSharp;
using TradingJournal.App.Resources;
using TradingJournal.Core.Discipline;

namespace TradingJournal.App.ViewModels;

/// <summary>One outcome in the history breakdown.</summary>
public sealed class SeverityRowViewModel
{
    public SeverityRowViewModel(string severity, int count)
    {
        Severity = severity;
        Count = count;
    }

    public string Severity { get; }
    public int Count { get; }
}

/// <summary>One broken rule in the history breakdown.</summary>
public sealed class RuleBreakdownRowViewModel
{
    /// <summary>
    /// Copies the three values out of the core row, so the view binds to values that do not change
    /// afterwards.
    /// </summary>
    public RuleBreakdownRowViewModel(RuleBreakdownRow row)
    {
        RuleName = row.RuleName;
        Severity = row.Severity;
        ViolationCount = row.ViolationCount;
    }

    public string RuleName { get; }
    public string Severity { get; }
    public int ViolationCount { get; }
}

/// <summary>One checklist outcome in the history breakdown.</summary>
public sealed class ChecklistStateRowViewModel
{
    public ChecklistStateRowViewModel(string state, int count)
    {
        State = state;
        Count = count;
    }

    public string State { get; }
    public int Count { get; }
}

/// <summary>One strategy in the checklist-compliance table.</summary>
public sealed class StrategyChecklistRowViewModel
{
    public StrategyChecklistRowViewModel(StrategyChecklistRow row, string strategyName)
    {
        StrategyName = strategyName;
        TradeCount = row.TradeCount;
        CompleteCount = row.CompleteCount;
        // Formatted once here, so the row holds text and not the raw double.
        PercentText = DisciplineFormat.Percent(row.Percent);
    }

    public string StrategyName { get; }
    public int TradeCount { get; }
    public int CompleteCount { get; }
    public string PercentText { get; }
}

/// <summary>Numbers as a user sees them, never a raw <c>double.ToString()</c>.</summary>
public static class DisciplineFormat
{
    /// <summary>"Not available" as a table cell says: a dash, without drawing attention to itself.</summary>
    public const string NotAvailableDash = "—";
    /// <summary>"Not available" as a plot box says, where a dash would look like an empty data point.</summary>
    public const string NotAvailable = "n/a";

    public static string Percent(double value)
    {
        // Rounds half away from zero before formatting with no decimals: 12.5 gives "13 %" and
        // 12.4 gives "12 %". The " %" suffix is appended the same way in every culture.
        return Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.CurrentCulture) + " %";
    }

    public static string Units(double value)
    {
        // Shows at most one decimal and drops a trailing zero: 3.0 gives "3" and 2.46 gives "2.5".
        // The decimal separator follows the current culture.
        return value.ToString("0.#", CultureInfo.CurrentCulture);
    }

    public static string PercentOrDash(double? value)
    {
        // A missing value becomes the same dash as NotAvailableDash. Any present value, including
        // zero, goes through Percent.
        return value switch
        {
            { } percent => Percent(percent),
            null => NotAvailableDash,
        };
    }

    /// <summary>
    /// The level at the start of an English sentence or as a heading: "Excellent". <see cref="LevelNameInSentence"/>
    /// is for the other half of a sentence.
    /// </summary>
    /// <remarks>
    /// The resource owns the capitalisation.
    /// </remarks>
    public static string LevelName(DisciplineLevel level)
    {
        // A value outside the five named levels yields an empty string instead of throwing.
        return level switch
        {
            DisciplineLevel.Critical => Strings.DisciplineLevelCritical,
            DisciplineLevel.Low => Strings.DisciplineLevelLow,
            DisciplineLevel.Moderate => Strings.DisciplineLevelModerate,
            DisciplineLevel.Good => Strings.DisciplineLevelGood,
            DisciplineLevel.Excellent => Strings.DisciplineLevelExcellent,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The same level, lower-cased for the middle of a sentence: "very good".
    /// </summary>
    /// <remarks>
    /// Lower-cased under the <em>current</em> UI culture.
    /// </remarks>
    public static string LevelNameInSentence(DisciplineLevel? level)
    {
        // A null level gives an empty string, not a dash, so the surrounding sentence just leaves
        // it out.
        if (level is not { } known)
        {
            return string.Empty;
        }
        // Uses the UI culture's casing rules on the resource text, so the lower-casing follows the
        // language being displayed.
        return CultureInfo.CurrentUICulture.TextInfo.ToLower(LevelName(known));
    }
}
