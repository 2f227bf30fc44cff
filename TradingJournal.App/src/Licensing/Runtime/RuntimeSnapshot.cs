/*
 * What one store operation saw under the mutex: how the mutex was taken, all eight copies as
 * read, the reading the record set made of them, and whether the repairs that reading asked for
 * all landed. A snapshot taken without the mutex holds no copies and reads as unavailable.
 */
using TradingJournal.Core.Licensing.Runtime;

namespace TradingJournal.App.Licensing.Runtime;

/// <summary>The store as one operation saw it.</summary>
internal sealed class RuntimeSnapshot
{
    internal RuntimeSnapshot(MutexAcquisition acquisition, RuntimeCopies copies, RuntimeReading reading,
        bool repaired, bool registryRefused, bool rolledForward)
    {
        Acquisition = acquisition;
        Copies = copies;
        Reading = reading;
        Repaired = repaired;
        RegistryRefused = registryRefused;
        RolledForward = rolledForward;
    }

    /// <summary>A snapshot of an operation that could not take the mutex: nothing was read.</summary>
    public static RuntimeSnapshot Unlocked(MutexAcquisition acquisition) =>
        new(acquisition, RuntimeCopies.None, RuntimeReading.Unavailable, repaired: false, registryRefused: false, rolledForward: false);

    public MutexAcquisition Acquisition { get; }

    public RuntimeCopies Copies { get; }

    public RuntimeReading Reading { get; }

    public RuntimeStoreState State => Reading.State;

    /// <summary>The record the copies make up, or null when they make up none.</summary>
    public RuntimeRecord? Record => Reading.Record;

    /// <summary>The reading found nothing left to settle.</summary>
    public bool IsSettled => Reading.IsSettled;

    /// <summary>Every repair the reading asked for landed, or none was needed.</summary>
    public bool Repaired { get; }

    /// <summary>The registry has refused this process's last write or repair.</summary>
    public bool RegistryRefused { get; }

    /// <summary>The registry lags far behind the files and its marker could not be brought forward.</summary>
    public bool RolledForward { get; }
}

/// <summary>What one store operation asks to write.</summary>
internal enum RuntimeWriteKind
{
    /// <summary>The next record of the current chain.</summary>
    Next,
    /// <summary>A new chain where none stands.</summary>
    NewChain,
    /// <summary>The next record after the copy at a named place, settling a conflict.</summary>
    Resolve,
}

/// <summary>How the write of one store operation ended.</summary>
internal enum RuntimeWriteStatus
{
    /// <summary>The decision asked for no write.</summary>
    NotRequested,
    /// <summary>The write does not fit the store's state.</summary>
    Rejected,
    /// <summary>The record could not be protected, so nothing was written.</summary>
    ProtectFailed,
    /// <summary>A file could not be written; the previous record stays in force.</summary>
    FileFailed,
    /// <summary>The files hold the new record.</summary>
    Committed,
}
