/*
 * Drives license authorization from one one-shot timer. Each wake-up reads the runtime store and
 * raises the high-water mark when a pulse is due. It then asks AuthorizationSchedule, or
 * AttemptFinalizer for a pending re-evaluation, what is due, and runs up to three conflict checks,
 * finishes or calls before re-arming. Wake and RequestReevaluation only re-arm at zero delay, and
 * the _waking flag under _sync turns away a second pass while one runs. Store receipts and call
 * outcomes feed shared trouble fields that shorten retries to SilentRetry and report lasting
 * trouble through storeTrouble. Dispose cancels running checks and calls through the closing
 * token.
 */
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;

namespace TradingJournal.App.Licensing.Authorization;

/// <summary>
/// The only thing in the app that decides when the next authorization attempt begins.
///
/// Each wake-up reads the runtime store, decides what is due from the record and the
/// clock, acts at most a few times and arms a one-shot timer for the next wake-up.
/// RequestReevaluation() wakes the loop now and makes the pending Yes re-evaluation due;
/// the call runs only if the global hour still allows it.
///
/// While the store is in conflict, checks run on a silent retry ladder. While
/// authorization itself is in trouble — a write failed or stayed uncertain, the store
/// cannot be read, or the registry refused — it retries every 10 s within the first
/// minute; after that it tells the shell once (true), retries at the normal rhythm, and
/// tells it once (false) when authorization works again. Constructing it does nothing
/// until Start().
/// </summary>
internal sealed class AuthorizationScheduler : IDisposable
{
    /// <summary>
    /// At most this many actions (a conflict check, finishing an interrupted attempt, an
    /// authorization call) run per wake-up; past that the pass sleeps the bare rhythm and
    /// the next wake-up goes on.
    /// </summary>
    private const int StepsPerWakeUp = 3;

    /// <summary>
    /// The retry interval while authorization is in trouble but the shell has not been
    /// told yet.
    /// </summary>
    internal static readonly TimeSpan SilentRetry = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the machinery may be troubled before the shell is told. A presenter must
    /// not react to a momentary failure (a write conflict, a short disk problem): the
    /// trouble has to outlast this window.
    /// </summary>
    internal static readonly TimeSpan SilentWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Every round reads this store afresh; the pulse and the finishing of an interrupted attempt
    /// write through it.
    /// </summary>
    private readonly RuntimeStore _store;
    private readonly Func<AttemptKind, string, CancellationToken, Task<AuthorizationOutcome>> _authorize;
    /// <summary>
    /// Asked only about attempts owned by another instance; this instance's own attempt is judged
    /// from _callInFlight instead.
    /// </summary>
    private readonly Func<AttemptOwner, OwnerLiveness> _liveness;
    private readonly AttemptOwner _self;
    /// <summary>
    /// Used only to create timers; wall time comes from _now and elapsed time from _monotonic,
    /// whose values are treated as milliseconds.
    /// </summary>
    private readonly TimeProvider _timers;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<long> _monotonic;
    /// <summary>
    /// Receives every snapshot the loop reads, including conflicting and unreadable ones, after
    /// trouble has been observed on it.
    /// </summary>
    private readonly Action<RuntimeSnapshot> _read;
    private readonly Func<RuntimeSnapshot, CancellationToken, Task<ConflictCheckOutcome>>? _checkConflict;
    private readonly Action<bool>? _storeTrouble;
    /// <summary>
    /// Cancelled once by Dispose; its token goes to every conflict check and authorization call.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Guards _started, _disposed, _waking, _timer and _reevaluationDue, which other threads touch;
    /// the remaining state is changed from the single running pass.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// The only pending timer; each Arm disposes it and puts a new one in its place.
    /// </summary>
    private ITimer? _timer;
    private bool _started;
    private bool _waking;
    private bool _disposed;
    private bool _callInFlight;
    /// <summary>
    /// Monotonic moment of the last pulse that counted as passed; Start seeds it, and
    /// LicenseClock.IsPulseDue measures from it.
    /// </summary>
    private long _lastPulse;

    /// <summary>
    /// The conflict ladder's rung and the monotonic moment before which no further
    /// conflict check runs.
    /// </summary>
    private int _conflictStep;
    /// <summary>
    /// Null means a conflict check may run at once; it is cleared whenever a read finds the store
    /// out of conflict.
    /// </summary>
    private long? _conflictCheckNotBefore;

    /// <summary>
    /// A conflict check resolved without a Yes: one ordinary authorization call is due
    /// once the hour allows it.
    /// </summary>
    private bool _ordinaryCallDue;

    /// <summary>
    /// A write was refused or left uncertain, since when the machinery has been in
    /// trouble, and whether the shell has been told. _laddered marks a pass that ended
    /// on the conflict ladder.
    /// </summary>
    private bool _refusing;
    /// <summary>
    /// Monotonic moment the current trouble began; null while authorization works.
    /// </summary>
    private long? _troubleSince;
    private bool _troubleTold;
    private bool _laddered;

    /// <summary>
    /// Set after a conflict check resolved; a conflict the registry still refuses goes
    /// back onto the ladder. Cleared once the store is no longer in conflict.
    /// </summary>
    private bool _settled;

    /// <summary>
    /// With no checkConflict a conflicting store just sleeps the bare rhythm; with no storeTrouble
    /// the trouble is still tracked but reported to nobody.
    /// </summary>
    public AuthorizationScheduler(
        RuntimeStore store,
        Func<AttemptKind, string, CancellationToken, Task<AuthorizationOutcome>> authorize,
        Func<AttemptOwner, OwnerLiveness> liveness,
        AttemptOwner self,
        TimeProvider timers,
        Func<DateTimeOffset> now,
        Func<long> monotonic,
        Action<RuntimeSnapshot> read,
        Func<RuntimeSnapshot, CancellationToken, Task<ConflictCheckOutcome>>? checkConflict = null,
        Action<bool>? storeTrouble = null)
    {
        _store = store;
        _authorize = authorize;
        _liveness = liveness;
        _self = self;
        _timers = timers;
        _now = now;
        _monotonic = monotonic;
        _read = read;
        _checkConflict = checkConflict;
        _storeTrouble = storeTrouble;
    }

    /// <summary>
    /// Arms the first timer: about now, on the monotonic origin of the bounded pulse.
    /// </summary>
    public void Start()
    {
        // Seeded before the first pass, so the first pulse is measured from Start's moment.
        _lastPulse = _monotonic();
        lock (_sync)
        {
            _started = true;
        }
        // Arm returns without a timer until _started is true, so the flag must be set before this
        // call.
        Arm(TimeSpan.Zero);
    }

    /// <summary>
    /// An input arrived (user state change, nonce emptied). Decides again now; the clock
    /// may be flat, so nothing here may assume it has advanced. Cheap and idempotent.
    /// </summary>
    public void Wake() => Arm(TimeSpan.Zero);

    /// <summary>
    /// The Yes result was rewritten while its effect remained unchanged. The pending
    /// re-evaluation is recorded even before the start is armed; the Trial decision
    /// keeps the global hour gate.
    /// </summary>
    public void RequestReevaluation()
    {
        lock (_sync)
        {
            // Before Start, Wake arms nothing, so the flag waits here for the first pass.
            _reevaluationDue = true;
        }
        Wake();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // A second Dispose returns here and cancels nothing twice.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Done under the same lock that Arm checks, so no new timer can be armed after this
            // point.
            _timer?.Dispose();
            _timer = null;
        }

        // Cancelled outside the lock, so callbacks that run on the token do not run while _sync is
        // held.
        _closing.Cancel();
    }

    /// <summary>
    /// The latest delay wins: a pending 30-minute timer replaced by Wake's zero delay fires at
    /// once.
    /// </summary>
    private void Arm(TimeSpan delay)
    {
        lock (_sync)
        {
            if (_disposed || !_started)
            {
                return;
            }
            _timer?.Dispose();
            // Infinite period makes the timer one-shot; the task is discarded because WakeUpAsync
            // catches its own failures and re-arms itself.
            _timer = _timers.CreateTimer(static state => _ = ((AuthorizationScheduler)state!).WakeUpAsync(), this, delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// One wake-up. Pulse; then decide-and-act steps, at most three of them, then sleep.
    /// Reentrancy cannot start more than one of these: the timer is one-shot, re-armed
    /// each time.
    /// </summary>
    internal async Task WakeUpAsync()
    {
        TimeSpan delay;
        lock (_sync)
        {
            // A timer firing while a pass runs returns here without re-arming; the running pass
            // arms the next timer when it ends.
            if (_disposed || _waking)
            {
                return;
            }
            _waking = true;
        }

        try
        {
            // Any failure other than OutOfMemoryException becomes the bare rhythm, so the loop
            // keeps its next timer.
            delay = await DecideAndActAsync();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every path the actions themselves handle; this is the net that keeps the
            // machinery alive against the unexpected.
            delay = LicenseClock.MaxTimerDelay;
        }
        finally
        {
            lock (_sync)
            {
                _waking = false;
            }
        }

        // Armed only after _waking is cleared, so the next timer's pass is not turned away; Arm
        // itself skips this when disposed.
        Arm(delay);
    }

    private async Task<TimeSpan> DecideAndActAsync()
    {
        // Cleared each pass; only the branches that hand back a ladder wait set it, which keeps
        // the ladder's waits from being cut to SilentRetry.
        _laddered = false;
        // While troubled inside the window the delay is capped: a 30-minute next wake-up becomes
        // 10 s at 20 s of trouble, and stays 30 minutes once 60 s have passed.
        var delay = await DecideAndActOnceAsync();

        // While authorization itself is in trouble and the silent window has not passed,
        // every retry comes after SilentRetry at the latest; the conflict ladder keeps
        // its own waits.
        return !_laddered && IsSilentTrouble() && delay > SilentRetry ? SilentRetry : delay;
    }

    /// <summary>
    /// Conflict checks and due actions share one steps counter, so together they never exceed
    /// StepsPerWakeUp in one pass.
    /// </summary>
    private async Task<TimeSpan> DecideAndActOnceAsync()
    {
        // Each round reads the store afresh; in a conflict the check is asked only on a
        // rung of the ladder.
        var steps = 0;
        while (true)
        {
            // Reading, observing and reporting happen before any decision, so the shell and the
            // trouble state see every snapshot, including conflicting and unreadable ones.
            var snapshot = _store.Read();
            ObserveTrouble(snapshot);
            _read(snapshot);

            if (snapshot.State == RuntimeStoreState.Conflict)
            {
                if (_checkConflict is null)
                {
                    // Without a checker there is no ladder; a conflict just waits the bare rhythm
                    // for outside change.
                    return LicenseClock.MaxTimerDelay;
                }

                // Non-null while the current rung's wait has not run out; the pass then sleeps the
                // remainder.
                var wait = ConflictLadderWait();
                if (wait is not null)
                {
                    _laddered = true;
                    return wait.Value;
                }

                // A resolved check that the registry still refuses goes back onto the
                // ladder.
                if (_settled && snapshot.RegistryRefused)
                {
                    _settled = false;
                    _laddered = true;
                    // Moves one rung up, so the next check waits longer.
                    return NextConflictRung();
                }

                // Post-increment compares the old count: counts 0, 1 and 2 let three actions run,
                // and the fourth try returns the bare rhythm.
                if (steps++ == StepsPerWakeUp)
                {
                    return LicenseClock.MaxTimerDelay;
                }

                var checkOutcome = await _checkConflict(snapshot, _closing.Token);
                // Noted before the switch, so a resolved check clears _refusing before the next
                // read observes trouble.
                NoteCheck(checkOutcome);
                switch (checkOutcome)
                {
                    case ConflictCheckOutcome.Resolved:
                        _settled = true;
                        // Reads again; a store still in conflict with the registry refusing goes
                        // back onto the ladder through _settled.
                        continue;
                    case ConflictCheckOutcome.ResolvedWithoutYes:
                        _settled = true;
                        // Picked up by OrdinaryCallAfterConflict once a read finds the store
                        // clean.
                        _ordinaryCallDue = true;
                        continue;
                    case ConflictCheckOutcome.Unanswered:
                    case ConflictCheckOutcome.NotWritten:
                        _laddered = true;
                        // The store stays in conflict; the pass sleeps one rung and a later
                        // wake-up asks again.
                        return NextConflictRung();
                    case ConflictCheckOutcome.Changed:
                        // A competing write changed the store; read the new reality.
                        continue;
                    default:
                        return LicenseClock.MaxTimerDelay;
                }
            }

            // Outside a conflict the ladder starts over.
            _settled = false;
            // The next conflict starts at rung 0 with an immediate check.
            _conflictStep = 0;
            _conflictCheckNotBefore = null;
            // A record is needed to decide anything; an unreadable store has already been counted
            // as trouble by ObserveTrouble.
            if (snapshot.State != RuntimeStoreState.Ready || snapshot.Record is null)
            {
                return LicenseClock.MaxTimerDelay;
            }

            RuntimeRecord record = snapshot.Record;

            DateTimeOffset now;
            try
            {
                // Without wall time nothing can be decided; the pass sleeps the bare rhythm.
                now = _now();
            }
            catch (LicenseTimeUnavailableException)
            {
                return LicenseClock.MaxTimerDelay;
            }

            // A committed pulse changed the file; the next round decides from a fresh read.
            if (!Pulse(now))
            {
                // The schedule decides first, then a conflict's ordinary call may replace None,
                // then a pending re-evaluation has the last word.
                var decision = OrdinaryCallAfterConflict(record, now,
                    AuthorizationSchedule.Decide(record, now, OwnerOf(record)));
                decision = Reevaluation(record, now, decision);
                // Nothing, CallInProgress and WaitAndRecheck all lead to sleep; only these three lead to an action.
                if (decision is not (ScheduleDecision.FinishInterrupted or ScheduleDecision.Counted or ScheduleDecision.Recovery))
                {
                    // Nothing is due: sleep until the next due moment.
                    var reevaluationDelay = ReevaluationPause(record, now);
                    // A re-evaluation waiting for its hour sleeps until that floor rather than the
                    // schedule's next moment; NotNow keeps either from being zero or negative.
                    return NotNow(reevaluationDelay ?? AuthorizationSchedule.NextWakeUp(record, now));
                }

                if (steps++ == StepsPerWakeUp)
                {
                    return LicenseClock.MaxTimerDelay; // the next wake-up goes on
                }

                if (decision == ScheduleDecision.FinishInterrupted)
                {
                    // This instance's own interrupted attempt: end it without success in
                    // the file. Without a written result the pass sleeps; a call is never
                    // made instead.
                    var finished = FinishInterrupted(record.Authorization.Attempt!.AttemptId);
                    // Only a receipt NoteWrite lets through continues; FileFailed,
                    // ProtectFailed or unavailable time end the pass and mark or keep
                    // trouble.
                    if (finished is { } status && NoteWrite(status))
                    {
                        continue;
                    }

                    return LicenseClock.MaxTimerDelay;
                }

                // Counted opens a counted attempt; Recovery and Counted's counterpart, a recovery check,
                // come from every other due decision.
                var kind = decision == ScheduleDecision.Counted
                    ? AttemptKind.Counted
                    : AttemptKind.Recovery;
                // Read before the call because the call rewrites the record and may change the
                // mode.
                var reevaluating = record.Authorization.Mode == AuthorizationMode.EmailGate;
                // Cleared before the call, so a conflict resolved without a Yes yields one call
                // even if that call fails.
                _ordinaryCallDue = false;
                var outcome = await CallAsync(kind, record.TransactionId);
                // A call that wrote nothing starts trouble here, so the later sleep is cut to
                // SilentRetry during the first minute.
                NoteCall(outcome);

                // One re-evaluation per Yes value: the questioned call left its answer, and
                // the Trial decision keeps the hour gate — no answer demands another question.
                if (reevaluating && outcome is not (AuthorizationOutcome.Unverifiable or AuthorizationOutcome.NoFailure))
                {
                    lock (_sync)
                    {
                        // Success, Terminal, NotWritten and Unrecorded clear the request; Unverifiable
                        // and NoFailure leave it due.
                        _reevaluationDue = false;
                    }
                }

                if (outcome is AuthorizationOutcome.NotWritten or AuthorizationOutcome.Unrecorded)
                {
                    // Nothing was written down: wait for the next wake-up or input.
                    break;
                }

                // The call left its result in the file; decide again.
            }
        }

        // Reached only through the break above, after a call that left nothing in the file.
        return LicenseClock.MaxTimerDelay;
    }

    /// <summary>
    /// Notes the store's receipts: a result that could not be written down, or one whose
    /// file commit is uncertain, makes authorization troubled; a committed write clears
    /// the refusal. Other receipts do not.
    /// </summary>
    private bool NoteWrite(RuntimeWriteStatus status)
    {
        // The result means the pass may continue after a finish; FileFailed and
        // ProtectFailed say no.
        switch (status)
        {
            case RuntimeWriteStatus.FileFailed:
            case RuntimeWriteStatus.ProtectFailed:
                _refusing = true;
                // Keeps the earliest moment, so repeated failures do not restart the one-minute
                // window.
                _troubleSince ??= _monotonic();
                return false;
            case RuntimeWriteStatus.Committed:
                // Clears only the refusal; _troubleSince is cleared by the next ObserveTrouble
                // when nothing else keeps the trouble.
                _refusing = false;
                return true;
            default:
                // Other receipts neither start nor end trouble and let the pass go on.
                return true;
        }
    }

    /// <summary>
    /// An authorization call's outcome: one that wrote nothing counts as a failed write;
    /// one that left a result in the file counts as a committed write.
    /// </summary>
    private void NoteCall(AuthorizationOutcome outcome)
    {
        switch (outcome)
        {
            // Counted as FileFailed, so a call that left no result starts trouble the same way.
            case AuthorizationOutcome.NotWritten or AuthorizationOutcome.Unrecorded:
                NoteWrite(RuntimeWriteStatus.FileFailed);
                break;
            case AuthorizationOutcome.Success or AuthorizationOutcome.Terminal or AuthorizationOutcome.Unverifiable or AuthorizationOutcome.NoFailure:
                NoteWrite(RuntimeWriteStatus.Committed);
                break;
        }
    }

    /// <summary>
    /// A resolved conflict check clears the writer's local trouble the same way a
    /// committed write does.
    /// </summary>
    private void NoteCheck(ConflictCheckOutcome outcome)
    {
        // Unanswered, NotWritten and Changed leave the trouble state as it is.
        if (outcome is ConflictCheckOutcome.Resolved or ConflictCheckOutcome.ResolvedWithoutYes)
        {
            NoteWrite(RuntimeWriteStatus.Committed);
        }
    }

    /// <summary>
    /// After a conflict check resolved without a Yes, one ordinary call is due while the
    /// mode is decisive: it replaces a decision of nothing to do once the hour allows it
    /// and no attempt is open. Any other decision is respected; the marker persists until
    /// the call runs or the mode is no longer decisive.
    /// </summary>
    private ScheduleDecision OrdinaryCallAfterConflict(RuntimeRecord record, DateTimeOffset now, ScheduleDecision decision)
    {
        if (!_ordinaryCallDue)
        {
            return decision;
        }

        var mode = record.Authorization.Mode;
        // Outside Scheduled and Recovery the marker is dropped rather than carried forward.
        if (mode is not (AuthorizationMode.Recovery or AuthorizationMode.Scheduled))
        {
            _ordinaryCallDue = false;
            return decision;
        }

        // No floor means the hour is free. With a floor at 10:30 and now at 10:15, the decision
        // stays Nothing and the marker waits; a pass at 10:30 or later gets Recovery.
        var hourFree = record.Authorization.NextAllowedAt is not { } floor || now >= floor;
        return decision == ScheduleDecision.Nothing
               && hourFree
               && record.Authorization.Attempt?.IsOpen != true
            ? ScheduleDecision.Recovery
            : decision;
    }

    /// <summary>
    /// A pending Yes re-evaluation: while the mode is still EmailGate, an open attempt
    /// is handled first as the finalizer decides, otherwise a call is due once the global
    /// hour allows it. In any other mode the request is dropped.
    /// </summary>
    private ScheduleDecision Reevaluation(RuntimeRecord record, DateTimeOffset now, ScheduleDecision decision)
    {
        // Only the flag is read under the lock; the finalizer runs outside it.
        lock (_sync)
        {
            if (!_reevaluationDue)
            {
                return decision;
            }

            if (record.Authorization.Mode != AuthorizationMode.EmailGate)
            {
                _reevaluationDue = false;
                return decision;
            }
        }

        // Finalize means this instance's interrupted attempt must be finished first; CallInProgress
        // means someone else's attempt is still open, so the pass waits.
        var finish = AttemptFinalizer.Decide(record, OwnerOf(record));
        if (finish == FinalizerDecision.Finalize)
        {
            return ScheduleDecision.FinishInterrupted;
        }

        if (finish == FinalizerDecision.CallInProgress)
        {
            return ScheduleDecision.CallInProgress;
        }

        if (finish == FinalizerDecision.WaitAndRecheck)
        {
            return ScheduleDecision.WaitAndRecheck;
        }

        // With no open attempt to handle, the call waits only for the global hour floor.
        return record.Authorization.NextAllowedAt is not { } floor || now >= floor
            ? ScheduleDecision.Recovery
            : decision;
    }

    /// <summary>
    /// The sleep given to a pending re-evaluation that waits for its hour: until the
    /// floor, as LicenseClock times it. Null when nothing of the kind waits.
    /// </summary>
    private TimeSpan? ReevaluationPause(RuntimeRecord record, DateTimeOffset now)
    {
        // Null here lets the schedule's own next wake-up decide the sleep.
        lock (_sync)
        {
            if (!_reevaluationDue)
            {
                return null;
            }
        }

        var authorization = record.Authorization;
        // Only an EmailGate whose floor still lies ahead gets a pause; an already-passed floor
        // would have made a call due.
        if (authorization is not { Mode: AuthorizationMode.EmailGate }
            || authorization.NextAllowedAt is not { } floor
            || now >= floor)
        {
            return null;
        }

        // The delay until the floor, as LicenseClock computes it.
        return LicenseClock.TimerDelay(now, floor, null);
    }

    /// <summary>
    /// The conflict ladder's remaining wait, or null when the next check may run now.
    /// </summary>
    private TimeSpan? ConflictLadderWait()
    {
        if (_conflictCheckNotBefore is not { } next)
        {
            return null;
        }

        // Milliseconds on the monotonic clock: a not-before of 6000 read at 4500 gives a 1.5 s
        // wait, and at 6000 or later null.
        var remaining = next - _monotonic();
        return remaining <= 0 ? null : TimeSpan.FromMilliseconds(remaining);
    }

    private TimeSpan NextConflictRung()
    {
        // The rung index is capped at 5, so from the sixth unresolved check on every wait stays at
        // RecoveryDelay(5).
        var rung = AttemptFinalizer.RecoveryDelay(_conflictStep);
        _conflictStep = Math.Min(_conflictStep + 1, 5);
        // The wait is truncated to whole milliseconds and stored as a monotonic deadline that
        // ConflictLadderWait compares against.
        _conflictCheckNotBefore = _monotonic() + (long)rung.TotalMilliseconds;
        return rung;
    }

    /// <summary>
    /// Maps a wait to an arm delay. A non-positive wait is a contract slip in the machine
    /// or its adapter; the bare rhythm stands in, never a busy loop.
    /// </summary>
    private static TimeSpan NotNow(TimeSpan delay) =>
        delay > TimeSpan.Zero ? delay : LicenseClock.MaxTimerDelay;

    /// <summary>
    /// Runs an authorization call; while it runs, this instance's own open attempt counts
    /// as alive.
    /// </summary>
    private async Task<AuthorizationOutcome> CallAsync(AttemptKind kind, string transactionId)
    {
        // Read by OwnerOf; the flag is reset in finally, so a thrown or cancelled call leaves the
        // attempt interrupted, not alive.
        _callInFlight = true;
        try
        {
            return await _authorize(kind, transactionId, _closing.Token);
        }
        finally
        {
            _callInFlight = false;
        }
    }

    /// <summary>
    /// Liveness of the file's open attempt: nothing open is called Dead; a foreign owner
    /// is asked about; this instance's own attempt that is no longer in its call is
    /// interrupted, not held by someone else.
    /// </summary>
    private OwnerLiveness OwnerOf(RuntimeRecord record)
    {
        var attempt = record.Authorization.Attempt;
        if (attempt is not { IsOpen: true })
        {
            // With nothing open there is no owner whose liveness could matter.
            return OwnerLiveness.Dead;
        }

        if (!(attempt.Owner == _self))
        {
            return _liveness(attempt.Owner);
        }

        // Outside its call this instance's own open attempt is counted Dead, which lets the
        // finalizer treat it as interrupted.
        return _callInFlight ? OwnerLiveness.Alive : OwnerLiveness.Dead;
    }

    /// <summary>
    /// Ends this instance's own interrupted attempt without success in the file, as long
    /// as that same attempt is still open. Returns the write's status, or null when the
    /// time was unavailable.
    /// </summary>
    private RuntimeWriteStatus? FinishInterrupted(string attemptId)
    {
        DateTimeOffset now;
        try
        {
            // Read before the transaction, so a missing time stops here and never reaches the
            // store callback.
            now = _now();
        }
        catch (LicenseTimeUnavailableException)
        {
            return null;
        }

        var timeUnavailable = false;
        // The callback decides on the store's current snapshot, which may differ from the one the
        // pass used.
        var result = _store.Execute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready || snapshot.Record is not { } record)
            {
                return null;
            }

            // The ordinal identifier match leaves alone an attempt opened after the pass decided.
            if (record.Authorization?.Attempt is not { IsOpen: true } attempt
                || !string.Equals(attempt.AttemptId, attemptId, StringComparison.Ordinal))
            {
                // Already finished or a new attempt is open: nothing to do now.
                return null;
            }

            // A null here means time was unavailable inside the classifier; the flag set below is
            // read after Execute returns.
            var finished = AttemptClassifier.EndWithoutSuccess(record, now);
            if (finished is null)
            {
                timeUnavailable = true;
                return null;
            }

            return new RuntimeWrite(RuntimeWriteKind.Next, InModeOf(record, finished), null);
        });

        // Unavailable time is reported as null, so the pass sleeps instead of continuing.
        return timeUnavailable ? null : result.Status;
    }

    /// <summary>
    /// For a pending re-evaluation behind an email gate the finished record keeps the mode it
    /// had; otherwise the finished record stands as it is.
    /// </summary>
    private static RuntimeRecord InModeOf(RuntimeRecord record, RuntimeRecord finished)
    {
        var mode = record.Authorization.Mode;
        // Other modes keep whatever mode EndWithoutSuccess produced.
        if (mode is not AuthorizationMode.EmailGate)
        {
            return finished;
        }

        return finished with
        {
            Authorization = finished.Authorization with { Mode = record.Authorization.Mode },
        };
    }

    /// <summary>
    /// When a pulse is due, raises the file's high-water mark to now. The pulse counts as
    /// passed when the file committed the raise, or when the file's high-water already
    /// stands at or beyond now; otherwise it is retried at the next wake-up. Returns
    /// whether the file was committed.
    /// </summary>
    private bool Pulse(DateTimeOffset now)
    {
        // Sampled once, used both to test due-ness and as the new _lastPulse.
        var pulseMonotonic = _monotonic();
        if (!LicenseClock.IsPulseDue(_lastPulse, pulseMonotonic))
        {
            return false;
        }

        RuntimeTransaction pulsed = _store.Execute(snapshot =>
        {
            // A pulse needs a settled store with a record; otherwise nothing is written and the
            // raise is retried later.
            if (!snapshot.IsSettled || snapshot.Record is not { } record)
            {
                return null;
            }

            // Only a mark that actually rises is written.
            if (record.Time.HighWater is { } highWater && highWater >= now)
            {
                return null;
            }

            // RaiseHighWater computes the new mark from the old one and now.
            return new RuntimeWrite(RuntimeWriteKind.Next, record with
            {
                Time = record.Time with { HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, now) },
            }, null);
        });

        // Passed and committed differ: a mark already ahead counts as passed, so _lastPulse
        // advances, but Pulse still returns false and the pass decides on its current read.
        var passed = pulsed.FileCommitted;
        if (!passed)
        {
            // The file's high-water may already stand at or beyond this moment; then
            // there is nothing to raise and retrying would not help.
            var highWater = pulsed.Snapshot.Record?.Time.HighWater;
            passed = highWater is { } mark && mark >= now;
        }

        if (passed)
        {
            _lastPulse = pulseMonotonic;
        }

        // A failed or uncertain pulse write starts trouble even though the pass goes on deciding.
        NoteWrite(pulsed.Status);
        return pulsed.FileCommitted;
    }

    /// <summary>
    /// Guarded by _sync because RequestReevaluation sets it from any thread.
    /// </summary>
    private bool _reevaluationDue;

    /// <summary>
    /// With trouble since 0, a read at 59,999 ms is still silent and one at 60,000 ms is not.
    /// </summary>
    private bool IsSilentTrouble() =>
        _troubleSince is { } since && _monotonic() - since < (long)SilentWindow.TotalMilliseconds;

    /// <summary>
    /// Tells the shell about the machinery's trouble only when the trouble outlasts the
    /// window, and about its end — and only on a change of the answer, so a state that
    /// switches off and back on inside the window never reaches the outside. A store that
    /// cannot be read at all counts as trouble from the first refused read.
    /// </summary>
    private void ObserveTrouble(RuntimeSnapshot snapshot)
    {
        // All three must hold to end trouble: a readable store, no refused write and no registry
        // refusal.
        if (snapshot.State != RuntimeStoreState.Unavailable && !_refusing && !snapshot.RegistryRefused)
        {
            _troubleSince = null;
            TellTrouble(false);
        }
        else
        {
            var now = _monotonic();
            // Keeps the first moment; an unreadable store starts trouble on its first read.
            var since = _troubleSince ??= now;
            // Trouble since 0 observed at 61,000 ms sends true once; later reads send nothing
            // until the trouble ends.
            TellTrouble(now - since >= (long)SilentWindow.TotalMilliseconds);
        }
    }

    private void TellTrouble(bool outlasted)
    {
        // Only a changed answer reaches the shell, so trouble that ends within the minute is never
        // reported.
        if (outlasted != _troubleTold)
        {
            _troubleTold = outlasted;
            _storeTrouble?.Invoke(outlasted);
        }
    }
}
