/*
 * The value sets of the authorization part of the runtime record. AuthorizationMode, AttemptKind,
 * AttemptOutcome and IntentState are stored by name (RuntimeRecordCodec's Modes, Kinds, Outcomes
 * and IntentStates), so their members are exactly those names; IntentState.None is the zero value
 * a fresh intent carries. OwnerLiveness and FinalizerDecision are how AttemptFinalizer judges an
 * attempt another instance holds.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>Where the authorization of the installed licence stands.</summary>
public enum AuthorizationMode
{
    /// <summary>No licence installed; no calls. Stored as <c>inactive</c>.</summary>
    Inactive,

    /// <summary>Counted checks on their schedule. Stored as <c>scheduled</c>.</summary>
    Scheduled,

    /// <summary>After a failed check, recovery checks up the ladder. Stored as <c>recovery</c>.</summary>
    Recovery,

    /// <summary>The service revoked the licence. Stored as <c>revoked</c>.</summary>
    Revoked,

    /// <summary>The service no longer knows the activation; no calls. Stored as <c>activation_absent</c>.</summary>
    ActivationAbsent,

    /// <summary>Waiting behind an email gate; no calls. Stored as <c>email_gate</c>.</summary>
    EmailGate,
}

/// <summary>The kind of an authorization attempt.</summary>
public enum AttemptKind
{
    /// <summary>A scheduled check whose failure is counted against grace. Stored as <c>counted</c>.</summary>
    Counted,

    /// <summary>A recovery check, which counts no failure. Stored as <c>recovery</c>.</summary>
    Recovery,
}

/// <summary>How an authorization attempt ended.</summary>
public enum AttemptOutcome
{
    Success,
    Failure,
    Terminal,
    NoFailure,
}

/// <summary>Where the activation intent stands.</summary>
public enum IntentState
{
    /// <summary>No intent.</summary>
    None = 0,

    /// <summary>An activation started and not yet confirmed.</summary>
    Pending,

    /// <summary>The activation the intent named is committed.</summary>
    Committed,
}

/// <summary>Whether the process that owns an open attempt still lives.</summary>
public enum OwnerLiveness
{
    Alive,
    Dead,

    /// <summary>Cannot be told alive or dead.</summary>
    Unknown,
}

/// <summary>What to do about an attempt another instance may still hold.</summary>
public enum FinalizerDecision
{
    /// <summary>No open attempt.</summary>
    NothingToDo,

    /// <summary>The owner lives and is still making its call.</summary>
    CallInProgress,

    /// <summary>The owner cannot be told apart; wait and check again.</summary>
    WaitAndRecheck,

    /// <summary>The owner is gone; finish its attempt.</summary>
    Finalize,
}
