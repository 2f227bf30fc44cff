namespace TradingJournal.Core.Discipline;

/// <summary>
/// Supporting data for <see cref="DisciplineViolationType.EntryWithoutPlan"/>: which plan elements the
/// trade lacked when the rule fired.
/// </summary>
public sealed record EntryWithoutPlanDetail(
    bool HasPattern,
    bool? ChecklistComplete,
    bool RequirePattern,
    bool RequireChecklist) : ViolationDetail;
