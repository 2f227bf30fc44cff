/*
 * Decides this install's license status from the local store. It builds a tamper-resistant clock
 * from the stored record, the build date and disk timestamps, derives a first status, and wires
 * authorization, activation and conflict coordinators and a scheduler over separate transports
 * that share one handler. The scheduler hands every snapshot it reads to Follow. Follow moves the
 * clock forward, notices new rejections and pending revocations, and raises StatusChanged,
 * TerminalAnswerRead and the email-procedure calls. Nothing runs until Start. EnterSunset and
 * Dispose both cancel the shared closing token and dispose the scheduler. Clock access and the
 * first setting of the sunset flag go through _sync.
 */
using TradingJournal.App.Licensing.Activation;
using TradingJournal.App.Licensing.Authorization;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;
using RuntimeAuthorization = TradingJournal.Core.Licensing.Runtime.RuntimeAuthorization;
using PureAuthorizationMode = TradingJournal.Core.Licensing.Runtime.AuthorizationMode;

namespace TradingJournal.App.Licensing;

/// <summary>
/// The license runtime: the scheduler's store, server time corroborated on the wire, and the
/// verdict every door reads.
/// </summary>
/// <remarks>
/// <para><b>Nothing is started until <see cref="Start"/></b>, so a constructed runtime spawns no
/// loop a test must then stop.</para>
/// <para><b>Server time is asked for in the background.</b> When configured to, the runtime reads
/// the server's time once on its first start; nothing waits on it. Elsewhere the clock's bounds
/// are the defence.</para>
/// </remarks>
internal sealed class LicensingRuntime : IDisposable
{
    private readonly LicensingTrust _trust;
    private readonly LicensingTransport _authorizationTransport;
    private readonly LicensingTransport _activationTransport;
    /// <summary>
    /// Null unless the constructor was asked to request server time; Start uses it to decide
    /// whether to ask, and Dispose disposes it only when present.
    /// </summary>
    private readonly LicensingTransport? _timeTransport;
    private readonly RuntimeStore _store;
    private readonly AuthorizationScheduler _scheduler;
    private readonly LicenseClock _clock;
    /// <summary>
    /// May return null; every reading is passed to the clock, which decides whether to believe it.
    /// </summary>
    private readonly Func<DateTimeOffset?> _systemClock;
    /// <summary>
    /// Read together with the system clock on every Now call, so the clock can measure elapsed time
    /// independently of the wall clock.
    /// </summary>
    private readonly Func<long> _monotonic;
    private readonly IActiveClock _activeClock;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;
    private readonly IEmailProcedurePoint _emailProcedure;
    private readonly EmailProcedureHost _emailHost;
    /// <summary>
    /// Cancelled by both EnterSunset and Dispose; its token ends the background server-time request
    /// and is handed to the activation gate.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Guards every use of _clock, since the server-time task, the scheduler's Follow and interface
    /// calls can reach it concurrently; also makes EnterSunset run its body once.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Last LastSuccessAttemptId seen; FollowTime treats a change as a correction to apply to the
    /// clock.
    /// </summary>
    private string? _lastSuccess;
    /// <summary>
    /// Last high water read from a record; used as the floor for server time when no active record
    /// is available in the store transaction.
    /// </summary>
    private DateTimeOffset? _highWater;
    /// <summary>
    /// Id of the rejected attempt already reported, so re-reading the same rejection does not count
    /// as a new answer.
    /// </summary>
    private string? _lastTerminal;
    /// <summary>
    /// Latest record Follow saw; Start reads its email gate and origin.
    /// </summary>
    private RuntimeRecord? _record;
    /// <summary>
    /// Set by the scheduler's callback and read by the next Derive, where it overrides every store
    /// state with a support verdict.
    /// </summary>
    private bool _storeUnreadable;
    private bool _started;
    /// <summary>
    /// Transaction id raised by the email host and consumed at most once by RevocationToTell;
    /// accessed only through Volatile and Interlocked.
    /// </summary>
    private string? _revocationToTell;
    private bool _sunset;

    public LicensingRuntime(
        LicensingConfiguration configuration,
        RuntimeStore store,
        HttpMessageHandler handler,
        IActiveClock activeClock,
        Func<TimeSpan, CancellationToken, Task> pause,
        ProcessLiveness liveness,
        AttemptOwner self,
        DateTimeOffset buildDate,
        Func<DateTimeOffset?> systemClock,
        Func<long> monotonic,
        TimeProvider timers,
        Func<string> computerName,
        IEmailProcedurePoint? emailProcedure = null,
        IReadOnlyList<string>? witnessPaths = null,
        Func<DateTimeOffset?>? journalStamp = null,
        bool askServerTime = false)
    {
        // Only these two are checked; the remaining arguments are stored or passed on as given.
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(store);

        _trust = configuration.Trust;
        _store = store;
        _systemClock = systemClock;
        _monotonic = monotonic;
        _activeClock = activeClock;
        _pause = pause;
        _emailProcedure = emailProcedure ?? NoEmailProcedure.Instance;

        // Gathered before the store is read so disk evidence can raise the clock's starting base
        // below.
        IReadOnlyList<TimeEvidence> witnesses = Witnesses(witnessPaths, journalStamp);

        // The clock's starting base is the high-water, the build date, and whatever this
        // computer's own disks rule out.
        var snapshot = store.Read();
        RuntimeRecord? record = snapshot.Record;
        // A missing record or anchor gives bounds from the build date alone.
        var bounds = new LicenseTimeBounds(buildDate, record?.Time.ServerAnchor?.ServerTime);
        // The current monotonic reading is the clock's reference point, so later Now calls measure
        // elapsed time from construction.
        _clock = new LicenseClock(
            bounds,
            LicenseClock.StartingBase(bounds, record?.Time.HighWater, witnesses),
            monotonic());

        // Seeding these from the record on disk means the first Follow sees no change: a rejection
        // already stored at startup is not reported as a new answer, and an existing last success
        // is not treated as a correction.
        _lastSuccess = record?.Authorization.LastSuccessAttemptId;
        _highWater = record?.Time.HighWater;
        _lastTerminal = TerminalAttemptOf(record);
        _record = record;
        // Derive needs _clock, _trust and _storeUnreadable, all set by now. If time is unavailable
        // here, Status is still unset, so the fallback in Derive yields Unknown.
        Status = Derive(snapshot);

        // Each role gets its own transport over the same base address and handler; Dispose
        // releases each one.
        _authorizationTransport = new LicensingTransport(configuration.BaseAddress, handler);
        _activationTransport = new LicensingTransport(configuration.BaseAddress, handler);
        // Only the runtime built by ForCurrentUser asks by default; tests pass false and get no
        // server-time traffic.
        _timeTransport = askServerTime
            ? new LicensingTransport(configuration.BaseAddress, handler)
            : null;

        // The coordinator reads time only through Now and ValidSystemClock, so it sees the same
        // clock and lock as this class.
        var coordinator = new AuthorizationCoordinator(
            configuration, store, _authorizationTransport, activeClock, pause,
            () => self, Now, ValidSystemClock);
        // Past the sunset this process reopens nothing: the gate — which every open takes before
        // touching the store — offers the declined result instead.
        ActivationCoordinator? activation = new ActivationCoordinator(
            configuration, store, _activationTransport, activeClock, pause, liveness,
            computerName, Now);
        // The sunset predicate is read live on each open, so EnterSunset takes effect without
        // rebuilding the gate.
        Activation = new SunsetActivationGate(activation, () => _sunset, _closing.Token);
        // The current process is reported alive without consulting liveness; every other owner
        // goes through the liveness check.
        var conflict = new StoreConflictCheck(
            configuration, store, _authorizationTransport, activeClock, pause, Now,
            owner => owner == self ? OwnerLiveness.Alive : liveness.Check(owner));

        // Follow is the scheduler's way back into this class. The last callback records whether an
        // unreadable store has outlasted its tolerance, which Derive then reports.
        _scheduler = new AuthorizationScheduler(
            store,
            (intent, id, token) => coordinator.AuthorizeAsync(intent, id, token),
            liveness.Check,
            self,
            timers,
            Now,
            monotonic,
            Follow,
            (snapshot, token) => conflict.CheckAsync(snapshot, token),
            outlasted => _storeUnreadable = outlasted);

        // Constructed last, once every field its callbacks read is set.
        _emailHost = new EmailProcedureHost(
            store, _trust, Now, _scheduler.RequestReevaluation, TellRevocation, Wake);
    }

    /// <summary>The runtime of the current user's store, with the system's clocks and timers, which
    /// asks the server for its time on its first start.</summary>
    public static LicensingRuntime ForCurrentUser(
        LicensingConfiguration configuration,
        IReadOnlyList<string>? witnessPaths = null,
        Func<DateTimeOffset?>? journalStamp = null,
        IEmailProcedurePoint? emailProcedure = null)
    {
        RuntimeStore store = RuntimeStore.ForCurrentUser();
        // The store's own file paths come first in the witness list, ahead of any the caller adds;
        // this is the only factory that turns on the server-time request.
        return new LicensingRuntime(
            configuration,
            store,
            LicensingTransport.CreateHandler(),
            UnbiasedActiveClock.Instance,
            Task.Delay,
            new ProcessLiveness(null),
            ProcessLiveness.Current(),
            AppInfo.BuildDate,
            () => DateTimeOffset.UtcNow,
            () => Environment.TickCount64,
            TimeProvider.System,
            () => Environment.MachineName,
            emailProcedure,
            [.. store.FilePaths, .. witnessPaths ?? Array.Empty<string>()],
            journalStamp,
            askServerTime: true);
    }

    /// <summary>
    /// Set only by the constructor and by Follow when a re-derived status differs.
    /// </summary>
    public LicenseRuntimeStatus Status { get; private set; }

    /// <summary>
    /// Raised only from Follow, and only when the derived status is unequal to the previous one.
    /// </summary>
    public event Action<LicenseRuntimeStatus>? StatusChanged;

    /// <summary>An answer this install has read for itself: a record whose terminal attempt this
    /// process did not know by then, and a revocation a raised flag announced.</summary>
    /// <remarks>Only the interface reads a flag the store still holds.</remarks>
    public event Action<LicenseRuntimeStatus>? TerminalAnswerRead;

    /// <summary>Where activation runs: the one attempt that may change the store of this install,
    /// and which this install's intent record brackets while it runs (§6.2).</summary>
    public SunsetActivationGate Activation { get; }

    /// <summary>The platform's email procedure, held so the interface can open its route and
    /// offer a retry (§6.5). Procedures keep their two failures apart — a question that was
    /// answered is told; one that never was stays the caller's question.</summary>
    public IEmailProcedurePoint EmailProcedure => _emailProcedure;

    /// <summary>
    /// The time a server actually said, when the clock's bounds hold one.
    /// </summary>
    public DateTimeOffset? ServerAnchor
    {
        get
        {
            lock (_sync)
            {
                // Read under the lock because AcceptServerTime and FollowTime can change the
                // bounds on another thread.
                return _clock.Bounds.ServerAnchor;
            }
        }
    }

    /// <summary>
    /// Tells the email procedure of this instance, asks the server for its time once if
    /// configured to, then starts the scheduler loop. Does nothing past the sunset.
    /// </summary>
    public void Start()
    {
        // After EnterSunset, Start neither restarts the scheduler nor tells the email procedure
        // anything.
        if (_sunset)
        {
            return;
        }

        // Plain flag, not locked; it only separates the first Start from later ones.
        bool first = !_started;
        _started = true;

        // The email procedure learns of this instance once (§6.5): at this point the scheduler's
        // first look has not yet succeeded, so the gate reads uncleared while the check runs.
        if (first)
        {
            _emailProcedure.OnStartup(_emailHost);
        }

        // A store whose gate is already on carries an email case; that truth precedes any
        // network answer, so reading it does not wait on the scheduler's first look — the
        // platform that holds the license's email already knows this machine is gated, and
        // the procedure's question must not be one the platform still owes an answer to.
        if (Status.State == LicenseRuntimeState.EmailGate
            && _record?.EmailGate is { } gate)
        {
            // Runs on every Start, not only the first, whenever the derived status and the last
            // seen record both show a gate; the origin comes from the record's mode.
            _emailProcedure.Required(OriginOf(_record), gate);
        }

        if (first)
        {
            var transport = _timeTransport;
            if (transport is not null)
            {
                // Fire-and-forget: the task catches its own errors, and cancelling _closing ends
                // it.
                _ = AskServerTimeAsync(transport, _closing.Token);
            }
        }

        // Started last, so the email procedure has already been told of this instance before the
        // scheduler's first Follow can arrive.
        _scheduler.Start();
    }

    /// <summary>Wakes the concurrent poll — a door closing, or the commit just made being one of
    /// several processes'. Ignored past the sunset.</summary>
    public void Wake()
    {
        // Past the sunset the scheduler is disposed, so waking it is skipped.
        if (!_sunset)
        {
            _scheduler.Wake();
        }
    }

    /// <summary>Whether this process has entered the sunset.</summary>
    public bool IsSunset => _sunset;

    /// <summary>
    /// Stops this process reopening anything — the online routes answer <c>sunsetDeclined</c>
    /// and the attempt's loops end — while every read and every local action stays as it was. A
    /// cancelled attempt keeps its record as residue, exactly as a crash at the same point
    /// leaves one (§4.8, §13.1).
    /// </summary>
    public void EnterSunset()
    {
        // The lock lets only the first caller set the flag and go on to cancel and dispose.
        lock (_sync)
        {
            if (_sunset)
            {
                return;
            }

            _sunset = true;
        }

        // Cancelling first ends the server-time request and any gated activation before the
        // scheduler loop is torn down.
        _closing.Cancel();
        _scheduler.Dispose();
    }

    /// <summary>The receipt this install's record holds, proven the way the verdict proves it,
    /// with the identifiers it bound — <c>nulls</c> when no valid active record exists. Endorse
    /// and decline re-defend and restate this receipt: re-reading the record instead would run
    /// the machine's case on a license it never offered.</summary>
    public (VerifiedReceipt? Receipt, string? LicenseId, string? ActivationId) ReceiptOnRecord()
    {
        // Reads the store afresh instead of using _record, so the answer reflects the disk at the
        // moment of the call.
        var snapshot = _store.Read();
        RuntimeRecord? record = snapshot.Record;
        if (record is not null)
        {
            // The ids come from the record's subject as stored; the receipt is null when absent or
            // when Check rejects it under this trust.
            return (record.Receipt?.Check(_trust), record.Subject.LicenseId, record.Subject.ActivationId);
        }

        // A reconciled conflict keeps the receipt in whichever copy survives it, and only that
        // copy's inactivity — no attempt, the intent strictly ahead of the record — separates a
        // cancelled activation from a delivered license. File copy first; a purged ancestry the
        // registry copy still holds lets the registry copy confirm, and both must agree.
        RuntimeCopies? copies = snapshot.State == RuntimeStoreState.Conflict ? snapshot.Copies : null;
        // Any state that has no record and is not Conflict gives no receipt.
        if (copies is null)
        {
            return (null, null, null);
        }

        var proven = new List<VerifiedReceipt>();
        // Order matters: when both copies prove a receipt, the file copy's is the one returned.
        foreach (RuntimePlace place in new[] { RuntimePlace.File, RuntimePlace.Registry })
        {
            RuntimeRecord? candidate = RuntimeRecordSet.ReadAs(copies, place)?.Record;
            // A copy counts only if its receipt verifies and names the same license and activation
            // ids as that copy's subject.
            if (candidate?.Receipt?.Check(_trust) is { } receipt
                && string.Equals(candidate.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
                && string.Equals(candidate.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal))
            {
                proven.Add(receipt);
            }
        }

        // Example: clean proves L1/A1 and corrupt proves L1/A2, so they disagree and nulls are
        // returned; if only the corrupt copy proves L1/A1, that receipt is returned.
        if (proven.Count == 0 || proven.Any(receipt =>
                !string.Equals(receipt.LicenseId, proven[0].LicenseId, StringComparison.Ordinal)
                || !string.Equals(receipt.ActivationId, proven[0].ActivationId, StringComparison.Ordinal)))
        {
            return (null, null, null);
        }

        return (proven[0], proven[0].LicenseId, proven[0].ActivationId);
    }

    /// <summary>
    /// The local guarantee of the closed activation window: the intent cancelled, one closed
    /// write and no further disk I/O (§6.2). Returns whether that write committed.
    /// </summary>
    public bool CloseActivationAbsent() => LetActivationGo(PureAuthorizationMode.ActivationAbsent);

    /// <summary>
    /// The same one write for the revoked window which the user confirmed with the relaunch
    /// box checked (§8.1); an unchecked close changes nothing.
    /// </summary>
    public bool CloseRevoked(bool doNotShowAgain) =>
        doNotShowAgain && LetActivationGo(PureAuthorizationMode.Revoked);

    /// <summary>
    /// Both raw readings are taken inside the lock so they pair with the clock state they are
    /// applied to.
    /// </summary>
    public DateTimeOffset Now() { lock (_sync) { return _clock.Now(_systemClock(), _monotonic()); } }

    public void Dispose()
    {
        // Does not consult the sunset flag, so it also runs after EnterSunset has already
        // cancelled and disposed.
        _closing.Cancel();
        _scheduler.Dispose();
        _authorizationTransport.Dispose();
        _activationTransport.Dispose();
        _timeTransport?.Dispose();
    }

    private async Task AskServerTimeAsync(LicensingTransport transport, CancellationToken token)
    {
        try
        {
            // A fresh call budget for this one request, measured on the active clock.
            var call = new ServerTimeCall(transport, _trust, new CallBudget(_activeClock), _pause, _monotonic);
            VerifiedServerTime? verified = await call.AskAsync(token);
            // Null means no verified answer; the clock is left as it was.
            if (verified is null)
            {
                return;
            }

            AcceptServerTime(verified);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A bad answer is ignored; the clock's bounds remain the defence.
        }
    }

    private void AcceptServerTime(VerifiedServerTime verified)
    {
        // When the trust carries an anchor, it can refuse the verified time and nothing changes.
        TrustedTimeAnchor? ranked = _trust.Anchor;
        if (ranked is not null
            && !ranked.Accept(verified.ServerTime, verified.SentAtMonotonicMs, verified.ReceivedAtMonotonicMs, true))
        {
            return;
        }

        // The clock takes the server time inside the store's transaction, against the active
        // record's high-water; the record then takes the server time too.
        bool accepted = false;
        // Accepting inside the store's transaction orders the clock update against the record's
        // high water as stored, not a possibly stale copy.
        _store.Execute(snapshot =>
        {
            // Only a Ready store contributes a record; any other state falls back to the last
            // high water seen.
            RuntimeRecord? record = snapshot.State == RuntimeStoreState.Ready ? snapshot.Record : null;
            lock (_sync)
            {
                _clock.AcceptServerTime(
                    verified.ServerTime,
                    record is null ? _highWater : record.Time.HighWater,
                    verified.ReceivedAtMonotonicMs);
            }

            // Marks that the callback ran, so the fallback below does not accept the same time
            // twice.
            accepted = true;
            if (record is null)
            {
                // A null write leaves the store untouched.
                return null;
            }

            // Taken after the clock accepted the server time, so the record's stamps come from the
            // corrected clock.
            DateTimeOffset now = Now();
            RuntimeTime updated = ActivationCoordinator.WithServerTime(
                record.Time, verified.ServerTime, now, WirePrimitives.TruncateToMilliseconds(now));
            // Writes only when the server time changed the record's time section.
            return updated == record.Time
                ? null
                : new RuntimeWrite(RuntimeWriteKind.Next, record with { Time = updated });
        });

        // The store never reached the callback: the clock still takes the server time.
        if (!accepted)
        {
            lock (_sync)
            {
                // Covers a store whose Execute never called back; the clock still takes the time
                // against the last high water seen.
                _clock.AcceptServerTime(verified.ServerTime, _highWater, verified.ReceivedAtMonotonicMs);
            }
        }

        // Makes the scheduler re-read the store, so Follow picks up the anchor just written.
        Wake();
    }

    private void Follow(RuntimeSnapshot snapshot)
    {
        // Called by the scheduler with each snapshot it reads; true when this snapshot carries an
        // answer this process had not seen.
        bool answered = false;
        if (snapshot.Record is { } record)
        {
            lock (_sync)
            {
                // Clock state changes only under the lock, like every other clock access.
                FollowTime(record);
            }

            string? terminal = TerminalAttemptOf(record);
            /// <summary>
            /// Example: _lastTerminal "a1" and a record rejecting "a2" counts as answered and
            /// remembers "a2"; reading "a2" again does not.
            /// </summary>
            answered = terminal is not null
                && !string.Equals(terminal, _lastTerminal, StringComparison.Ordinal);
            if (answered)
            {
                _lastTerminal = terminal;
            }

            /// <summary>
            /// A pending revocation matched by this record also counts as an answer.
            /// </summary>
            answered |= RevocationToTell(record);
            /// <summary>
            /// Updated only when the snapshot holds a record, so an absent record leaves the last
            /// one for Start to read.
            /// </summary>
            _record = record;
        }

        LicenseRuntimeStatus refreshed = Derive(snapshot);
        // Status equality decides whether listeners hear anything; an identical re-read stays
        // silent.
        bool changed = refreshed != Status;
        if (changed)
        {
            Status = refreshed;
            StatusChanged?.Invoke(refreshed);
        }

        // The procedure is reported once per arrival: when the gate first appears, or when a new
        // proven answer is read while it is on — the same record restates the gate, and the
        // backstop silence must keep its quiet (§6.5). The recorded origin survives until the
        // unlock removes the gate, so a revocation discovered behind it keeps its authorization case.
        if (refreshed.State == LicenseRuntimeState.EmailGate
            && (changed || answered)
            && snapshot.Record is { EmailGate: { } needle } arrived
            && OriginOf(arrived) == EmailProcedureOrigin.Authorization
            && AuthorizationCase(arrived, needle) is { } authorizationCase)
        {
            // Only marker-mismatch gates are reported here, and only when the record has both a
            // license id and a current marker to build the case from.
            _emailProcedure.OnAuthorizationEmailRequired(authorizationCase);
        }

        if (answered)
        {
            // Raised after StatusChanged, with the same refreshed status.
            TerminalAnswerRead?.Invoke(refreshed);
        }
    }

    /// <summary>The authorization-procedure case of a revocation's email gate, or <c>null</c> for a
    /// marker mismatch — whose marker rests on a mismatch rather than on license truth (§6.5.7).</summary>
    private static AuthorizationEmailCase? AuthorizationCase(RuntimeRecord record, RuntimeEmailGate gate) =>
        record.Subject.LicenseId is { } licenseId && record.Marker.Current is { } marker
            ? new AuthorizationEmailCase(licenseId, gate.SubjectId, marker, gate.Reason, gate.Capability)
            : null;

    /// <summary>Holds a proven revocation's transaction until the scheduler reads it in a record
    /// — which is after the gate is written, so the raise never precedes its circle.</summary>
    private void TellRevocation(string transactionId)
    {
        // A newer id replaces any still pending one; only the latest raise is waited for.
        Volatile.Write(ref _revocationToTell, transactionId);
        // Makes the scheduler re-read the store so Follow can match the id against a record.
        Wake();
    }

    /// <summary>Takes the raised revocation when the record which is now current answers it —
    /// the transaction itself, an idempotent restatement, or a successor whose ancestry carries
    /// it; a later record may unlock while the circle is still up, and the answer stands apart
    /// from the circle's end (§6.5.7).</summary>
    private bool RevocationToTell(RuntimeRecord record)
    {
        string? raised = Volatile.Read(ref _revocationToTell);
        // The record answers the raise when it is that transaction or lists it among its
        // ancestors.
        if (raised is null
            || (!string.Equals(record.TransactionId, raised, StringComparison.Ordinal)
                && !record.AncestorTransactionIds.Contains(raised, StringComparer.Ordinal)))
        {
            return false;
        }

        // The compare-exchange lets exactly one reader clear the id; if TellRevocation stored a
        // different one meanwhile, this returns false and the new id stays pending.
        return Interlocked.CompareExchange(ref _revocationToTell, null, raised) == raised;
    }

    /// <summary>
    /// The comparative witnesses: every accessible store copy and the journal's stamp. Every
    /// source is best effort — an unreadable one contributes nothing and the witnesses already
    /// held carry the base.
    /// </summary>
    /// <remarks>
    /// The journal's stamp is a <b>lower bound only</b> — never an estimate of the time.
    /// </remarks>
    private static IReadOnlyList<TimeEvidence> Witnesses(
        IReadOnlyList<string>? paths,
        Func<DateTimeOffset?>? journalStamp)
    {
        var witnesses = new List<TimeEvidence>();
        if (paths is not null)
        {
            // Unreadable paths yield null and are skipped.
            foreach (DateTimeOffset? instant in DiskClockEvidence.Gather(paths))
            {
                if (instant is { } value)
                {
                    witnesses.Add(new TimeEvidence(TimeWitness.StoreFile, value));
                }
            }
        }

        try
        {
            // The stamp is optional; a throwing delegate is handled by the catch below.
            if (journalStamp?.Invoke() is { } stamp)
            {
                // Passed through LowerBound before becoming evidence, so it can only raise the
                // clock's floor.
                witnesses.Add(new TimeEvidence(TimeWitness.LocalJournal, DiskClockEvidence.LowerBound(stamp)));
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // An unreadable journal stamp is an absent witness.
        }

        return witnesses;
    }

    /// <summary>The terminal attempt a record carries, whose bare id is what a later read of
    /// the same attempt must be told apart by.</summary>
    private static string? TerminalAttemptOf(RuntimeRecord? record) =>
        record?.Authorization.Attempt is { Outcome: AttemptOutcome.Terminal } attempt
            ? attempt.AttemptId
            : null;

    /// <summary>
    /// Whose procedure a gate belongs to: a marker mismatch is the authorization procedure's;
    /// every other gate is activation's.
    /// </summary>
    private static EmailProcedureOrigin OriginOf(RuntimeRecord record) =>
        record.Authorization.Mode == PureAuthorizationMode.EmailGate
            ? EmailProcedureOrigin.Authorization
            : EmailProcedureOrigin.Activation;

    private bool LetActivationGo(PureAuthorizationMode from)
    {
        RuntimeTransaction transaction;
        try
        {
            transaction = _store.Execute(snapshot =>
            {
                // Skips the write unless the store is active, still in the mode the window was
                // opened for, and no attempt is open, so a state that changed since the window
                // opened is left alone.
                if (snapshot.State != RuntimeStoreState.Ready
                    || snapshot.Record is not { } record
                    || record.Authorization.Mode != from
                    || record.Authorization.Attempt is { IsOpen: true })
                {
                    return null;
                }

                return new RuntimeWrite(
                    RuntimeWriteKind.Next,
                    WithoutActivation(record, Now()));
            });
        }
        catch (LicenseTimeUnavailableException)
        {
            // High water unstampable: the live record stays, the verdict stays.
            return false;
        }

        // Not committed (skipped, conflict, fault): the record behind the guard still holds
        // the window; the interface's still-active check tells the two apart.
        if (!transaction.FileCommitted)
        {
            // A skipped write, a conflict and a fault all land here with the same false result.
            return false;
        }

        // Wakes the scheduler so Follow re-derives the status from the committed record.
        Wake();
        return true;
    }

    /// <summary>The record without its activation: no receipt, subject, authorization or email
    /// gate, and its high water raised (§6.2).</summary>
    internal static RuntimeRecord WithoutActivation(RuntimeRecord record, DateTimeOffset now) =>
        record with
        {
            Receipt = null,
            Subject = RuntimeSubject.None,
            Authorization = RuntimeAuthorization.Inactive,
            EmailGate = null,
            Time = record.Time with
            {
                HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, now),
            },
        };

    private void FollowTime(RuntimeRecord record)
    {
        // A stored server anchor is always pushed into the clock's bounds.
        if (record.Time.ServerAnchor is { } anchor)
        {
            _clock.RaiseAnchor(anchor.ServerTime);
        }

        // Compares against the last success seen before overwriting it, so a changed attempt id is
        // seen exactly once.
        bool correction = !string.Equals(record.Authorization.LastSuccessAttemptId, _lastSuccess, StringComparison.Ordinal);
        _lastSuccess = record.Authorization.LastSuccessAttemptId;
        long now = _monotonic();
        DateTimeOffset current;
        // A correction rebases the clock outright, even backwards, and also adopts the record's
        // high water.
        if (correction
            && AuthorizationCoordinator.CorrectedTo(record) is { } corrected)
        {
            _highWater = record.Time.HighWater;
            _clock.Rebase(corrected, now);
            return;
        }

        // Nothing more to do when the record has no high water or the same one as last time.
        if (record.Time.HighWater is not { } stamped || stamped == _highWater)
        {
            return;
        }

        _highWater = stamped;
        // The clock is read without a system reading; if it cannot produce a time, the new high
        // water is only remembered.
        if (!_clock.TryNow(null, now, out current))
        {
            return;
        }

        // Only forward: with the clock at 10:00, a high water of 10:05 rebases it to 10:05, while
        // 09:55 changes nothing.
        if (stamped > current)
        {
            _clock.Rebase(stamped, now);
        }
    }

    /// <summary>The wall clock while it plausibly is the time, and <c>null</c> once a second of
    /// server time stands — after which no reading is believed.</summary>
    private DateTimeOffset? ValidSystemClock()
    {
        lock (_sync)
        {
            // Once the clock is server-timed, no system reading is returned; before that, the
            // bounds filter the reading.
            return _clock.IsServerTimed ? null : _clock.Bounds.AcceptReading(_systemClock());
        }
    }

    /// <summary>The verdict a store reads as. An invalid system clock keeps the store verdict and
    /// adds a clock problem.</summary>
    internal static LicenseRuntimeStatus StatusOf(
        RuntimeSnapshot snapshot,
        LicensingTrust trust,
        DateTimeOffset now,
        bool systemClockValid,
        bool storeUnreadable = false)
    {
        // Static and free of instance state so the verdict can be computed for any snapshot and
        // time.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(trust);

        // An unreadable store outranks every store state. A conflict with at least one candidate
        // under this trust reads as conflicted, with none as corrupted.
        LicenseRuntimeStatus verdict = storeUnreadable
            ? LicenseRuntimeStatus.NeedsSupport(SupportReason.StoreUnreadable)
            : snapshot.State switch
            {
                RuntimeStoreState.Unavailable
                    => LicenseRuntimeStatus.NeedsSupport(SupportReason.InstallationIncomplete),
                RuntimeStoreState.Conflict => LicenseRuntimeStatus.NeedsSupport(
                    RuntimeRecordSet.ConflictCandidates(snapshot.Copies!, trust).Count > 0
                        ? SupportReason.StoreConflicted
                        : SupportReason.StoreCorrupted),
                RuntimeStoreState.Lost => LicenseRuntimeStatus.InstallationIncomplete,
                RuntimeStoreState.Empty => new() { State = LicenseRuntimeState.NoVerifiedReceipt },
                _ => StatusOf(snapshot.Record!, trust, now),
            };

        // An invalid system clock only sets the flag; the state is whatever the store gave.
        return systemClockValid ? verdict : verdict with { HasTimeProblem = true };
    }

    private static LicenseRuntimeStatus StatusOf(RuntimeRecord record, LicensingTrust trust, DateTimeOffset now)
    {
        // These three modes decide the state before the email gate or the receipt is looked at.
        switch (record.Authorization.Mode)
        {
            case PureAuthorizationMode.Revoked:
                return new LicenseRuntimeStatus { State = LicenseRuntimeState.Revoked };
            case PureAuthorizationMode.ActivationAbsent:
                return new LicenseRuntimeStatus { State = LicenseRuntimeState.ActivationAbsent };
            case PureAuthorizationMode.EmailGate:
                return new LicenseRuntimeStatus { State = LicenseRuntimeState.EmailGate };
        }

        // A gated record's mode names the transport's last answer, not its verdict: each trip
        // through the procedure rewrites the field, and a ticket presented but never completed
        // leaves RevocationUnknown behind a gate the license's surface still shows (§6.5.6).
        if (record.EmailGate is not null)
        {
            return new LicenseRuntimeStatus { State = LicenseRuntimeState.EmailGate };
        }

        // Activated needs a verifying receipt whose ids match the subject; a mismatch falls
        // through to the states below.
        if (record.Authorization.Mode is PureAuthorizationMode.Scheduled or PureAuthorizationMode.Recovery
            && record.Receipt?.Check(trust) is { } receipt
            && string.Equals(record.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
            && string.Equals(record.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal))
        {
            // Grace is judged from the failure count and first failure time against the clock's
            // now; when editing is no longer allowed, the state is GraceExpired.
            GraceStatus grace = LicenseGrace.Evaluate(
                new GraceState
                {
                    FailedChecks = record.Authorization.FailureCount,
                    FirstFailureAt = record.Authorization.FirstFailureAt,
                },
                now);
            return new LicenseRuntimeStatus
            {
                State = grace.AllowsEditing ? LicenseRuntimeState.Licensed : LicenseRuntimeState.GraceExhausted,
                Grace = grace,
            };
        }

        // An open intent or an unconfirmed marker without a rotation asks for a license;
        // everything else is basic use.
        if (record.Intent.State == IntentState.Pending
            || record.Marker is { Unconfirmed: true, RotationId: null })
        {
            return new LicenseRuntimeStatus { State = LicenseRuntimeState.ActivationPending };
        }

        return new LicenseRuntimeStatus { State = LicenseRuntimeState.NoVerifiedReceipt };
    }

    /// <summary>Status derivation must be total: a wrong or absent system clock may not surface
    /// as an unhandled exception anywhere a door calls it.</summary>
    private LicenseRuntimeStatus Derive(RuntimeSnapshot snapshot)
    {
        bool valid;
        lock (_sync)
        {
            // Validity is judged under the lock, against the clock state current at this moment.
            valid = _clock.IsSystemClockValid(_systemClock());
        }

        try
        {
            // Now can throw when the clock cannot produce a time; the catch keeps the previous
            // status instead.
            return StatusOf(snapshot, _trust, Now(), valid, _storeUnreadable);
        }
        catch (LicenseTimeUnavailableException)
        {
            // The snapshot is about to be replaced by the scheduler's re-read; the last
            // honest reading is the loudest true one between now and that moment (§4.2).
            return Status ?? new LicenseRuntimeStatus { State = LicenseRuntimeState.Unavailable };
        }
    }
}
