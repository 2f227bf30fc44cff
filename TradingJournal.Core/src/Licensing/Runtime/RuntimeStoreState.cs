/*
 * The value sets of reading and repairing the runtime store: how one copy read, where a copy
 * lives, which record a repair step concerns and what it does, how the two marker copies
 * reconciled, and whether a referenced receipt or state version was found.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>How one copy of a record read.</summary>
public enum RuntimeCopyState
{
    /// <summary>Nothing is stored there.</summary>
    Absent,

    /// <summary>The place could not be accessed.</summary>
    AccessError,

    /// <summary>The protection would not open the bytes.</summary>
    DpapiFailed,

    /// <summary>Opened, but not a record.</summary>
    Malformed,

    Valid,
}

/// <summary>Where a copy lives: the file, the prepared <c>next</c> file beside it, or the registry.</summary>
public enum RuntimePlace
{
    File,
    Next,
    Registry,
}

/// <summary>The three records of the runtime store.</summary>
public enum RuntimeRecordKind
{
    Marker,
    Receipt,
    State,
}

/// <summary>What a repair step does; <see cref="RuntimeRepairStep.Phase"/> orders them.</summary>
public enum RepairAction
{
    /// <summary>Move the prepared <c>next</c> copy over the file.</summary>
    Publish,

    /// <summary>Write the step's ciphertext to its place.</summary>
    Write,

    /// <summary>Remove the copy at its place.</summary>
    Delete,
}

/// <summary>Which marker copy the reconciler names for rewriting from the accepted one.</summary>
public enum RuntimeRepair
{
    None,
    File,
    Registry,
}

/// <summary>How the store as a whole read.</summary>
public enum RuntimeStoreState
{
    /// <summary>An accepted record.</summary>
    Ready,

    /// <summary>A copy could not be accessed.</summary>
    Unavailable,

    /// <summary>The copies disagree and neither descends from the other.</summary>
    Conflict,

    /// <summary>A copy is there but its protection lost it.</summary>
    Lost,

    /// <summary>Nothing stored: a first run.</summary>
    Empty,
}

/// <summary>Whether the referenced version of a record was found.</summary>
public enum VersionStatus
{
    /// <summary>Nothing referenced.</summary>
    None,

    Found,

    /// <summary>Referenced but unreadable.</summary>
    Missing,
}
