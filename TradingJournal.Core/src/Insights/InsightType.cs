/*
 * The insight rules the engine knows, one per check in InsightsEngine.
 */
namespace TradingJournal.Core.Insights;

public enum InsightType
{
    CostliestPattern,
    DisciplineGap,
    ProfitConcentration,
    CurrentStreak,
    SessionHoursCheck,
    RecentTrend,
    ChecklistGap,
    TimeOfDay
}
