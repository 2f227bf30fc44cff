/*
 * Decides whether editing is still allowed from a recorded history of failed confirmation checks
 * and a single `now`. `Evaluate` tests the closing conditions first, in a fixed order: revoked,
 * failed-check count, then deadline. Only after those does it tell a clean record from one that is
 * inside grace. Each failed check goes through `AfterFailedScheduledCheck`, which counts it and
 * fixes the window's start at the first failure, and a success replaces the whole state. Separate
 * helpers space scheduled startup checks 24 hours apart, and `Later` caps date sums at the latest
 * representable instant.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>How a failed confirmation attempt counts against the grace window.</summary>
/// <remarks>
/// The editing deadline starts at the first failed confirmation attempt, every further
/// failure is counted, and a successful check clears the whole record.
/// </remarks>
public static class LicenseGrace
{
    /// <summary>Calendar days the licence may keep editing after the first failed check.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromDays(30);

    /// <summary>Minimum wall-clock spacing between scheduled startup checks.</summary>
    public static readonly TimeSpan BetweenScheduledStarts = TimeSpan.FromHours(24);

    /// <summary>Failed checks after which editing ends, however little of the deadline has passed.</summary>
    public const int MaxFailedChecks = 14;

    /// <summary>How long before the deadline the end of grace draws attention.</summary>
    public static readonly TimeSpan WarningWindow = TimeSpan.FromHours(48);

    /// <summary>Warn once this many failed checks or fewer remain before <see cref="MaxFailedChecks"/>.</summary>
    public const int WarningChecksLeft = 2;

    /// <summary>Whether editing is allowed and when grace closes relative to a single <paramref name="now"/>.</summary>
    public static GraceStatus Evaluate(GraceState state, DateTimeOffset now)
    {
        // Revocation is tested before the counters, so a revoked licence reports `Revoked` even
        // when its checks or deadline are also used up.
        if (state.IsRevoked)
        {
            return Ended(GraceReason.Revoked);
        }
        // With `MaxFailedChecks` at 14, the fourteenth recorded failure closes editing, even if
        // only a day of the deadline has passed.
        if (state.FailedChecks >= MaxFailedChecks)
        {
            return Ended(GraceReason.ChecksExhausted);
        }
        // The deadline is inclusive: a first failure exactly 30 days before `now` has already
        // ended grace. If `now` lies before the first failure, the difference is negative and
        // grace stays open.
        if (state.FirstFailureAt is { } first && now - first >= Deadline)
        {
            return Ended(GraceReason.DeadlineExhausted);
        }

        // Both conditions must hold for `Confirmed`. A state with failures but no first-failure
        // time falls through to `WithinGrace`, and its warning then rests on the count alone.
        if (state.FirstFailureAt is null && state.FailedChecks == 0)
        {
            return new GraceStatus { AllowsEditing = true, Reason = GraceReason.Confirmed, IsEndingSoon = false };
        }
        // Only this branch can report `IsEndingSoon` as true; the confirmed and ended results
        // always carry false.
        return new GraceStatus
        {
            AllowsEditing = true,
            Reason = GraceReason.WithinGrace,
            IsEndingSoon = IsEndingSoon(state, now),
        };
    }

    /// <summary>The absolute instant editing stops, or <c>null</c> while grace has not opened.</summary>
    public static DateTimeOffset? Expiry(GraceState state) =>
        state.FirstFailureAt is { } first ? Later(first, Deadline) : null;

    /// <summary>Whether end of grace falls within the warning window, or few failed checks remain.</summary>
    public static bool IsEndingSoon(GraceState state, DateTimeOffset now)
    {
        // 14 − 2 = 12, so the warning starts at the twelfth failed check, two short of the limit,
        // whatever the elapsed time.
        if (state.FailedChecks >= MaxFailedChecks - WarningChecksLeft)
        {
            return true;
        }
        // 30 days minus 48 hours means the warning starts 28 days after the first failure. It ends
        // at day 30, when `Evaluate` reports the deadline as exhausted instead.
        return state.FirstFailureAt is { } first && now - first >= Deadline - WarningWindow;
    }

    /// <summary>Records a failed confirmation attempt, opening the window at the first one.</summary>
    public static GraceState AfterFailedScheduledCheck(GraceState state, DateTimeOffset completedAt) => state with
    {
        FailedChecks = state.FailedChecks + 1,
        FirstFailureAt = state.FirstFailureAt ?? completedAt,
    };

    /// <summary>A confirmed check restores the full window and clears every counter.</summary>
    public static GraceState AfterConfirmedSuccess() => GraceState.Confirmed;

    /// <summary>The earliest a scheduled startup check is due after one just ran, so rapid
    /// restarts do not hammer the service.</summary>
    public static DateTimeOffset NextScheduledStart(DateTimeOffset previousScheduledStart) =>
        Later(previousScheduledStart, BetweenScheduledStarts);

    /// <summary>Whether enough wall-clock time has passed since the last scheduled check.</summary>
    public static bool IsScheduledStartDue(DateTimeOffset previousScheduledStart, DateTimeOffset now) =>
        now - previousScheduledStart >= BetweenScheduledStarts;

    // Clamps instead of throwing: an overflow from a corrupt or clock-skewed value saturates
    // at the latest representable time rather than crashing the application.
    private static DateTimeOffset Later(DateTimeOffset from, TimeSpan span) =>
        DateTimeOffset.MaxValue - from < span ? DateTimeOffset.MaxValue : from + span;

    /// <summary>
    /// Ended results never warn, because nothing remains to count down.
    /// </summary>
    private static GraceStatus Ended(GraceReason reason) => new()
    {
        AllowsEditing = false,
        Reason = reason,
        IsEndingSoon = false,
    };
}
