namespace TradingJournal.Core.Tagging;

/// <summary>
/// Detail of the size-up-after-losses rule: the trade's quantity, the previous quantity and the
/// observed versus required run of consecutive losses.
/// </summary>
public sealed record SizeUpAfterLossesDetail(
    double Actual,
    double PreviousQuantity,
    int ConsecutiveLossesObserved,
    int ConsecutiveLossesRequired) : TagRuleResultDetail;

/// <summary>Detail of the outside-typical-hours rule: the trade's local time, the allowed window and its time zone.</summary>
public sealed record OutsideTypicalHoursDetail(
    string ActualLocalTime,
    string AllowedFrom,
    string AllowedTo,
    string TimeZoneId) : TagRuleResultDetail;

/// <summary>
/// Detail of the revenge re-entry rule: the minutes between the prior trade's close and this trade,
/// against the allowed minimum.
/// </summary>
public sealed record RevengeReentryDetail(
    int ActualMinutes,
    int AllowedMinutes,
    int PriorTradeId,
    DateTimeOffset PriorClosedAt) : TagRuleResultDetail
{}
