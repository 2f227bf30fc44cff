/*
 * An immutable record for one account's tag, filed under a tag group by id.
 */
namespace TradingJournal.Core.Domain;

public sealed record Tag
{
    public int    Id           { get; init; }
    public int    AccountId    { get; init; }
    public int    TagGroupId   { get; init; }
    public string Name         { get; init; } = "";
    public string? Color       { get; init; }
    public string? Description { get; init; }
    /// <summary>
    /// An optional Id of another tag; nothing here checks that it exists.
    /// </summary>
    public int?   MergedIntoId { get; init; }
    public bool   IsArchived   { get; init; }
}
