/*
 * The origin and phase of an EmailProcedureBlock. Both are stored by name in the runtime record
 * (RuntimeRecordCodec's BlockOrigins and BlockPhases), so the members are exactly those names.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>What an email procedure was started for.</summary>
public enum EmailBlockOrigin
{
    /// <summary>A new activation (modes new_device and full_slots); stored as <c>activation</c>.</summary>
    Activation,

    /// <summary>An authorization of a known activation (the known_* modes); stored as <c>authorization</c>.</summary>
    Authorization,

    /// <summary>Recovering the key through the receipt (receipt_recovery); stored as <c>key_recovery</c>.</summary>
    KeyRecovery,
}

/// <summary>How far an email procedure got.</summary>
public enum EmailBlockPhase
{
    /// <summary>The start is written down, the service's answer not yet in.</summary>
    BeforeStart,

    /// <summary>The service prepared the procedure and named its successor marker.</summary>
    Prepared,

    /// <summary>Prepared, its key still awaited.</summary>
    Pending,

    /// <summary>Completed, the key still to be collected.</summary>
    CompletedAwaitingKey,

    /// <summary>Cancelled by the user; only the licence and activation remain.</summary>
    CancelledByUser,
}
