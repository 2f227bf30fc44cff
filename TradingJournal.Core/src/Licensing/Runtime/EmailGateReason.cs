/*
 * The value sets of the email gate in the runtime record, stored by name (RuntimeRecordCodec's
 * GateReasons, GateSubjects and GateCapabilities), so the members are exactly those names.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>Why the licence waits behind an email confirmation.</summary>
public enum EmailGateReason
{
    BurnedMarker,
    RotationThreshold,
    ReplacementRequired,
    RecoveryRequired,
    MarkerMismatch,
    NewDeviceConfirmationRequired,
}

/// <summary>What the gate's subject id names.</summary>
public enum EmailGateSubject
{
    Activation,
    ActivationIntent,
    License,
}

/// <summary>Whether the service offers the email workflow for the gate.</summary>
public enum EmailCapability
{
    Available,
    Unavailable,
}
