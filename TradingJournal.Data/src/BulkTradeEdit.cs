/*
 * Describes a bulk edit of trades as immutable records: an optional strategy change, tags to add
 * and a tag removal, where a null field leaves that part alone. TagRemoval is a closed choice
 * between removing listed tag ids and removing all tags except the ones added in the same edit.
 * IsEmpty lets a caller skip an edit that asks for nothing. It checks only for null, so an empty
 * TagsToAdd list still counts as a requested change.
 */
namespace TradingJournal.Data;

/// <summary>
/// Strategy change within a bulk edit.
/// </summary>
/// <param name="Checklist">
/// Confirmed strategy-checklist items (strategy item id -> met), evaluated
/// together with <see cref="StrategyId"/>.
/// </param>
public sealed record StrategyChange(int? StrategyId, IReadOnlyList<(int ItemId, bool Met)>? Checklist);

/// <summary>
/// What to do with existing trade-tag assignments in a bulk edit: either a
/// <see cref="Specific"/> set of tag ids is removed, or
/// <see cref="AllExceptAdded"/> every existing one except exactly the ones
/// added in the same batch.
/// </summary>
public abstract record TagRemoval
{
    /// <summary>
    /// The private constructor means only the nested Specific and AllExceptAdded records can
    /// derive, so a switch over TagRemoval has exactly these two cases.
    /// </summary>
    private TagRemoval()
    {
    }

    /// <summary>Removes at most these tag ids per trade.</summary>
    public sealed record Specific(IReadOnlyList<int> TagIds) : TagRemoval;

    /// <summary>
    /// Removes every existing assignment except the ones added in the same
    /// batch.
    /// </summary>
    public sealed record AllExceptAdded : TagRemoval;
}

/// <summary>
/// Change set of a bulk edit. A field left as <c>null</c> isn't touched.
/// </summary>
public sealed record BulkTradeEdit
{
    /// <summary>
    /// Strategy to assign (optionally with confirmed checklist items).
    /// <c>null</c> leaves the strategy unchanged.
    /// </summary>
    public StrategyChange? Strategy { get; init; }

    /// <summary>
    /// Tags to add in addition to existing ones.
    /// </summary>
    public IReadOnlyList<int>? TagsToAdd { get; init; }

    /// <summary>
    /// Tag removal: <see cref="TagRemoval.Specific"/> removes exactly the
    /// given tags, <see cref="TagRemoval.AllExceptAdded"/> removes every
    /// existing one except the ones added in the same batch.
    /// </summary>
    public TagRemoval? TagsToRemove { get; init; }

    /// <summary>
    /// True when neither a strategy change nor tag changes were requested.
    /// </summary>
    public bool IsEmpty => Strategy == null && TagsToAdd == null && TagsToRemove == null;
}
