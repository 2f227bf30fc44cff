/*
 * Describes a tradable symbol with its asset class, currency, and the tick and commission settings
 * used to value its fills.
 */
namespace TradingJournal.Core.Domain;

public sealed record Instrument
{
    public int Id { get; init; }
    public string Symbol { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public string AssetClass { get; init; } = string.Empty;
    /// <summary>
    /// Money fields below are longs in minor units of this currency, so 250 stands for 2.50 in a
    /// two-decimal currency like USD.
    /// </summary>
    public string Currency { get; init; } = "USD";

    /// <summary>Smallest price increment, e.g. 0.25 for /ES.</summary>
    public double? TickSize { get; init; }

    /// <summary>PnL of one tick per contract, in <see cref="Currency"/> minor units (cents).</summary>
    public long? TickValueMinor { get; init; }

    /// <summary>Display-only multiplier for options/futures.</summary>
    public double ContractMultiplier { get; init; } = 1;

    /// <summary>Default commission per side, in minor units. Can be overridden per-fill.</summary>
    public long DefaultCommissionMinor { get; init; }
}
