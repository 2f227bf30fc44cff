/*
 * Holds the result of one read of the license store. RuntimeCopies keeps all eight raw copies: two
 * marker copies and three each of receipt and state. RuntimeReading reports the store state,
 * whether the store is settled, the resolved receipt and state versions, planned repairs and any
 * adoption. The defaults on RuntimeReading mean that nothing was resolved and nothing is left to
 * do.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
///   Everything the store could learn about its state at one moment,
///   classified per record so that no later stage has to look twice.
/// </summary>
public sealed class RuntimeCopies
{
    public required RuntimeCopy<MarkerRecord>  MarkerFile     { get; init; }
    public required RuntimeCopy<MarkerRecord>  MarkerRegistry { get; init; }
    public required RuntimeCopy<ReceiptRecord> ReceiptFile    { get; init; }
    public required RuntimeCopy<ReceiptRecord> ReceiptNext    { get; init; }
    public required RuntimeCopy<ReceiptRecord> ReceiptRegistry { get; init; }
    public required RuntimeCopy<StateRecord>   StateFile      { get; init; }
    public required RuntimeCopy<StateRecord>   StateNext      { get; init; }
    public required RuntimeCopy<StateRecord>   StateRegistry  { get; init; }

    /// <summary>
    /// Every copy is Absent here, so HasAccessError and HasReceiptCopy are both false.
    /// </summary>
    public static RuntimeCopies None { get; } = new()
    {
        MarkerFile      = RuntimeCopy<MarkerRecord>.Absent,
        MarkerRegistry  = RuntimeCopy<MarkerRecord>.Absent,
        ReceiptFile     = RuntimeCopy<ReceiptRecord>.Absent,
        ReceiptNext     = RuntimeCopy<ReceiptRecord>.Absent,
        ReceiptRegistry = RuntimeCopy<ReceiptRecord>.Absent,
        StateFile       = RuntimeCopy<StateRecord>.Absent,
        StateNext       = RuntimeCopy<StateRecord>.Absent,
        StateRegistry   = RuntimeCopy<StateRecord>.Absent,
    };

    /// <summary>
    /// Rebuilds an array of all eight states on each call and returns true if any one of them is
    /// AccessError, whatever the other seven hold.
    /// </summary>
    public bool HasAccessError =>
        new[]
        {
            MarkerFile.State, MarkerRegistry.State,
            ReceiptFile.State, ReceiptNext.State, ReceiptRegistry.State,
            StateFile.State, StateNext.State, StateRegistry.State,
        }.Contains(RuntimeCopyState.AccessError);

    /// <summary>
    ///   True when the receipt is still reachable at all.  An absent
    ///   receipt file is not enough by itself: the receipt can have
    ///   moved through its sequence and still exist in the other two.
    /// </summary>
    public bool HasReceiptCopy =>
        ReceiptFile.State  != RuntimeCopyState.Absent ||
        ReceiptNext.State  != RuntimeCopyState.Absent ||
        ReceiptRegistry.State != RuntimeCopyState.Absent;
}

/// <summary>
/// Both parts are null in Nothing. Because this is a record, a reading adopts nothing exactly when
/// its Adoption equals Nothing by value.
/// </summary>
public sealed record RuntimeAdoption(ReceiptRecord? Receipt, StateRecord? State)
{
    public static RuntimeAdoption Nothing { get; } = new(null, null);
}

public sealed class RuntimeReading
{
    /// <summary>
    /// Only State and Marker are set here. Record is left null, IsSettled false, both versions
    /// None, Repairs empty, Adoption Nothing and RegistryLag 0.
    /// </summary>
    public static RuntimeReading Unavailable { get; } = new()
    {
        State = RuntimeStoreState.Unavailable,
        Marker = RuntimeReconciliation.Unavailable,
    };

    public required RuntimeStoreState     State   { get; init; }
    public required RuntimeReconciliation Marker  { get; init; }
    public          bool                  StateReconstructed { get; init; }
    public          RuntimeRecord?        Record { get; init; }

    /// <summary>
    ///   True only when the store was read as settled.  A store that is
    ///   otherwise readable but unsettled must be settled before anything
    ///   is done with it; just reading it is never enough.
    /// </summary>
    public bool IsSettled { get; init; }

    public ResolvedVersion<ReceiptRecord> Receipt { get; init; } =
        ResolvedVersion<ReceiptRecord>.None;

    public ResolvedVersion<StateRecord> StateVersion { get; init; } =
        ResolvedVersion<StateRecord>.None;

    /// <summary>
    /// Defaults to an empty list, so a reading built without repairs plans no steps.
    /// </summary>
    public          IReadOnlyList<RuntimeRepairStep> Repairs    { get; init; } =
        Array.Empty<RuntimeRepairStep>();
    public          RuntimeAdoption                  Adoption   { get; init; } =
        RuntimeAdoption.Nothing;
    /// <summary>
    /// Defaults to 0 when a reading does not set it.
    /// </summary>
    public          long                             RegistryLag { get; init; }
}

/// <summary>
///   The one occupant of the runtime slot that a second activation found.
/// </summary>
public sealed record ConflictCandidate(RuntimePlace Place,
                                       RuntimeRecord Record,
                                       string LicenseId,
                                       string ActivationId)
{
    /// <summary>
    /// Reads through Record without a null check, so it relies on the required Record parameter
    /// being non-null.
    /// </summary>
    public string Marker => Record.Marker.Current;
}
