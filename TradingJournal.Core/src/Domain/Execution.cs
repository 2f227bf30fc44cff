/*
 * Holds one executed fill for an account and instrument; nullable TradeId and Role allow a fill
 * with no trade.
 */
namespace TradingJournal.Core.Domain;

public sealed record Execution
{
    public int Id { get; init; }
    public int? TradeId { get; init; }
    public int AccountId { get; init; }
    public int InstrumentId { get; init; }
    public string Side { get; init; } = string.Empty;
    public ExecutionRole? Role { get; init; }
    public double Quantity { get; init; }
    public double Price { get; init; }
    public DateTimeOffset ExecutedAt { get; init; }
    /// <summary>
    /// Commission is a whole long count, unlike the double Quantity and Price.
    /// </summary>
    public long CommissionMinor { get; init; }
    public string? ExternalId { get; init; }
    public int? ImportBatchId { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
}
