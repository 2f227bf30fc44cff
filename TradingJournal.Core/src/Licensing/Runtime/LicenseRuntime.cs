/*
 * Interrupted licence attempts are settled by AttemptFinalizer. Decide tells a second instance
 * whether to act, and FinalizeInterrupted stamps the outcome with LicenseClock.EventTime and
 * routes it to one of three Apply methods, each of which returns a new RuntimeRecord instead of
 * changing the one passed in. LicenseClock builds the session's now from a base instant plus
 * monotonic counter progress; an accepted wall reading may push that now forward only until
 * AcceptServerTime switches the clock to a server anchor. TrustedTimeAnchor decides, under its own
 * lock, which signed times fit the counter. On load, the copy read from the file and the copy read
 * from the registry go through RuntimeReconciler, which either picks one copy and names the half
 * to rewrite, or reports Unavailable, Conflict, Lost or Empty; the rewrite itself is left to the
 * caller. Before saving, RuntimeChain.Next links new content to the accepted record, so a later
 * reconciliation can prove which copy descends from which.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
/// Which of the attempts is open.
/// </summary>
public static class AttemptFinalizer
{
    /// <summary>
    /// The length of each step, starting from step 0 — the step after the
    /// failure itself. From step 6 on the length stays at 60 minutes.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RecoveryLadder = new[]
    {
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(20),
        TimeSpan.FromMinutes(40), TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(60),
    };

    /// <summary>The length of a pause that begins right after a failure or a
    /// wait for time.</summary>
    public static TimeSpan RecoveryDelay(int step) =>
        RecoveryLadder[Math.Clamp(step, 0, RecoveryLadder.Count - 1)];

    /// <summary>
    /// What a second instance does about an attempt another one still holds:
    /// a live owner is still making its call, a dead one has its attempt
    /// finalized by anyone who comes along, and an owner that cannot be told
    /// apart is waited for and checked again.
    /// </summary>
    public static FinalizerDecision Decide(RuntimeRecord record, OwnerLiveness owner)
    {
        ArgumentNullException.ThrowIfNull(record);
        // An attempt that is absent or already closed needs nobody to act, and in that case the
        // owner's liveness is not even looked at.
        if (record.Authorization.Attempt is not { IsOpen: true })
        {
            return FinalizerDecision.NothingToDo;
        }
        // Any liveness other than Alive or Dead falls to the default arm, so an owner that is
        // neither is never finalized on the spot.
        return owner switch
        {
            OwnerLiveness.Alive => FinalizerDecision.CallInProgress,
            OwnerLiveness.Dead => FinalizerDecision.Finalize,
            _ => FinalizerDecision.WaitAndRecheck,
        };
    }

    /// <summary>
    /// What ending an attempt another instance still held amounts to: a counted
    /// attempt answers with a failure of the same attempt id, a recovery goes
    /// longer by one step; and the pause after either is taken whenever the
    /// record is accepted. A revoked licence's open check counts nothing and
    /// changes nothing else ... the record comes back carrying no failure and
    /// no wait.
    /// </summary>
    public static RuntimeRecord? FinalizeInterrupted(RuntimeRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A closed or absent attempt yields null rather than an unchanged record, so null here
        // means there was nothing to write.
        if (record.Authorization.Attempt is not { IsOpen: true })
        {
            return null;
        }
        try
        {
            // The completion stamp is taken from now but lifted to one millisecond past the high
            // water when the high water is ahead. For example, a high water of 10:00:00.000 and a
            // now of 09:58 give 10:00:00.001.
            var time = LicenseClock.EventTime(now, record.Time.HighWater);
            // Revoked mode is tested before the attempt kind, so an open counted attempt on a
            // revoked licence never adds a failure event or a pause.
            if (record.Authorization.Mode == AuthorizationMode.Revoked)
            {
                return ApplyRevokedCheckWithoutAnswer(record, time);
            }
            // Every kind other than Counted goes to the recovery path, which throws
            // InvalidOperationException unless the kind is Recovery. That exception, like the one
            // for a failure already applied, is not caught below and reaches the caller.
            return record.Authorization.Attempt.Kind == AttemptKind.Counted
                ? ApplyFinalFailure(record, time)
                : ApplyRecoveryWithoutSuccess(record, time);
        }
        catch (LicenseTimeUnavailableException)
        {
            // The clock is past what an instant can be ... nothing is written.
            return null;
        }
    }

    /// <summary>
    /// Adds the rung's delay to the completion time, throwing LicenseTimeUnavailableException
    /// instead of letting DateTimeOffset overflow. The subtraction in the test cannot itself
    /// overflow, because completedAt is never past MaxValue. FinalizeInterrupted turns that
    /// exception into null.
    /// </summary>
    static DateTimeOffset PauseEnd(DateTimeOffset completedAt, int step)
    {
        var delay = RecoveryDelay(step);
        if (DateTimeOffset.MaxValue - completedAt < delay)
        {
            throw new LicenseTimeUnavailableException();
        }
        return completedAt + delay;
    }

    /// <summary>
    /// A counted attempt that answered with a failure ... the same outcome an
    /// instance that finished its own call would have written. The row is capped
    /// at fourteen, so a dead instance cannot keep one large.
    /// </summary>
    public static RuntimeRecord ApplyFinalFailure(RuntimeRecord record, DateTimeOffset completedAt)
    {
        ArgumentNullException.ThrowIfNull(record);
        var authorization = record.Authorization;
        // The pattern both checks the attempt and binds it. A second call on a record already
        // carrying FailureApplied therefore throws rather than counting the same attempt twice.
        if (authorization.Attempt is not { IsOpen: true, Kind: AttemptKind.Counted, FailureApplied: false } attempt)
        {
            throw new InvalidOperationException("Only an open counted attempt ends in a failure, and only once.");
        }
        var events = authorization.FailureEvents;
        // Once fourteen events are held, a further failure still switches to recovery and arms the
        // pause, but no event is appended. For example, thirteen events become fourteen, and
        // fourteen stay fourteen.
        if (events.Count < 14)
        {
            events = [.. events, new FailureEvent(attempt.AttemptId, completedAt)];
        }
        // A failure always restarts the ladder at step 0, so NextAllowedAt becomes completedAt
        // plus five minutes, whatever step an earlier recovery had reached.
        return record with
        {
            Authorization = authorization with
            {
                Mode = AuthorizationMode.Recovery,
                RecoveryStep = 0,
                NextAllowedAt = PauseEnd(completedAt, 0),
                Attempt = attempt with
                {
                    Outcome = AttemptOutcome.Failure,
                    CompletedAt = completedAt,
                    FailureApplied = true,
                },
                FailureEvents = events,
            },
            Time = record.Time with
            {
                HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, completedAt),
            },
        };
    }

    /// <summary>
    /// A recovery attempt a dead instance had open ... no failure, only the
    /// next step and its pause, taken whenever the record is accepted. Capped
    /// at the highest rung rather than left to overflow.
    /// </summary>
    public static RuntimeRecord ApplyRecoveryWithoutSuccess(RuntimeRecord record, DateTimeOffset completedAt)
    {
        ArgumentNullException.ThrowIfNull(record);
        var authorization = record.Authorization;
        if (authorization.Attempt is not { IsOpen: true, Kind: AttemptKind.Recovery } attempt)
        {
            throw new InvalidOperationException("Only an open recovery attempt ends without a failure this way.");
        }
        // The step climbs by one and is held at index 5, the last rung. For example, step 2
        // becomes 3 and waits 40 minutes, while step 5 stays 5 and waits 60.
        var step = Math.Min(authorization.RecoveryStep + 1, RecoveryLadder.Count - 1);
        // Mode and FailureEvents are carried over unchanged; only the step, the pause, the
        // attempt's outcome and the high water move.
        return record with
        {
            Authorization = authorization with
            {
                RecoveryStep = step,
                NextAllowedAt = PauseEnd(completedAt, step),
                Attempt = attempt with
                {
                    Outcome = AttemptOutcome.NoFailure,
                    CompletedAt = completedAt,
                    FailureApplied = false,
                },
            },
            Time = record.Time with
            {
                HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, completedAt),
            },
        };
    }

    /// <summary>
    /// An open check of a revoked licence ... no counting, no step, no pause;
    /// the high water is raised all the same, so the record and its floor keep
    /// their order even when the attempt is all that happened.
    /// </summary>
    public static RuntimeRecord ApplyRevokedCheckWithoutAnswer(
        RuntimeRecord record, DateTimeOffset completedAt)
    {
        ArgumentNullException.ThrowIfNull(record);
        var authorization = record.Authorization;
        // Both conditions must hold. A record that is not revoked, or a revoked one with no open
        // attempt, throws.
        if (authorization is not { Mode: AuthorizationMode.Revoked } ||
            authorization.Attempt is not { IsOpen: true } attempt)
        {
            throw new InvalidOperationException("Only an open check of a revoked licence ends this way.");
        }
        // RecoveryStep, NextAllowedAt and FailureEvents are copied over untouched, so this path
        // never arms a pause.
        return record with
        {
            Authorization = authorization with
            {
                Attempt = attempt with
                {
                    Outcome = AttemptOutcome.NoFailure,
                    CompletedAt = completedAt,
                    FailureApplied = false,
                },
            },
            Time = record.Time with
            {
                HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, completedAt),
            },
        };
    }
}

/// <summary>
/// Monotonic time and the real-time floor, as one.
///
/// The effective time is anchor + (monotonic elapsed) where the anchor is the
/// greatest valid instant seen with its monotonic reading — so it never moves
/// back, never runs ahead of observed time, and carries nothing from a clock
/// change that happens afterwards.
/// </summary>
public sealed class LicenseClock
{
    /// <summary>
    /// The monotonic time that must pass between validity pulses. IsPulseDue compares against it in
    /// milliseconds, that is 3,600,000.
    /// </summary>
    public static readonly TimeSpan PulseInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// The upper bound TimerDelay puts on any automatic wait. It is also the wait returned when
    /// nothing is pending.
    /// </summary>
    public static readonly TimeSpan MaxTimerDelay = TimeSpan.FromHours(1);

    /// <summary>A server time at least this far behind now is a downward
    /// correction, not a pulse.</summary>
    public static readonly TimeSpan DownwardCorrectionThreshold = TimeSpan.FromHours(24);

    /// <summary>
    /// The Unix-millisecond range a DateTimeOffset can represent. TryNow rejects anything outside
    /// it, and At clamps values into it.
    /// </summary>
    static readonly long MinMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    static readonly long MaxMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    /// <summary>
    /// Starts elapsed time from the stored high water, or from the bounds' build date when there is
    /// no high water yet, paired with monotonicMs as the counter reading for that base. The clock
    /// begins wall-timed, not server-timed.
    /// </summary>
    public LicenseClock(LicenseTimeBounds bounds, DateTimeOffset? highWater, long monotonicMs)
    {
        Bounds = bounds;

        _baseMs = Ms(highWater ?? bounds.BuildDate);
        _monotonicAtBase = monotonicMs;
    }

    /// <summary>Where a session starts from: beyond the high water and every
    /// bound so far, and never forever ahead (that last part is
    /// LicenseTime.Effective's degree).</summary>
    public static DateTimeOffset StartingBase(
        LicenseTimeBounds bounds, DateTimeOffset? highWater, IEnumerable<TimeEvidence> witnesses) =>
        LicenseTime.Effective(bounds, highWater ?? bounds.BuildDate, witnesses);

    /// <summary>
    /// Replaced, never mutated, when a server anchor is accepted or raised. TryNow filters wall
    /// readings through it.
    /// </summary>
    public LicenseTimeBounds Bounds { get; private set; }

    /// <summary>
    /// The base instant in Unix milliseconds and the counter reading it was taken at. Now is the
    /// base plus counter progress since that reading.
    /// </summary>
    long _baseMs;
    long _monotonicAtBase;
    /// <summary>
    /// Set by AcceptServerTime and never cleared within this class. From then on, wall-clock
    /// readings are ignored entirely.
    /// </summary>
    bool _serverTimed;

    /// <summary>Whether time comes from the signed server anchor now, rather
    /// than from the clock read at the start of the session.</summary>
    public bool IsServerTimed => _serverTimed;

    /// <summary>
    /// Throwing wrapper over TryNow, for callers that cannot go on without a time.
    /// </summary>
    public DateTimeOffset Now(DateTimeOffset? systemClock, long monotonicMs)
    {
        if (!TryNow(systemClock, monotonicMs, out var now))
        {
            throw new LicenseTimeUnavailableException();
        }
        return now;
    }

    /// <summary>
    /// Switch to the last signed server time rather than the clock read when
    /// the session started. The monotonic anchor is never worth less than the
    /// high water — effective time never hands a stamp back.
    /// </summary>
    public void AcceptServerTime(DateTimeOffset serverTime, DateTimeOffset? highWater, long receivedAtMonotonicMs)
    {
        var serverMs = Ms(serverTime);
        // The base never sinks below the high water. With a server time of 10:00 and a high water
        // of 10:05, the base becomes 10:05 and counts on from the receipt sample. With no high
        // water, the server time is taken as is.
        _baseMs = Math.Max(serverMs, highWater is { } hw ? Ms(hw) : serverMs);
        _monotonicAtBase = receivedAtMonotonicMs;
        _serverTimed = true;
        Bounds = Bounds.WithServerAnchor(serverTime);
    }

    /// <summary>Start a fresh elapsed-time run at <paramref name="highWater"/>,
    /// leaving the bounds untouched.</summary>
    public void Rebase(DateTimeOffset highWater, long monotonicMs)
    {
        // Neither Bounds nor the server-timed flag is reset here. A server-timed clock stays
        // server-timed, and the given instant becomes the base even if it is lower than the
        // current base.
        _baseMs = Ms(highWater);
        _monotonicAtBase = monotonicMs;
    }

    /// <summary>Whether a system clock reading lies within <see cref="Bounds"/>; an absent reading does not.</summary>
    public bool IsSystemClockValid(DateTimeOffset? systemClock) => Bounds.AcceptReading(systemClock) is not null;

    /// <summary>Raise the build-date anchor to a signed server time without
    /// touching anything else — the cap applies to effective time wherever
    /// it comes from.</summary>
    public void RaiseAnchor(DateTimeOffset serverTime) => Bounds = Bounds.WithServerAnchor(serverTime);

    /// <summary>
    /// The instant to attach to an event being written now ... the current
    /// time unless the high water is somehow ahead of it, in which case one
    /// instant past the high water: never earlier than it already is, and
    /// never with the same millisecond as another mutation's.
    /// </summary>
    public static DateTimeOffset EventTime(DateTimeOffset now, DateTimeOffset? highWater)
    {
        if (!TryEventTime(now, highWater, out var at))
        {
            throw new LicenseTimeUnavailableException();
        }
        return at;
    }

    /// <summary>The high water, raised to a value never lower than it
    /// already is.</summary>
    public static DateTimeOffset RaiseHighWater(DateTimeOffset? highWater, DateTimeOffset value) =>
        highWater is { } hw && hw >= value ? hw : Truncate(value);

    /// <summary>Whether a verified server time is behind now by enough that it
    /// calls the clock itself into question ... a pulse that ran slow is not.</summary>
    public static bool IsDownwardCorrection(DateTimeOffset now, DateTimeOffset serverTime) =>
        Ms(serverTime) < Ms(now) - (long)DownwardCorrectionThreshold.TotalMilliseconds;

    /// <summary>
    /// How long the next automatic timer may wait, from an honest now:
    /// zero if a pause has run out or a counted attempt's window has
    /// already run out (its outcome may be waiting to be recorded);
    /// never longer than <see cref="MaxTimerDelay"/>; and that longest wait
    /// when neither is running.
    /// </summary>
    public static TimeSpan TimerDelay(DateTimeOffset now, DateTimeOffset? nextAllowedAt, DateTimeOffset? lastCountedStart)
    {
        // Starts from the pause's remaining time, which is negative once the pause has passed.
        TimeSpan? delay = nextAllowedAt is { } n ? n - now : null;
        if (lastCountedStart is { } start)
        {
            // The time left until the counted attempt's window closes, measured from its start;
            // the shorter of this and the pause wins. For example, a pause ending in 20 minutes
            // and a window ending in 5 give 5 minutes.
            var windowEnds = LicenseGrace.BetweenScheduledStarts - (now - start);
            if (delay is null || windowEnds < delay.Value)
            {
                delay = windowEnds;
            }
        }
        // With nothing pending at all, a check is still scheduled an hour out rather than never.
        if (delay is not { } wait)
        {
            return MaxTimerDelay;
        }
        // An overdue pause or window fires at once instead of returning a negative delay.
        if (wait < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }
        // For example, a pause three hours away is cut to one hour.
        return wait <= MaxTimerDelay ? wait : MaxTimerDelay;
    }

    /// <summary>
    /// Whether the hourly validity pulse is due ... an hour measured by the
    /// monotonic counter, from the last one that actually ran.
    /// </summary>
    public static bool IsPulseDue(long lastPulseMonotonicMs, long monotonicMs) =>
        (decimal)monotonicMs - lastPulseMonotonicMs >= (decimal)PulseInterval.TotalMilliseconds;

    /// <summary>
    /// Works in decimal so that base plus counter progress cannot overflow long before the range
    /// check. A counter reading below its anchor adds zero rather than subtracting.
    /// </summary>
    public bool TryNow(DateTimeOffset? systemClock, long monotonicMs, out DateTimeOffset now)
    {
        now = default;

        // Monotonic only: a wall clock that steps backwards cannot take time back.
        var monotonic = (decimal)_baseMs + Math.Max(0m, (decimal)monotonicMs - _monotonicAtBase);
        // While wall-timed, a reading the bounds accept may push the result forward but never
        // back. For example, a base of 1,000,000 ms with 2,000 ms elapsed gives 1,002,000; an
        // accepted reading of 1,005,000 wins, while one of 1,001,000 is ignored. The reading never
        // moves the stored base.
        if (!_serverTimed && Bounds.AcceptReading(systemClock) is { } reading && (decimal)Ms(reading) > monotonic)
        {
            monotonic = Ms(reading);
        }
        // Out of range, this returns false with now left at default, which Now turns into
        // LicenseTimeUnavailableException.
        if (monotonic < MinMs || monotonic > MaxMs)
        {
            return false;
        }

        now = At((long)monotonic);
        return true;
    }

    public static bool TryEventTime(DateTimeOffset now, DateTimeOffset? highWater, out DateTimeOffset at)
    {
        // Without a high water, the event time is simply now, truncated to whole milliseconds.
        if (highWater is not { } hw)
        {
            at = Truncate(now);
            return true;
        }
        // Decimal keeps the one-millisecond step exact when tested against the top of the range.
        var next = (decimal)Ms(hw) + 1;
        if (next > MaxMs)
        {
            // Nothing can be written past the end of time.
            at = default;
            return false;
        }
        // Now wins when it is already past the high water; otherwise the stamp is one millisecond
        // after it. For example, a high water of 12:00:00.000 and a now of 11:59:00 give
        // 12:00:00.001, and a now equal to the high water also gives 12:00:00.001.
        at = At(Math.Max(Ms(now), (long)next));
        return true;
    }

    /// <summary>
    /// Drops sub-millisecond ticks, so every comparison in this class works at millisecond
    /// resolution.
    /// </summary>
    static long Ms(DateTimeOffset time) => time.ToUnixTimeMilliseconds();

    /// <summary>
    /// Clamps into the representable range instead of letting FromUnixTimeMilliseconds throw.
    /// </summary>
    static DateTimeOffset At(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(ms, MinMs, MaxMs));

    /// <summary>
    /// Round-trips through milliseconds, so stored instants carry no ticks below one millisecond.
    /// </summary>
    static DateTimeOffset Truncate(DateTimeOffset time) => At(Ms(time));
}

/// <summary>
/// The licence's time can no longer be expressed as an instant.
/// </summary>
public sealed class LicenseTimeUnavailableException : Exception
{
    /// <summary>
    /// Carries only a fixed message. Now, EventTime and PauseEnd throw it when a result would fall
    /// outside DateTimeOffset's range.
    /// </summary>
    public LicenseTimeUnavailableException()
        : base("The licence's time is past what an instant can be.")
    {
    }
}

/// <summary>
/// A signed time certified against the monotonic counter.
///
/// Effective time never accepts a raw clock sample. It accepts a signed
/// instant that fits the counter whenever the last one is still live, and
/// once the counter has gone backwards the anchor is dropped.
/// </summary>
public sealed class TrustedTimeAnchor
{
    /// <summary>
    /// How far the signed time may sit outside the window the counter spans
    /// from sending to receiving before it is thrown away.
    /// </summary>
    public const long SignedTimeSkewMs = 5_000;

    /// <summary>
    /// The counter source. It is read on every call that needs a sample, always inside the lock.
    /// </summary>
    readonly Func<long> _monotonic;
    /// <summary>
    /// The signed time in Unix milliseconds, null while no anchor is held. It pairs with
    /// _monotonicMs, the counter value at which that time was received.
    /// </summary>
    long? _utcMs;
    long _monotonicMs;
    /// <summary>
    /// The last counter value any call observed. It is kept even when the anchor is dropped, so
    /// backwards detection spans anchors.
    /// </summary>
    long? _lastSeen;
    /// <summary>
    /// Guards every field; each public member takes this lock before touching state.
    /// </summary>
    readonly object _sync = new();

    public TrustedTimeAnchor(Func<long> monotonic)
    {
        ArgumentNullException.ThrowIfNull(monotonic);
        _monotonic = monotonic;
    }

    /// <summary>Whether an instant can be answered for right now — the counter
    /// has not gone backwards under a live anchor.</summary>
    public bool IsLive
    {
        get
        {
            lock (_sync)
            {
                // Observing here means that reading IsLive can itself drop the anchor if the
                // counter has gone backwards.
                Observe(_monotonic());
                return _utcMs is not null;
            }
        }
    }

    /// <summary>
    /// The monotonic value to certify a reading against, taken under the
    /// anchor's own lock ... once an instant has been read with a sample it
    /// belongs to, the counter and the anchor cannot move between them, and a
    /// backwards counter turns into a refusal rather than into an instant
    /// with its evidence hidden.
    /// </summary>
    public long Sample()
    {
        lock (_sync)
        {
            var sample = _monotonic();
            Observe(sample);
            return sample;
        }
    }

    /// <summary>
    /// Answers the anchor's time carried forward by counter progress. For example, an anchor of
    /// 1,700,000,000,000 ms at counter 10,000 and a sample of 13,000 give 1,700,000,003,000.
    /// Returns null when the sample went backwards, no anchor is held, or the result leaves
    /// DateTimeOffset's range.
    /// </summary>
    public DateTimeOffset? Now()
    {
        lock (_sync)
        {
            var sample = _monotonic();
            // Observe runs first, so a backwards sample clears the anchor before the anchor is
            // tested.
            return Observe(sample) && _utcMs is { } utc
                ? Instant(utc + (decimal)sample - _monotonicMs)
                : null;
        }
    }

    /// <summary>
    /// Certify a signed time against the monotonic counter at both ends of
    /// the exchange that produced it — the counter is the only time source it
    /// does not control.
    ///
    /// A backwards counter cannot certify anything: the anchor is dropped.
    /// Before the first signed timestamp there is no certification at all —
    /// the bootstrap exchange itself is accepted.
    /// </summary>
    public bool Accept(DateTimeOffset signedUtc, long sentSample, long receivedSample, bool bootstrap)
    {
        lock (_sync)
        {
            var now = _monotonic();
            // Any of these drops the anchor as well as rejecting this time: a counter that has
            // gone backwards, a reply sample earlier than its send sample, or a reply sample
            // beyond the current counter value.
            if (!Observe(now) || receivedSample < sentSample || receivedSample > now)
            {
                _utcMs = null;
                return false;
            }
            // With no anchor, only a bootstrap exchange is accepted, and it is taken without any
            // window check. While an anchor is held, the bootstrap flag makes no difference.
            if (_utcMs is not { } anchor)
            {
                if (!bootstrap)
                {
                    return false;
                }
            }
            else
            {
                // The window runs from the anchor carried to the send sample, minus five seconds,
                // to the anchor carried to the receive sample, plus five seconds. For example, an
                // anchor of 1,000,000 at counter 0, sent 2,000 and received 2,600, allows 997,000
                // to 1,007,600 ms.
                var earliest = Instant(anchor + (decimal)sentSample - _monotonicMs - SignedTimeSkewMs);
                var latest = Instant(anchor + (decimal)receivedSample - _monotonicMs + SignedTimeSkewMs);
                // A time outside the window is rejected, but the current anchor is kept, unlike in
                // the backwards case above.
                if (earliest is null || latest is null || signedUtc < earliest || signedUtc > latest)
                {
                    return false;
                }
            }

            // The new anchor is tied to the receive sample, so its later answers count from when
            // the reply arrived.
            _utcMs = signedUtc.ToUnixTimeMilliseconds();
            _monotonicMs = receivedSample;
            return true;
        }
    }

    /// <summary>Drop the anchor: an instant may no longer be answered for
    /// until a new signed time is accepted.</summary>
    public void Invalidate()
    {
        lock (_sync)
        {
            // _lastSeen is kept, so the next sample is still checked against it.
            _utcMs = null;
        }
    }

    /// <summary>
    /// Backwards means below the last sample seen, or below the anchor's own counter value while an
    /// anchor exists. For example, samples of 500 then 400 are backwards; 500 then 500 are not.
    /// </summary>
    bool Observe(long sample)
    {
        var backwards = _lastSeen is { } last && sample < last || _utcMs is not null && sample < _monotonicMs;
        // The sample is recorded even when it is backwards. Later samples are then compared with
        // the lower value, so the counter may move on from there.
        _lastSeen = sample;
        if (backwards && _utcMs is not null)
        {
            // Wall and counter differences have to be certified from here on,
            // and no instant from this one forward may be answered for.
            _utcMs = null;
        }
        return !backwards;
    }

    /// <summary>
    /// The representable Unix-millisecond range that Instant checks against.
    /// </summary>
    static readonly long MinMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    static readonly long MaxMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    /// <summary>An anchor can be carried to just inside the end of time by the
    /// timestamps it accepted, so the instant it answers from is as clamped as
    /// the wall clock's: past the end it answers nothing.</summary>
    static DateTimeOffset? Instant(decimal ms) =>
        ms < MinMs || ms > MaxMs ? null : DateTimeOffset.FromUnixTimeMilliseconds((long)ms);
}

/// <summary>
/// One copy of the marker ... the ciphertext exactly as read, and where that
/// read stood: absent, inaccessible, not decryptable, malformed, or valid
/// down to the fields inside.
/// </summary>
public sealed class RuntimeCopy<TRecord> where TRecord : class
{
    /// <summary>
    /// Absent and AccessError are single shared instances per record type and carry no bytes.
    /// </summary>
    public static RuntimeCopy<TRecord> Absent { get; } = new(RuntimeCopyState.Absent, null, null, null);

    public static RuntimeCopy<TRecord> AccessError { get; } = new(RuntimeCopyState.AccessError, null, null, null);

    /// <summary>
    /// Keeps the ciphertext that the protection would not open, with no plaintext and no record.
    /// </summary>
    public static RuntimeCopy<TRecord> DpapiFailed(byte[] ciphertext) =>
        new(RuntimeCopyState.DpapiFailed, ciphertext, null, null);

    /// <summary>A copy of another kind than the store keeps, reported as a protection failure without its bytes.</summary>
    public static RuntimeCopy<TRecord> DpapiFailed() => new(RuntimeCopyState.DpapiFailed, null, null, null);

    /// <summary>
    /// Keeps both byte arrays, so a malformed copy still has its bytes even though it has no
    /// record.
    /// </summary>
    public static RuntimeCopy<TRecord> Malformed(byte[] ciphertext, byte[] plaintext) =>
        new(RuntimeCopyState.Malformed, ciphertext, plaintext, null);

    /// <summary>A copy too large to read: damage, with no bytes kept.</summary>
    public static RuntimeCopy<TRecord> Malformed() => new(RuntimeCopyState.Malformed, null, null, null);

    public static RuntimeCopy<TRecord> Valid(byte[] ciphertext, byte[] plaintext, TRecord record) =>
        new(RuntimeCopyState.Valid, ciphertext, plaintext, record);

    /// <summary>Decode what came out of the protection ... a payload that will
    /// not decode is a copy that is there and broken, not one that is absent.</summary>
    public static RuntimeCopy<TRecord> FromPlaintext(byte[] ciphertext, byte[] plaintext, Func<byte[], TRecord?> decode)
    {
        ArgumentNullException.ThrowIfNull(decode);
        return decode(plaintext) is { } record
            ? Valid(ciphertext, plaintext, record)
            : Malformed(ciphertext, plaintext);
    }

    /// <summary>
    /// Private, so each state only ever comes with the bytes and record its factory supplies.
    /// Record is non-null only for Valid, and Plaintext only for Malformed and Valid.
    /// </summary>
    RuntimeCopy(RuntimeCopyState state, byte[]? ciphertext, byte[]? plaintext, TRecord? record)
    {
        State = state;
        Ciphertext = ciphertext;
        Plaintext = plaintext;
        Record = record;
    }

    public RuntimeCopyState State { get; }

    public byte[]? Ciphertext { get; }

    public byte[]? Plaintext { get; }

    public TRecord? Record { get; }
}

/// <summary>
/// The two copies, one thing.
/// </summary>
public sealed class RuntimeReconciliation
{
    /// <summary>
    /// The outcomes that are not Ready carry no copy and no repair, so Record is null for all of
    /// them.
    /// </summary>
    internal static RuntimeReconciliation Unavailable { get; } =
        new(RuntimeStoreState.Unavailable, null, RuntimeRepair.None);

    internal static RuntimeReconciliation Conflict { get; } =
        new(RuntimeStoreState.Conflict, null, RuntimeRepair.None);

    internal static RuntimeReconciliation Lost { get; } =
        new(RuntimeStoreState.Lost, null, RuntimeRepair.None);

    /// <summary>Neither copy holds anything ... it presents the same as a
    /// first run, and never as a lost record.</summary>
    internal static RuntimeReconciliation Empty { get; } =
        new(RuntimeStoreState.Empty, null, RuntimeRepair.None);

    /// <summary>
    /// Only Ready carries an accepted copy. Its repair names the half the caller should rewrite
    /// from that copy, or None when both halves already agree.
    /// </summary>
    internal static RuntimeReconciliation Ready(RuntimeCopy<MarkerRecord> accepted, RuntimeRepair repair) =>
        new(RuntimeStoreState.Ready, accepted, repair);

    RuntimeReconciliation(RuntimeStoreState state, RuntimeCopy<MarkerRecord>? accepted, RuntimeRepair repair)
    {
        State = state;
        Accepted = accepted;
        Repair = repair;
    }

    public RuntimeStoreState State { get; }

    public RuntimeCopy<MarkerRecord>? Accepted { get; }

    public RuntimeRepair Repair { get; }

    /// <summary>
    /// Null unless the state is Ready.
    /// </summary>
    public MarkerRecord? Record => Accepted?.Record;
}

/// <summary>
/// Two copies of the marker ... rewriting is the caller's: the reconciler
/// only decides, and says which half is stale.
/// </summary>
public static class RuntimeReconciler
{
    public static RuntimeReconciliation Reconcile(RuntimeCopy<MarkerRecord> file, RuntimeCopy<MarkerRecord> registry)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(registry);

        // A copy that cannot be accessed makes the whole store unavailable,
        // whatever the other copy says.
        if (file.State == RuntimeCopyState.AccessError || registry.State == RuntimeCopyState.AccessError)
        {
            return RuntimeReconciliation.Unavailable;
        }

        // The accepted copy is decided the same way whichever half it sits in.
        if (IsValidAndOtherHealthyOrGone(file, registry) || IsValidAndOtherHealthyOrGone(registry, file))
        {
            // Reached when one copy is Valid and the other is Absent, Valid or DpapiFailed. Choose
            // then settles which copy wins.
            return Choose(file, registry);
        }
        // A Valid copy beside a Malformed one lands here, so a malformed half is reported as a
        // conflict rather than overwritten from the good one.
        if (file.State == RuntimeCopyState.Malformed || registry.State == RuntimeCopyState.Malformed)
        {
            return RuntimeReconciliation.Conflict;
        }

        // A copy that could not be read, next to nothing ... the user's
        // protection lost the record, and reinstalling cannot fix that.
        if (file.State == RuntimeCopyState.DpapiFailed || registry.State == RuntimeCopyState.DpapiFailed)
        {
            // Reached with DpapiFailed beside Absent, or with DpapiFailed on both sides.
            return RuntimeReconciliation.Lost;
        }
        // Only the case of both copies Absent remains at this point.
        return RuntimeReconciliation.Empty;
    }

    /// <summary>
    /// Whether <paramref name="descendant"/> was written after
    /// <paramref name="ancestor"/> and continues from it ... implemented once
    /// and here, because every fork-resolution rule rests on it.
    /// </summary>
    public static bool IsProvenDescendant(MarkerRecord descendant, MarkerRecord ancestor)
    {
        ArgumentNullException.ThrowIfNull(descendant);
        ArgumentNullException.ThrowIfNull(ancestor);

        // The descendant has to name the ancestor among its own ancestors.
        if (!descendant.AncestorTransactionIds.Contains(ancestor.TransactionId, StringComparer.Ordinal))
        {
            return false;
        }

        // A descendant has to be a later counter state ... generation moves on
        // every change, even a recovery arm whose timestamps read the same.
        if (descendant.Generation <= ancestor.Generation)
        {
            return false;
        }
        // The same transaction id on both sides is refused, even when the ancestor list and the
        // generation would pass.
        if (string.Equals(descendant.TransactionId, ancestor.TransactionId, StringComparison.Ordinal))
        {
            return false;
        }
        var desc = descendant.Proof;
        var anc = ancestor.Proof;

        // An observation that predates the ancestor's own is evidence about
        // an earlier system state whatever it says otherwise.
        if (Compare(desc.ServerTime, anc.ServerTime) < 0)
        {
            // A missing server time sorts earliest, so a descendant without one fails here
            // whenever the ancestor has one.
            return false;
        }

        // What distinguishes an observation is its verified record data —
        // the high water, or a new success seen at a later server time.
        if (Compare(desc.HighWater, anc.HighWater) >= 0)
        {
            // Equal high waters pass too, and two missing high waters compare equal. For example,
            // a descendant at 10:05 against an ancestor at 10:00 is proven here.
            return true;
        }
        // Reached only with a high water lower than the ancestor's. The check passes if the server
        // time strictly advanced and a different, non-null success id appeared.
        if (Compare(desc.ServerTime, anc.ServerTime) > 0 &&
            desc.LastSuccessAttemptId is not null &&
            !string.Equals(desc.LastSuccessAttemptId, anc.LastSuccessAttemptId, StringComparison.Ordinal))
        {
            return true;
        }

        // Otherwise the descendant has to carry a new success of its own
        // attempt, with the high water marked exactly on it.
        return desc.ServerTime is not null
            && HasItsOwnSuccess(desc, anc)
            && IsMarkedAtItsSuccess(desc);
    }

    /// <summary>
    /// Requires the proof's last success to be the attempt it carries: the same id, completed with
    /// Success at exactly LastSuccessAt, and an id the ancestor did not already hold as its last
    /// success.
    /// </summary>
    static bool HasItsOwnSuccess(RuntimeProof descendant, RuntimeProof ancestor) =>
        descendant is { LastSuccessAttemptId: { } successId, LastSuccessAt: { } successAt }
        && descendant.Attempt is { Outcome: AttemptOutcome.Success, CompletedAt: { } at } attempt
        && !string.Equals(successId, ancestor.LastSuccessAttemptId, StringComparison.Ordinal)
        && string.Equals(attempt.AttemptId, successId, StringComparison.Ordinal)
        && at == successAt;

    /// <summary>
    /// True only when the high water equals the success time exactly, and both are present.
    /// </summary>
    static bool IsMarkedAtItsSuccess(RuntimeProof proof) =>
        proof.HighWater is { } highWater && proof.LastSuccessAt is { } successAt && highWater == successAt;

    /// <summary>
    /// Only the first argument has to be Valid; a Malformed or AccessError other half makes the
    /// result false.
    /// </summary>
    static bool IsValidAndOtherHealthyOrGone(RuntimeCopy<MarkerRecord> valid, RuntimeCopy<MarkerRecord> other) =>
        valid.State == RuntimeCopyState.Valid &&
        other.State is RuntimeCopyState.Absent or RuntimeCopyState.Valid or RuntimeCopyState.DpapiFailed;

    /// <summary>
    /// Called only when at least one copy is Valid and neither half is Malformed or AccessError.
    /// That is what makes the null-forgiving reads below hold.
    /// </summary>
    static RuntimeReconciliation Choose(RuntimeCopy<MarkerRecord> file, RuntimeCopy<MarkerRecord> registry)
    {
        // A Valid copy against an Absent or DpapiFailed one: the valid copy is accepted and the
        // other half is named for rewriting.
        if (file.State == RuntimeCopyState.Valid && registry.State != RuntimeCopyState.Valid)
        {
            return RuntimeReconciliation.Ready(file, RuntimeRepair.Registry);
        }
        if (registry.State == RuntimeCopyState.Valid && file.State != RuntimeCopyState.Valid)
        {
            return RuntimeReconciliation.Ready(registry, RuntimeRepair.File);
        }

        // Both present and the same bytes is the ordinary agreement ... and a
        // point in history the descendant chain covers is the current record
        // with a copy that never got its refresh, not a fork.
        if (file.Plaintext!.AsSpan().SequenceEqual(registry.Plaintext!))
        {
            // The file copy is returned, but either would do, since the plaintexts match byte for
            // byte.
            return RuntimeReconciliation.Ready(file!, RuntimeRepair.None);
        }
        var a = file.Record!;
        var b = registry.Record!;
        // The file copy's ancestry is checked first; if it names the registry's id, the reverse
        // direction is never considered. Being named is not enough on its own: the proof must also
        // hold, or the pair is a conflict.
        if (a.AncestorTransactionIds.Contains(b.TransactionId, StringComparer.Ordinal))
        {
            return IsProvenDescendant(a, b)
                ? RuntimeReconciliation.Ready(file!, RuntimeRepair.Registry)
                : RuntimeReconciliation.Conflict;
        }
        if (b.AncestorTransactionIds.Contains(a.TransactionId, StringComparer.Ordinal))
        {
            return IsProvenDescendant(b, a)
                ? RuntimeReconciliation.Ready(registry!, RuntimeRepair.File)
                : RuntimeReconciliation.Conflict;
        }
        // Two valid copies that neither ancestor list connects are a fork with no winner.
        return RuntimeReconciliation.Conflict;
    }

    /// <summary>
    /// Order two optional instants for the descendant comparison ... a missing
    /// one sorts earliest.
    /// </summary>
    static int Compare(DateTimeOffset? left, DateTimeOffset? right)
    {
        // For example, null against null gives 0, null against any instant gives -1, and an
        // instant against null gives 1.
        if (left is null)
        {
            return right is null ? 0 : -1;
        }
        return right is null ? 1 : left.Value.CompareTo(right.Value);
    }
}

/// <summary>
/// Linking a new record into the marker's chain.
/// </summary>
public static class RuntimeChain
{
    /// <summary>
    /// The content as the next chain state ... its own id and generation,
    /// the id it continues from, and that id joining the start of its
    /// ancestors within the cap. Every ancestor older than that cap is
    /// dropped.
    /// </summary>
    public static RuntimeRecord Next(RuntimeRecord accepted, RuntimeRecord content, string transactionId)
    {
        ArgumentNullException.ThrowIfNull(accepted);
        ArgumentNullException.ThrowIfNull(content);
        // Every field not set here comes from content, so the caller's new data takes the accepted
        // record's next chain position. The accepted id goes first in the ancestors, so the list
        // runs newest to oldest. For example, accepted id B with ancestors [A] gives [B, A].
        return content with
        {
            Generation = accepted.Generation + 1,
            TransactionId = transactionId,
            PreviousTransactionId = accepted.TransactionId,
            AncestorTransactionIds = Trim(new[] { accepted.TransactionId }.Concat(accepted.AncestorTransactionIds).ToArray()),

            // The marker the chain is leaving, if it is a real one ... only
            // its digest is kept, and a first write after a bare file had
            // none to retire.
            RetiredMarkers = Retire(accepted, content.Marker.Current),
        };
    }

    /// <summary>
    /// The first link: generation zero, and no ancestors.
    /// </summary>
    public static RuntimeRecord NewChain(RuntimeRecord content, string transactionId)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Used when there is no accepted record to continue from. Retired markers are cleared as
        // well, so nothing from an earlier chain carries over.
        return content with
        {
            Generation = 0,
            TransactionId = transactionId,
            PreviousTransactionId = null,
            AncestorTransactionIds = Array.Empty<string>(),
            RetiredMarkers = Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Keeps the first 64 entries, which are the newest since Next prepends. A list of 64 or fewer
    /// is returned as is, not copied.
    /// </summary>
    static IReadOnlyList<string> Trim(IReadOnlyList<string> ancestors) =>
        ancestors.Count > 64 ? ancestors.Take(64).ToList() : ancestors;

    /// <summary>The accepted record's retired markers, extended by the marker
    /// it is leaving ... deduplicated and capped like the ancestors, because
    /// nothing else ever strips them back out.</summary>
    static IReadOnlyList<string> Retire(RuntimeRecord accepted, string? next)
    {
        // Nothing is retired when there is no current marker, when the content keeps the same
        // marker, or when RetiredMarkerDigest yields no digest.
        var current = accepted.Marker.Current;
        if (current is null || string.Equals(current, next, StringComparison.Ordinal) ||
            RuntimeRecord.RetiredMarkerDigest(current) is not { } digest)
        {
            return accepted.RetiredMarkers;
        }
        // The digest goes to the front and Distinct keeps first occurrences, so a digest already
        // present moves to the front instead of repeating. Beyond 256 entries, the oldest fall
        // off.
        return accepted.RetiredMarkers.Prepend(digest).Distinct(StringComparer.Ordinal).Take(256).ToList();
    }
}
