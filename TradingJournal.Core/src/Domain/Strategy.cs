/*
 * Holds one trading strategy tied to a single account, with a name, an optional description and an
 * archive flag.
 */
using System;

namespace TradingJournal.Core.Domain;

/// <summary>
/// User-defined strategy (e.g. "Opening Range Breakout", "Mean Reversion").
/// Accounts can copy these from their parent profile, so each account has its
/// own catalog and stats.
/// </summary>
public sealed record Strategy
{
    public int Id { get; init; }
    /// <summary>
    /// This is a non-nullable int, so every strategy points at exactly one account.
    /// </summary>
    public int AccountId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }

    /// <summary>Soft-archived strategies stop appearing in the dropdown but stats stay.</summary>
    public bool IsArchived { get; init; }
}
