/*
 * The trial and the access it grants with no licensing configuration: the fourteen-day count, its
 * stored form, the clock bounds that keep a rolled-back clock from lengthening it, the write
 * access it decides, and the licence's grace after failed checks.
 */
using TradingJournal.Core.Licensing;

namespace TradingJournal.Tests.Core;

public class LicensingAccessTests
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void The_trial_counts_fourteen_whole_days_and_then_ends()
    {
        Assert.Equal(14, TrialPeriod.DaysLeft(Start, Start));
        Assert.Equal(12, TrialPeriod.DaysLeft(Start, Start.AddDays(2.5)));
        // A clock set before the start gives no extra days.
        Assert.Equal(14, TrialPeriod.DaysLeft(Start, Start.AddDays(-3)));

        var lastDay = TrialPeriod.Evaluate(Start, Start.AddDays(13.5), alreadyWarned: false);
        Assert.Equal(1, lastDay.DaysLeft);
        Assert.False(lastDay.IsExpired);
        Assert.True(lastDay.ShouldWarn);
        Assert.False(TrialPeriod.Evaluate(Start, Start.AddDays(13.5), alreadyWarned: true).ShouldWarn);

        var ended = TrialPeriod.Evaluate(Start, Start.AddDays(14), alreadyWarned: false);
        Assert.True(ended.IsExpired);
        Assert.False(ended.ShouldWarn);
    }

    [Fact]
    public void The_stored_trial_reads_back_and_altered_text_is_not_believed()
    {
        var state = new TrialState { StartedAt = Start, LastSeenAt = Start.AddDays(3), WarnedAt = null };

        Assert.Equal(state, TrialState.TryParse(state.Format()));
        Assert.Null(TrialState.TryParse("2|2026-03-01T09:00:00Z|2026-03-04T09:00:00Z|"));
        Assert.Null(TrialState.TryParse("1|2026-03-01T09:00:00Z|yesterday|"));
        Assert.Null(TrialState.TryParse("1|2026-03-01T09:00:00Z|2026-03-04T09:00:00Z||"));
    }

    [Fact]
    public void A_clock_set_back_cannot_move_the_trial_clock_back()
    {
        var bounds = new ClockBounds(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var lastSeen = Start.AddDays(10);

        // The system clock is put back to the start: the last time seen still stands.
        Assert.Equal(lastSeen, bounds.Latest(Start, [lastSeen]));
        // A reading before the build date is not trusted, a later honest one is.
        Assert.Equal(bounds.Floor, bounds.Latest(new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), []));
        Assert.Equal(lastSeen.AddDays(1), bounds.Latest(lastSeen.AddDays(1), [lastSeen]));
        // A recorded time beyond the ceiling cannot end the trial early.
        Assert.Equal(lastSeen, bounds.Latest(null, [lastSeen, bounds.Ceiling.AddDays(1)]));
    }

    [Fact]
    public void Without_a_licence_the_trial_alone_decides_whether_the_journal_is_writable()
    {
        var running = TrialPeriod.Evaluate(Start, Start.AddDays(5), alreadyWarned: false);
        var over = TrialPeriod.Evaluate(Start, Start.AddDays(20), alreadyWarned: false);

        Assert.Equal(new AccessDecision(true, AccessReason.Trial), JournalAccess.Decide(LicenseRuntimeStatus.Unavailable, running));
        Assert.Equal(new AccessDecision(false, AccessReason.Trial), JournalAccess.Decide(LicenseRuntimeStatus.Unavailable, over));
        Assert.False(JournalAccess.Decide(LicenseRuntimeStatus.Unavailable, null).CanStartWrite);
        Assert.False(JournalAccess.AllowsWriting(over));

        // A revoked licence leaves the trial to keep writing while it lasts, no longer.
        var revoked = new LicenseRuntimeStatus { State = LicenseRuntimeState.Revoked };
        Assert.True(JournalAccess.Decide(revoked, running).CanStartWrite);
        Assert.Equal(new AccessDecision(false, AccessReason.Licence), JournalAccess.Decide(revoked, over));
    }

    [Fact]
    public void Grace_opens_at_the_first_failed_check_and_closes_after_thirty_days_or_fourteen_failures()
    {
        var firstFailure = Start;
        var state = LicenseGrace.AfterFailedScheduledCheck(GraceState.Confirmed, firstFailure);
        state = LicenseGrace.AfterFailedScheduledCheck(state, firstFailure.AddDays(1));

        var within = LicenseGrace.Evaluate(state, firstFailure.AddDays(2));
        Assert.Equal(firstFailure, state.FirstFailureAt);
        Assert.True(within.AllowsEditing);
        Assert.Equal(GraceReason.WithinGrace, within.Reason);
        Assert.False(within.IsEndingSoon);
        Assert.True(LicenseGrace.Evaluate(state, firstFailure.AddDays(29)).IsEndingSoon);

        var deadline = LicenseGrace.Evaluate(state, firstFailure.AddDays(30));
        Assert.False(deadline.AllowsEditing);
        Assert.Equal(GraceReason.DeadlineExhausted, deadline.Reason);

        var exhausted = LicenseGrace.Evaluate(state with { FailedChecks = LicenseGrace.MaxFailedChecks }, firstFailure.AddDays(2));
        Assert.Equal(GraceReason.ChecksExhausted, exhausted.Reason);
        Assert.Equal(GraceReason.Revoked, LicenseGrace.Evaluate(state with { IsRevoked = true }, firstFailure).Reason);
        Assert.Equal(GraceReason.Confirmed, LicenseGrace.Evaluate(LicenseGrace.AfterConfirmedSuccess(), firstFailure).Reason);
    }
}
