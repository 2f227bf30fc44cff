/*
 * Defines the fixed tag group codes and an immutable record for a tag group.
 */
namespace TradingJournal.Core.Domain;

public static class TagGroupCodes
{
    public const string Pattern  = "pattern";
    public const string Mistake  = "mistake";
    public const string Market   = "market";
    public const string Emotion  = "emotion";
    /// <summary>
    /// All lists the four codes in declaration order.
    /// </summary>
    public static readonly string[] All = [Pattern, Mistake, Market, Emotion];
}

public sealed record TagGroup
{
    public int    Id        { get; init; }
    /// <summary>
    /// A plain string; nothing here restricts it to the TagGroupCodes values.
    /// </summary>
    public string Code      { get; init; } = "";
    public string Name      { get; init; } = "";
    public int    SortOrder { get; init; }
}
