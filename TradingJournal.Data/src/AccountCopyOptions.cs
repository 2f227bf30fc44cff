/*
 * Immutable records describe a copy between accounts: AccountCopyOptions holds the chosen ids and
 * trade range, CopyCount tallies results, and the item records list what can be selected.
 */
using TradingJournal.Core.Tagging;

namespace TradingJournal.Data;

public sealed record CopyCount(int Copied, int Skipped)
{
    public static readonly CopyCount None = new(0, 0);

    public bool Any => Copied > 0 || Skipped > 0;
}

public sealed record TradeSelection(string FromDay, string ToDay, IReadOnlyList<int> InstrumentIds)
{
    /// <summary>
    /// Dates alone do not count, so a range with no instrument ids is empty.
    /// </summary>
    public bool IsEmpty => InstrumentIds.Count == 0;
}

public sealed record AccountCopyOptions
{
    public TradeSelection? Trades { get; init; }
    public IReadOnlyList<int> Strategies { get; init; } = [];
    public IReadOnlyList<int> Tags { get; init; } = [];
    public IReadOnlyList<int> DisciplineRules { get; init; } = [];
    public IReadOnlyList<int> AutoTagRules { get; init; } = [];

    /// <summary>
    /// False both when Trades is null and when it lists no instruments.
    /// </summary>
    public bool HasTrades => Trades is { IsEmpty: false };

    /// <summary>
    /// True only when no trades qualify and every id list is empty.
    /// </summary>
    public bool IsEmpty =>
        !HasTrades &&
        Strategies.Count == 0 &&
        Tags.Count == 0 &&
        DisciplineRules.Count == 0 &&
        AutoTagRules.Count == 0;
}

public sealed record CopyItem(int Id, string Name);

public sealed record CopyTagItem(int Id, string Name, string GroupCode, TagRuleType? AutoTagRuleType);

public sealed record CopyRuleItem(int Id, string Name, TagRuleType RuleType);

public sealed record CopyInstrumentItem(int Id, string Symbol, int Trades);

/// <summary>What an account holds that a copy could take; Trades counts all of its trades.</summary>
public sealed record AccountCopyInventory(
    int Trades,
    IReadOnlyList<CopyItem> Strategies,
    IReadOnlyList<CopyTagItem> Tags,
    IReadOnlyList<CopyItem> DisciplineRules,
    IReadOnlyList<CopyRuleItem> AutoTagRules,
    IReadOnlyList<CopyInstrumentItem> Instruments)
{
    public static readonly AccountCopyInventory Empty = new(0, [], [], [], [], []);
}

/// <summary>Copied and skipped counts per category of one copy.</summary>
public sealed record AccountCopyResult(
    CopyCount Trades,
    CopyCount Strategies,
    CopyCount Tags,
    CopyCount DisciplineRules,
    CopyCount AutoTagRules)
{
    public static readonly AccountCopyResult Nothing = new(CopyCount.None, CopyCount.None, CopyCount.None, CopyCount.None, CopyCount.None);
}
