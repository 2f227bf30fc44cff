using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Discipline;

/// <summary>
/// Supporting data for <see cref="DisciplineViolationType.SizeUpAfterLosses"/>: the actual quantity vs
/// the previous, with the loss-streak numbers that triggered the rule.
/// </summary>
public sealed record SizeUpAfterLossesDetail(
    double Actual,
    double PreviousQuantity,
    int ConsecutiveLossesObserved,
    int ConsecutiveLossesRequired) : ViolationDetail;
