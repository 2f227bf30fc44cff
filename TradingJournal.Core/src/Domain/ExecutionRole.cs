/*
 * The part one fill plays in its trade, stored as the text 'entry', 'scale_in', 'scale_out' or
 * 'exit' in the executions table.
 */
namespace TradingJournal.Core.Domain;

public enum ExecutionRole
{
    /// <summary>The first fill that opens the trade.</summary>
    Entry,

    /// <summary>A later fill that adds to the open position.</summary>
    ScaleIn,

    /// <summary>A fill that reduces the position without closing it.</summary>
    ScaleOut,

    /// <summary>The fill that closes the trade.</summary>
    Exit
}
