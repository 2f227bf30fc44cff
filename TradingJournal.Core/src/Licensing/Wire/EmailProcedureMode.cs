/*
 * The value sets of the email procedure profile. EmailProcedureMode holds exactly the six modes
 * EmailProcedureProfile.ModeName names, since TryParseMode walks every member through it. The
 * server, target and mail states are the words TryParseState, TryParseTarget and TryParseMail read.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>The mode an email procedure runs in.</summary>
public enum EmailProcedureMode
{
    /// <summary><c>full_slots</c>: an activation that must replace one of the licence's devices.</summary>
    FullSlots,

    /// <summary><c>new_device</c>: an activation on a device the licence does not know.</summary>
    NewDevice,

    /// <summary><c>known_burned</c>: the activation's marker was burned.</summary>
    KnownBurned,

    /// <summary><c>known_mismatch</c>: the activation's marker does not match.</summary>
    KnownMismatch,

    /// <summary><c>known_threshold</c>: the activation reached its rotation threshold.</summary>
    KnownThreshold,

    /// <summary><c>receipt_recovery</c>: recovering the key through the receipt.</summary>
    ReceiptRecovery,
}

/// <summary>The service's state of a procedure.</summary>
public enum EmailServerState
{
    Prepared,
    Pending,
    Completed,
    Cancelled,
    Expired,
    Superseded,
}

/// <summary>What the mail's link asks of the user.</summary>
public enum EmailTargetKind
{
    Confirm,
    Choice,
    One,
}

/// <summary>Where the confirmation mail stands.</summary>
public enum EmailMailState
{
    NotQueued,
    Queued,
    Sending,
    Accepted,
    Failed,
    Unknown,
    Cancelled,
}
