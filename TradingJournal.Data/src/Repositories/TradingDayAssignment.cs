/*
 * Holds one trade's trading day together with its entry hour and weekday.
 */
using Dapper;
using TradingJournal.Core.Tagging;

namespace TradingJournal.Data.Repositories;

public sealed record TradingDayAssignment(int TradeId, string TradingDay, int EntryHour, int Weekday);
