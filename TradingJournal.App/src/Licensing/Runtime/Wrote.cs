/*
 * Carries one store operation's request in and its outcome out: RuntimeWrite names the kind of
 * change, the new content and, for a resolve, the place that was read, and RuntimeTransaction
 * holds the snapshot, status, written record and registry outcome, letting a caller act only once
 * the file half has committed.
 */
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Runtime;

/// <summary>
/// A request to change the record set, produced by the inside of one transaction.
/// </summary>
internal sealed record RuntimeWrite(
    RuntimeWriteKind Kind,
    RuntimeRecord Content,
    RuntimePlace? Over = null);

/// <summary>
/// What one store operation did. A commit whose registry half failed is still
/// reported as committed.
/// </summary>
internal sealed class RuntimeTransaction
{
    internal RuntimeTransaction(
        RuntimeSnapshot snapshot, RuntimeWriteStatus status, RuntimeRecord? record, bool registryCommitted)
    {
        Snapshot = snapshot;
        Status = status;
        Record = record;
        RegistryCommitted = registryCommitted;
    }

    public RuntimeSnapshot Snapshot { get; }
    public RuntimeWriteStatus Status { get; }

    /// <summary>The file half is what a start after a crash reads.</summary>
    public bool FileCommitted => Status == RuntimeWriteStatus.Committed;

    /// <summary>The registry half matched.</summary>
    public bool RegistryCommitted { get; }

    /// <summary>The record this transaction wrote, for a caller about to report it.</summary>
    public RuntimeRecord? Record { get; }

    /// <summary>
    /// Runs <paramref name="then"/> only once the files are committed. A caller that
    /// records on screen what the transaction wrote must not record a write that was
    /// refused, or the two will state different things at the next start.
    /// </summary>
    public bool ThenIfCommitted(Action then)
    {
        ArgumentNullException.ThrowIfNull(then);

        // FileCommitted is true only for the Committed status, so NotRequested, Rejected,
        // FileFailed and ProtectFailed results return false here without running the action.
        if (!FileCommitted) return false;

        then();

        return true;
    }
}
