/*
 * Pairs a trade direction with its display label for selection lists.
 */
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

public sealed record DirectionOption(TradeDirection Value, string Label);
