/*
 * Turns the persisted runtime record, the current time and the liveness of the attempt owner into
 * a schedule decision and a timer delay. Decide checks in a fixed order: first an outstanding
 * attempt, then states that make no calls, then revocation, then the next allowed time, and
 * finally whether the last counted start is due. NextWakeUp uses the same no-call test, so a state
 * that Decide leaves idle also sleeps for the longest timer delay.
 */
using TradingJournal.Core.Licensing.Runtime;

namespace TradingJournal.Core.Licensing;

/// <summary>
/// Decides when an authorization check is due, from the persisted <see cref="RuntimeRecord"/> and the
/// <see cref="OwnerLiveness"/> of the attempt owner.
/// </summary>
public static class AuthorizationSchedule
{
    /// <summary>
    /// Decides what to do now: wait for a running or interrupted attempt, do nothing, or make a counted
    /// or recovery check.
    /// </summary>
    public static ScheduleDecision Decide(RuntimeRecord record, DateTimeOffset now, OwnerLiveness owner)
    {
        ArgumentNullException.ThrowIfNull(record);
        var auth = record.Authorization;

        // An attempt still in flight or interrupted takes precedence.
        switch (AttemptFinalizer.Decide(record, owner))
        {
            // The finalizer's three answers map one to one. Any other FinalizerDecision falls
            // through to the checks below.
            case FinalizerDecision.CallInProgress:
                return ScheduleDecision.CallInProgress;
            case FinalizerDecision.WaitAndRecheck:
                return ScheduleDecision.WaitAndRecheck;
            case FinalizerDecision.Finalize:
                return ScheduleDecision.FinishInterrupted;
        }

        // No calls are made in this state.
        if (HasNoCalls(record))
        {
            return ScheduleDecision.Nothing;
        }

        if (auth.Mode == AuthorizationMode.Revoked)
        {
            // A revoked authorization waits only while its last counted start is not yet due.
            return auth.LastCountedStart is { } finalStart && !LicenseGrace.IsScheduledStartDue(finalStart, now)
                ? ScheduleDecision.Nothing
                : ScheduleDecision.Counted;
        }

        // Outside revoked mode, no check is made before NextAllowedAt. A null NextAllowedAt
        // imposes no wait.
        if (auth.NextAllowedAt is { } allowed && now < allowed)
        {
            return ScheduleDecision.Nothing;
        }

        // If the last counted start is not yet due, recovery mode still gets a recovery check and
        // other modes wait. With no recorded start, or a start that is due, a counted check is
        // made.
        return auth.LastCountedStart is { } start && !LicenseGrace.IsScheduledStartDue(start, now)
            ? auth.Mode == AuthorizationMode.Recovery ? ScheduleDecision.Recovery : ScheduleDecision.Nothing
            : ScheduleDecision.Counted;
    }

    /// <summary>
    /// The delay until the next wake-up. States that make no calls wait <see cref="LicenseClock.MaxTimerDelay"/>;
    /// a revoked authorization ignores the next allowed check time.
    /// </summary>
    public static TimeSpan NextWakeUp(RuntimeRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (HasNoCalls(record))
        {
            return LicenseClock.MaxTimerDelay;
        }

        var auth = record.Authorization;
        // Revoked mode drops NextAllowedAt, so the delay follows only the last counted start, just
        // as Decide ignores NextAllowedAt when revoked.
        var nextCheck = auth.Mode is AuthorizationMode.Revoked ? null : auth.NextAllowedAt;
        return LicenseClock.TimerDelay(now, nextCheck, auth.LastCountedStart);
    }

    /// <summary>Whether the record is in a state that makes no authorization calls.</summary>
    private static bool HasNoCalls(RuntimeRecord record) =>
        record.Authorization.Mode is AuthorizationMode.Inactive or AuthorizationMode.EmailGate or AuthorizationMode.ActivationAbsent
        || record.Authorization.Mode == AuthorizationMode.Revoked && record.Receipt is null
        || record.Marker is { Unconfirmed: true, RotationId: null };
}
