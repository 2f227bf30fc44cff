/*
 * Holds one email procedure's state as an immutable record that changes only by copying. Begin
 * creates it at BeforeStart and validates it, Prepared writes in the service's answer, Pending and
 * AwaitingKey change only the phase, and AfterCancel reduces an authorization procedure to its
 * licence and activation ids. Problem is the single check of lawful forms: it tests the fields in
 * a fixed order and reports the first one that breaks a rule, so any copy can be checked the same
 * way. ModeFor and DisplayAddress are stateless helpers for a gate reason and a shown address.
 */
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;
namespace TradingJournal.Core.Licensing;
/// <summary>The journal's record of one email procedure of the licensing service. It holds the procedure's origin and phase, its id and status secret S, and the marker of the successor procedure. It also holds the mode, the device environment frozen at its start, and what the service announced.</summary>
/// <remarks>
/// <para>BeforeStart is a procedure whose start was written down before the answer arrived. Prepared carries the successor marker, the service's instants and the masked address. CancelledByUser is what is left of a cancelled authorization procedure: only the licence and the activation it concerned.</para>
/// </remarks>
public sealed record EmailProcedureBlock : IEquatable<EmailProcedureBlock> {
    /// <summary>The bound on the text of a <c>masked_email</c>.</summary>
    public const int MaxMaskedEmailBytes = 1280;

    /// <summary>What the procedure was started for.</summary>
    public required EmailBlockOrigin Origin { get; init; }

    /// <summary>How far the procedure got.</summary>
    public required EmailBlockPhase Phase { get; init; }

    /// <summary>The procedure id G; absent once the procedure is cancelled by the user.</summary>
    public string? ProcedureId { get; init; }

    /// <summary>The status secret S; absent once the procedure is cancelled by the user.</summary>
    public string? StatusSecret { get; init; }

    /// <summary>The marker of the one procedure allowed to succeed it; absent before start.</summary>
    public string? SuccessorMarker { get; init; }

    /// <summary>The procedure's mode, which must fit its origin.</summary>
    public EmailProcedureMode? Mode { get; init; }

    /// <summary>The activation's intent id, present exactly while Origin is an activation.</summary>
    public string? IntentId { get; init; }

    /// <summary>The licence the procedure concerns, present exactly while Origin is not an activation.</summary>
    public string? LicenseId { get; init; }

    /// <summary>The activation the procedure concerns, likewise.</summary>
    public string? ActivationId { get; init; }

    /// <summary>The device environment frozen for this procedure.</summary>
    public FrozenEnvironment? Environment { get; init; }

    /// <summary>When the service created the procedure; absent before start.</summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>When the procedure expires; absent before start.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The masked address the mail went to, bounded by <see cref="MaxMaskedEmailBytes"/>.</summary>
    public string? MaskedEmail { get; init; }

    /// <summary>Whether the procedure was not cancelled by the user.</summary>
    public bool IsLive => Phase != EmailBlockPhase.CancelledByUser;

    /// <summary>Begins the block of the start that is now being written down.</summary>
    /// <returns>A block at <see cref="EmailBlockPhase.BeforeStart"/> with the start's secrets and nothing of the service's announcement, which arrives later through <see cref="Prepared"/>.</returns>
    /// <exception cref="ArgumentException">If the input is not a form a block of <paramref name="origin"/> may take.</exception>
    public static EmailProcedureBlock Begin(
        EmailBlockOrigin origin,
        EmailProcedureMode mode,
        EmailStartSecrets secrets,
        FrozenEnvironment environment,
        string? intentId = null,
        string? licenseId = null,
        string? activationId = null) {
        // secrets is dereferenced just below, so a null must fail here as ArgumentNullException
        // rather than as a NullReferenceException.
        ArgumentNullException.ThrowIfNull(secrets);
        // Without this check a null environment would reach Problem and surface only as the text
        // "environment" inside an ArgumentException.
        ArgumentNullException.ThrowIfNull(environment);
        // Successor marker, instants and masked address stay null, which is exactly what Problem
        // demands of BeforeStart.
        var block = new EmailProcedureBlock {
            Origin = origin, Phase = EmailBlockPhase.BeforeStart, ProcedureId = secrets.ProcedureId,
            StatusSecret = secrets.StatusSecret, Mode = mode, IntentId = intentId, LicenseId = licenseId, ActivationId = activationId,
            Environment = environment,
        };
        // The block is checked whole before it is returned; for example, origin Activation with a
        // licenseId passed fails the origin/id rule and throws, and no invalid block escapes
        // Begin.
        return block.Problem() is { } problem ? throw new ArgumentException($"Not a valid email procedure block: {problem}.") : block;
    }

    /// <summary>The same procedure, prepared: the successor marker and the service's instants and masked address written in.</summary>
    public EmailProcedureBlock Prepared(EmailProcedureView view, string successorMarker) {
        // The copy keeps origin, ids, secrets, mode and environment, and replaces only the phase
        // and the four announced fields; Problem is not run on the result here.
        ArgumentNullException.ThrowIfNull(view);
        return this with {
            Phase = EmailBlockPhase.Prepared, SuccessorMarker = successorMarker, CreatedAt = view.CreatedAt, ExpiresAt = view.ExpiresAt, MaskedEmail = view.MaskedEmail,
        };
    }

    /// <summary>The same prepared procedure, its key still awaited.</summary>
    public EmailProcedureBlock Pending() => this with { Phase = EmailBlockPhase.Pending };

    /// <summary>The same procedure, completed and awaiting its key.</summary>
    public EmailProcedureBlock AwaitingKey() => this with { Phase = EmailBlockPhase.CompletedAwaitingKey };

    /// <summary>What is left after the user cancels the procedure.</summary>
    /// <returns>For a procedure of authorization, a cancelled block naming only its licence and activation; <c>null</c> for any other origin.</returns>
    public EmailProcedureBlock? AfterCancel()
        => Origin == EmailBlockOrigin.Authorization
            ? new EmailProcedureBlock { Origin = EmailBlockOrigin.Authorization, Phase = EmailBlockPhase.CancelledByUser, LicenseId = LicenseId, ActivationId = ActivationId }
            : null;

    /// <summary>Whether a block still known keeps the procedure with this id.</summary>
    /// <param name="procedureId">The id a poll is about to carry.</param>
    public bool IsProcedure(string procedureId) => IsLive && procedureId is not null && ProcedureId is not null
        && string.Equals(ProcedureId, procedureId, StringComparison.Ordinal);

    /// <summary>The mode a gate reason calls for, <c>null</c> for a reason that has none.</summary>
    public static EmailProcedureMode? ModeFor(EmailGateReason reason) => reason switch {
        EmailGateReason.NewDeviceConfirmationRequired => EmailProcedureMode.NewDevice,
        EmailGateReason.ReplacementRequired => EmailProcedureMode.FullSlots,
        EmailGateReason.BurnedMarker => EmailProcedureMode.KnownBurned,
        EmailGateReason.MarkerMismatch => EmailProcedureMode.KnownMismatch,
        EmailGateReason.RotationThreshold => EmailProcedureMode.KnownThreshold,
        _ => null,
    };

    /// <summary>The mail text the user sees for a masked address: the first character, then the host. Returns <c>null</c> for no address or a malformed one.</summary>
    public static string? DisplayAddress(string? masked) {
        // A null address yields null; an empty string also yields null, because IndexOf returns -1
        // and fails the at >= 1 test.
        if (masked is null) return null;
        var at = masked.IndexOf('@');
        // Only the first '@' counts; at >= 1 rejects a missing or leading '@', and the second test
        // rejects a trailing one. For example, "ab@host" gives "a•••@host", while "@host" and
        // "ab@" give null.
        return at >= 1 && at != masked.Length - 1 ? $"{masked.AsSpan(0, 1)}•••@{masked.AsSpan(at + 1)}" : null;
    }

    /// <summary>The first fact that keeps the record out of its lawful forms, or null for a form a procedure may be in.</summary>
    public string? Problem() {
        // IsDefined rejects values cast from integers that name no member, which can occur in a
        // deserialized record.
        if (!Enum.IsDefined(Origin)) return "origin";
        if (!Enum.IsDefined(Phase)) return "phase";
        // A cancelled block has its own short form and is settled entirely inside this branch.
        if (Phase == EmailBlockPhase.CancelledByUser) {
            if (Origin != EmailBlockOrigin.Authorization) return "only a procedure of authorization is left cancelled by the user";
            // Every field other than origin, phase and the two ids must be null, so no secret
            // remains after a cancel.
            if (ProcedureId is not null || StatusSecret is not null || SuccessorMarker is not null
                || Mode is not null || IntentId is not null || Environment is not null || CreatedAt is not null || ExpiresAt is not null || MaskedEmail is not null)
                return "a cancelled procedure keeps no secrets, no S and nothing of the service's";
            // This matches what AfterCancel builds: both ids must pass IsId.
            return !WirePrimitives.IsId(LicenseId) || !WirePrimitives.IsId(ActivationId) ? "a cancelled procedure names its licence and activation" : null;
        }
        // Every phase other than the cancelled one needs the procedure id and status secret,
        // including BeforeStart.
        if (!WirePrimitives.IsId(ProcedureId)) return "procedure_id";
        if (!WirePrimitives.IsSecret(StatusSecret)) return "status_secret";
        // Fits pairs each origin with its modes, so an activation in KnownBurned mode is rejected
        // here.
        if (Mode is not { } mode || !Enum.IsDefined(mode) || !Fits(Origin, mode)) return "mode";
        if (Environment is not { } environment || !ActivationProfile.IsComputerName(environment.ComputerName)) return "environment";
        // Activation is the only origin that names an intent; every other origin must name a
        // licence and an activation instead, and never an intent.
        if (Origin switch {
                EmailBlockOrigin.Activation => !WirePrimitives.IsId(IntentId) || LicenseId is not null || ActivationId is not null,
                _ => IntentId is not null || !WirePrimitives.IsId(LicenseId) || !WirePrimitives.IsId(ActivationId),
            }) return "an activation names its intent, and authorization and recovery their licence and activation";
        // BeforeStart has no further checks; the service's fields must not yet be present.
        if (Phase == EmailBlockPhase.BeforeStart)
            return SuccessorMarker is not null || CreatedAt is not null || ExpiresAt is not null || MaskedEmail is not null
                ? "before start there is no S and nothing of the service's"
                : null;
        // From here on, every later phase must carry the successor marker and a full announcement.
        if (!WirePrimitives.IsSecret(SuccessorMarker)) return "successor_marker";
        // Both instants must be wire times, and expiry may equal creation but not precede it.
        if (CreatedAt is not { } createdAt || ExpiresAt is not { } expiresAt || !IsWireTime(createdAt) || !IsWireTime(expiresAt) || expiresAt < createdAt) return "created_at and expires_at";
        // The masked address is mandatory in these phases, and WirePrimitives bounds its text by
        // MaxMaskedEmailBytes.
        return !WirePrimitives.IsBoundedText(MaskedEmail, MaxMaskedEmailBytes, MaxMaskedEmailBytes) ? "masked_email" : null;
    }

    /// <summary>
    /// The default branch covers recovery and any other origin, which admits only ReceiptRecovery.
    /// </summary>
    private static bool Fits(EmailBlockOrigin origin, EmailProcedureMode mode) => origin switch {
        EmailBlockOrigin.Activation => mode is EmailProcedureMode.NewDevice or EmailProcedureMode.FullSlots,
        EmailBlockOrigin.Authorization => mode is EmailProcedureMode.KnownMismatch or EmailProcedureMode.KnownThreshold or EmailProcedureMode.KnownBurned,
        _ => mode is EmailProcedureMode.ReceiptRecovery,
    };

    /// <summary>
    /// A wire time is UTC with no sub-millisecond part; for example, 12:00:00.0005 at offset zero
    /// fails because truncation changes it, and any value at offset +02:00 fails.
    /// </summary>
    private static bool IsWireTime(DateTimeOffset value) => value.Offset == TimeSpan.Zero && value == WirePrimitives.TruncateToMilliseconds(value);
}
