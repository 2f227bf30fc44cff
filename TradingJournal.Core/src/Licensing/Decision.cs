/*
 * Turns licence state, trial state and an optional end-of-service declaration into one read/write
 * decision that also records whether the licence or the trial decided it. When a validated sunset
 * exists, it replaces the licence table entirely, and only a matching receipt or a running trial
 * grants writing. SunsetAccess can be built only through From, which returns null for an invalid
 * declaration, and that null sends Decide back to the ordinary licence table. GraceState is a
 * plain record of failed checks for a session.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>Projects the journal's write access from the journal licence status, the local trial status and, where declared, the sunset status.</summary>
/// <remarks>
/// A known licence decides: licensed allows writing, grace exhausted forbids it. While the licence's state is unknown, the trial alone decides. After a demotion, gate or support requirement, a valid trial keeps the journal writable.
/// </remarks>
public static class JournalAccess
{
    /// <summary>Whether the local trial status allows a write: only an expired trial forbids it.</summary>
    public static bool AllowsWriting(TrialStatus? trial) => trial is not { IsExpired: true };

    /// <summary>Projects the journal's access from the journal licence status and the local trial status.</summary>
    public static AccessDecision Decide(LicenseRuntimeStatus license, TrialStatus? trial)
    {
        // license.State is read at once, so a null fails here explicitly.
        ArgumentNullException.ThrowIfNull(license);
        // Here a null trial counts as not valid, while AllowsWriting treats null as allowing a
        // write; for example, Decide(Unavailable, null) returns read-only.
        var trialValid = trial is not null && !trial.IsExpired;
        // Every state is listed explicitly, so a newly added state throws instead of silently
        // granting or denying access.
        return license.State switch
        {
            LicenseRuntimeState.Licensed => new AccessDecision(true, AccessReason.Licence),
            LicenseRuntimeState.GraceExhausted => new AccessDecision(false, AccessReason.Licence),

            // Unknown licence state (server / time unreachable, installation incomplete, no verified receipt): the trial alone decides.
            LicenseRuntimeState.Unavailable
            or LicenseRuntimeState.InstallationIncomplete
            or LicenseRuntimeState.NoVerifiedReceipt
            or LicenseRuntimeState.ActivationPending
                => new AccessDecision(trialValid, AccessReason.Trial),

            // Demotions, gates and support-required: the trial keeps the journal writable while it lasts.
            LicenseRuntimeState.Revoked
            or LicenseRuntimeState.ActivationAbsent
            or LicenseRuntimeState.EmailGate
            or LicenseRuntimeState.NeedsSupport
                => trialValid ? new AccessDecision(true, AccessReason.Trial) : new AccessDecision(false, AccessReason.Licence),

            _ => throw new ArgumentOutOfRangeException(nameof(license), license.State, "A licence state the access table does not know."),
        };
    }

    /// <summary>Projects access from the runtime license status, the local trial status and the declared sunset status.</summary>
    public static AccessDecision Decide(LicenseRuntimeStatus license, TrialStatus? trial, SunsetAccess? sunset)
    {
        // A sunset ignores license entirely; even a Licensed state gives read-only when there is
        // no matching receipt and no valid trial.
        return sunset is null ? Decide(license, trial) : DecideAfterSunset(sunset, trial);
    }

    /// <summary>Projects start of edit access under a declared sunset: a verified receipt allows writing, otherwise only a valid started trial does.</summary>
    public static AccessDecision DecideAfterSunset(SunsetAccess sunset, TrialStatus? startedTrial)
    {
        // The sunset is read on the next line, so a null fails here.
        ArgumentNullException.ThrowIfNull(sunset);
        // A matching receipt grants writing whatever the trial says; otherwise a null or expired
        // trial gives read-only.
        return sunset.HasVerifiedReceipt
            ? new AccessDecision(true, AccessReason.Licence)
            : new AccessDecision(startedTrial is not null && !startedTrial.IsExpired, AccessReason.Trial);
    }
}

/// <summary>Sunset access input, built only from independently verified declaration and receipt data.</summary>
public sealed class SunsetAccess
{
    /// <summary>
    /// The constructor is private, so From is the only way to build a SunsetAccess.
    /// </summary>
    private SunsetAccess(bool hasVerifiedReceipt)
    {
        HasVerifiedReceipt = hasVerifiedReceipt;
    }

    /// <summary>Whether the signed receipt concerns this licence and this installation.</summary>
    public bool HasVerifiedReceipt { get; }

    /// <summary>Builds sunset access from independently verified declaration and receipt.</summary>
    public static SunsetAccess? From(
        Sunset.SunsetCheck declaration,
        Wire.VerifiedReceipt? receipt,
        string licenseId,
        string activationId)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        // An invalid declaration yields null, and Decide then uses the licence table as if no
        // sunset had been declared.
        if (!declaration.IsValid)
        {
            return null;
        }

        // The receipt must match both the licence id and the activation id ordinally; a null
        // receipt or either mismatch gives false and leaves the decision to the trial.
        return new SunsetAccess(receipt is not null
                                && string.Equals(licenseId, receipt.LicenseId, StringComparison.Ordinal)
                                && string.Equals(activationId, receipt.ActivationId, StringComparison.Ordinal));
    }
}

/// <summary>The journal access of one session: writable or read-only, and what decided it.</summary>
/// <param name="CanStartWrite">The decision itself: whether a write may start.</param>
/// <param name="Reason">Which state decides it - the licence or the trial.</param>
public sealed record AccessDecision(bool CanStartWrite, AccessReason Reason);

/// <summary>The licence's grace-period account of a session: the checks that failed so far, and when the first of them failed.</summary>
public sealed record GraceState
{
    /// <summary>The number of checks that failed so far.</summary>
    public int FailedChecks { get; init; }

    /// <summary>When the first failed check failed.</summary>
    public DateTimeOffset? FirstFailureAt { get; init; }

    /// <summary>That a check was refused with revoked and not repaired by a later success - grace exhausted that needs no clock.</summary>
    public bool IsRevoked { get; init; }

    /// <summary>No failure in this session.</summary>
    public static GraceState Confirmed => new();
}
