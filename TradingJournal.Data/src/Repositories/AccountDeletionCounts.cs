/*
 * Declares an immutable record of five counts.
 */
namespace TradingJournal.Data.Repositories;

public sealed record AccountDeletionCounts(int Trades, int Strategies, int Tags, int DisciplineRules, int Screenshots);
