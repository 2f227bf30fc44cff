namespace TradingJournal.App.ViewModels;

/// <summary>
/// One entry of the trading tab's symbol filter.
/// A <c>null</c> <see cref="Symbol" /> means "all symbols".
/// </summary>
public sealed record SymbolFilterOption(string? Symbol, string Label);
