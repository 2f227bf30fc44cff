/*
 * Turns each rule's finding into a localized sentence by matching the detail's concrete type and
 * filling that type's resource template with its values. The no-stop-loss finding carries no
 * values and uses a fixed string.
 */
using TradingJournal.App.Resources;
using TradingJournal.Core.Tagging;

namespace TradingJournal.App.ViewModels;

internal static class TagRuleResultDetailFormatter
{
    public static string Format(TagRuleResultDetail detail) => detail switch
    {
        NoStopLossDetail => Strings.AutoTagNoStopLoss,
        OversizedVsMedianDetail d => Strings.Format(
            Strings.DetailSizeAboveMedian, d.Actual, d.Factor, d.Median),
        RevengeReentryDetail d => Strings.Format(
            Strings.DetailRevengeMinutes, d.ActualMinutes, d.AllowedMinutes),
        SizeUpAfterLossesDetail d => Strings.Format(
            Strings.DetailSizeUpAfterLosses, d.Actual, d.PreviousQuantity, d.ConsecutiveLossesObserved),
        OutsideTypicalHoursDetail d => Strings.Format(
            Strings.DetailOutsideHours, d.ActualLocalTime, d.AllowedFrom, d.AllowedTo, d.TimeZoneId),
        _ => detail.GetType().Name,
    };
}
