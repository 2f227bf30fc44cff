/*
 * The automatic tag rules, one per check in AutoTagEngine, stored in tag_rules.rule_type as
 * snake_case text ('no_stop_loss', 'oversized_vs_median', ...).
 */
namespace TradingJournal.Core.Tagging;

public enum TagRuleType
{
    NoStopLoss,
    OversizedVsMedian,
    RevengeReentry,
    SizeUpAfterLosses,
    OutsideTypicalHours
}
