/*
 * The band a discipline verdict percentage falls in, lowest first. DisciplineSummaryCalculator
 * draws the bounds at 20, 40, 60 and 80.
 */
namespace TradingJournal.Core.Discipline;

public enum DisciplineLevel
{
    Critical,
    Low,
    Moderate,
    Good,
    Excellent
}
