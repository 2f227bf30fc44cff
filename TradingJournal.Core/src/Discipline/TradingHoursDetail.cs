using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Discipline;

/// <summary>
/// Supporting data for <see cref="DisciplineViolationType.EntryOutsideTradingHours"/>: the actual clamped
/// local time of the entry alongside the allowed window and the timezone it was evaluated in.
/// </summary>
public sealed record TradingHoursDetail(
    string ActualLocalTime,
    string AllowedFrom,
    string AllowedTo,
    string TimeZoneId) : ViolationDetail;
