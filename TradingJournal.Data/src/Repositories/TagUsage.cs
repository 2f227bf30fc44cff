namespace TradingJournal.Data.Repositories;

/// <summary>
/// How often a tag is referenced: trades, auto-tagging rules,
/// and merges into it.
/// </summary>
/// <param name="Trades">Number of trades referencing the tag.</param>
/// <param name="AutoTagRules">Number of auto-tagging rules outputting the tag.</param>
/// <param name="MergedFrom">How many tags were merged into this one.</param>
public sealed record TagUsage(int Trades, int AutoTagRules, int MergedFrom)
{
    /// <summary>
    /// <c>true</c> when the tag is referenced anywhere.
    /// </summary>
    public bool Any => Trades > 0 || AutoTagRules > 0 || MergedFrom > 0;
}
