/*
 * Turns a discipline violation detail into a readable sentence by matching its runtime type and
 * filling the matching resource format string with that detail's numbers. Types without a case
 * fall back to their type name, and plan violations are built from the individual missing parts.
 */
using TradingJournal.Core.Discipline;

namespace TradingJournal.App.ViewModels;

internal static class ViolationDetailFormatter
{
    /// <summary>
    /// A null detail falls through to the discard arm, where the call to GetType throws.
    /// </summary>
    public static string Format(ViolationDetail detail) => detail switch
    {
        MaxPositionSizeDetail d => Resources.Strings.Format(Resources.Strings.ViolationMaxPositionSize, d.ActualQty, d.ThresholdQty),
        SizeAboveMedianDetail d => Resources.Strings.Format(Resources.Strings.DetailSizeAboveMedian, d.ActualQty, d.Factor, d.Median),
        RevengeTradeDetail d => Resources.Strings.Format(Resources.Strings.DetailRevengeMinutes, d.MinutesSinceLoss, d.ThresholdMinutes),
        MaxTradesPerDayDetail d => Resources.Strings.Format(Resources.Strings.ViolationMaxTradesPerDay, d.Count, d.TradingDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), d.Threshold),
        TradingHoursDetail d => Resources.Strings.Format(Resources.Strings.DetailOutsideHours, d.ActualTime, d.From, d.To, d.TimeZoneId),
        EntryWithoutPlanDetail d => FormatEntryWithoutPlan(d),
        SizeUpAfterLossesDetail d => Resources.Strings.Format(Resources.Strings.DetailSizeUpAfterLosses, d.CandidateQty, d.PriorQty, d.ConsecutiveLosses),
        _ => detail.GetType().Name
    };

    /// <summary>
    /// Each required but missing part adds its own sentence. With both pattern and checklist
    /// required, no pattern and a checklist marked false, two sentences are joined with a comma. If
    /// no part applies, the general sentence is used.
    /// </summary>
    private static string FormatEntryWithoutPlan(EntryWithoutPlanDetail d)
    {
        var parts = new List<string>();
        if (d.ParamsRequirePattern && !d.HasPattern) parts.Add(Resources.Strings.ViolationEntryNoPattern);
        // The comparison with false treats only an explicit false as an incomplete checklist.
        if (d.ParamsRequireChecklist && d.HasChecklist == false) parts.Add(Resources.Strings.ViolationEntryChecklistIncomplete);
        return parts.Count > 0 ? string.Join(", ", parts) : Resources.Strings.ViolationEntryWithoutPlan;
    }
}
