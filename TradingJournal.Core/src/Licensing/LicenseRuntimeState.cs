namespace TradingJournal.Core.Licensing;

/// <summary>
/// What a licence may still be permitted this session, decided together with <see cref="GraceState"/>.
/// </summary>
public enum LicenseRuntimeState
{
    /// <summary>No licence has been registered.</summary>
    Unconfigured,

    /// <summary>The state could not be read, which is treated the same as no licence at all.</summary>
    Unavailable,

    /// <summary>
    /// Installation-scoped evidence could not be located.
    /// </summary>
    InstallationIncomplete,

    /// <summary>
    /// Licence evidence exists for this installation, but this account cannot redeem it.
    /// </summary>
    Recoverable,

    /// <summary>
    /// The installation must be repaired or reinstalled.
    /// </summary>
    ReinstallationRequired,

    /// <summary>
    /// The licence record lacks fields that can be completed without reinstalling.
    /// </summary>
    RecordIncomplete,

    /// <summary>
    /// Needs in-app recovery by entering the original confirmation code again.
    /// </summary>
    RecoveryRequired,

    /// <summary>
    /// Confirmation is refused on this machine, but support may still transfer the licence.
    /// </summary>
    NeedsTransferSupport,

    /// <summary>
    /// Confirmation is blocked on this machine.
    /// </summary>
    LicenseBlocked,

    /// <summary>
    /// The service no longer accepts this licence or build; only a newer build helps.
    /// </summary>
    UpdateRequired,

    /// <summary>
    /// Editing remains open within grace while confirmation is pending.
    /// </summary>
    Confirming,

    /// <summary>
    /// The grace window has ended and editing is closed.
    /// </summary>
    GraceExhausted,

    /// <summary>
    /// The build's confirmation protocol no longer matches the service's.
    /// </summary>
    ProtocolUpdateRequired,

    /// <summary>No account or recovery route is available from this installation.</summary>
    NeedsSupport,

    /// <summary>A verified receipt for this installation and grace that still allows editing.</summary>
    Licensed,

    /// <summary>A licence record without a verified receipt for this installation.</summary>
    NoVerifiedReceipt,

    /// <summary>An activation was started and is not yet confirmed.</summary>
    ActivationPending,

    /// <summary>The service revoked the licence.</summary>
    Revoked,

    /// <summary>The service no longer knows this installation's activation.</summary>
    ActivationAbsent,

    /// <summary>The licence waits behind an email confirmation.</summary>
    EmailGate,
}

/// <summary>
/// Why editing is still permitted or has ended.
/// </summary>
public enum GraceReason
{
    /// <summary><see cref="LicenseGrace.Deadline"/> elapsed since the first failed confirmation attempt.</summary>
    DeadlineExhausted,

    /// <summary>The maximum failed-check count was reached.</summary>
    ChecksExhausted,

    /// <summary>No failed confirmation attempt is recorded.</summary>
    Confirmed,

    /// <summary>
    /// The licence has been revoked.
    /// </summary>
    Revoked,

    /// <summary>Within <see cref="LicenseGrace.Deadline"/> of the first failed confirmation attempt.</summary>
    WithinGrace,
}

/// <summary>
/// Whether a protected form may still edit, and when that grace closes — the single source the
/// screens read rather than each one keeping a private count of attempts.
/// </summary>
public sealed record GraceStatus
{
    /// <summary>Whether editing is still permitted this run.</summary>
    public required bool AllowsEditing { get; init; }

    /// <summary>Why editing is permitted or not.</summary>
    public required GraceReason Reason { get; init; }

    /// <summary>
    /// Whether the end of the grace window falls within the warning window or few failed checks
    /// remain.
    /// </summary>
    public required bool IsEndingSoon { get; init; }
}
