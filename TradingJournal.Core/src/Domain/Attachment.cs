/*
 * Holds one file attached to a trade through TradeId, with optional hash, size, dimensions and
 * caption; instances with equal property values compare equal.
 */
namespace TradingJournal.Core.Domain;

public sealed record Attachment
{
    public int Id { get; init; }
    public int TradeId { get; init; }
    public AttachmentRole Role { get; init; }
    public string OriginalName { get; init; }
    public string? FileHash { get; init; }
    public long? ByteSize { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public string? Caption { get; init; }
    public int SortOrder { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
