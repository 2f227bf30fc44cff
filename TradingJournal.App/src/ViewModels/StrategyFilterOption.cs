namespace TradingJournal.App.ViewModels;

/// <summary>
/// One entry of the trading tab's strategy filter.
/// <c>(null, false)</c> is "all strategies"; <c>(null, true)</c> is the
/// dedicated "no strategy" bucket; a real id is one strategy.
/// </summary>
public sealed record StrategyFilterOption(int? StrategyId, bool WithoutStrategy, string Label);
