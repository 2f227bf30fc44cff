/*
 * The App's one answer to "may the journal be written now". It keeps the trial, the licence
 * status and any sunset, asks Core's JournalAccess for the decision whenever one of them changes,
 * and tells the watching view models when the decision changed, through the post callback (the
 * interface thread in the running program). The trial clock turns a running trial into an ended
 * one at the moment it ends, while the program runs. An edit form takes a permit when it opens;
 * a permit taken while writing was allowed still covers that form's save.
 */
using TradingJournal.App.Resources;
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing;

/// <summary>Whether a journal write may start, and the permits edit forms take.</summary>
public sealed class JournalWriteGate
{
    private readonly object _sync = new();
    private readonly Action<Action> _post;
    /// <summary>Set only for a fixed gate, whose decision nothing changes.</summary>
    private readonly AccessDecision? _fixed;
    /// <summary>Held weakly, so a watching view model is not kept alive by the gate.</summary>
    private readonly List<(WeakReference<object> Target, Action<object> Changed)> _watchers = [];

    private TrialStatus? _trial;
    private LicenseRuntimeStatus _license;
    private SunsetAccess? _sunset;
    private ITimer? _trialClock;

    /// <param name="license">The runtime's status; none is read as unavailable, so the trial decides.</param>
    /// <param name="post">Runs a change notice where the watchers live; at once when null.</param>
    public JournalWriteGate(TrialStatus? trial, LicenseRuntimeStatus? license, Action<Action>? post)
    {
        _trial = trial;
        _license = license ?? LicenseRuntimeStatus.Unavailable;
        _post = post ?? (static action => action());
        Decision = Decide();
    }

    private JournalWriteGate(AccessDecision decision)
    {
        _fixed = decision;
        _license = LicenseRuntimeStatus.Unavailable;
        _post = static action => action();
        Decision = decision;
    }

    /// <summary>A gate that always answers the same, for pages built without the program's gate.</summary>
    public static JournalWriteGate Fixed(bool canWrite) => new(new AccessDecision(canWrite, AccessReason.Trial));

    /// <summary>The current decision and what decided it.</summary>
    public AccessDecision Decision { get; private set; }

    public bool CanStartWrite => Decision.CanStartWrite;

    /// <summary>Why writes are refused, or null while they are allowed.</summary>
    public string? RefusalText => CanStartWrite
        ? null
        : Decision.Reason == AccessReason.Trial ? Strings.TrialEnded : Strings.LicenceGraceExhausted;

    /// <summary>Null when a write may start; otherwise the refusal.</summary>
    public string? CheckWrite() => RefusalText;

    /// <summary>Calls <paramref name="changed"/> with <paramref name="target"/> whenever the decision changes.</summary>
    public void Watch<T>(T target, Action<T> changed) where T : class
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(changed);
        lock (_sync)
        {
            _watchers.Add((new WeakReference<object>(target), watched => changed((T)watched)));
        }
    }

    /// <summary>A permit for one form and record, or null when writes are refused now.</summary>
    public OpenEditPermit? TryOpenPermit(EditFormKind kind, int? subjectId = null) =>
        CanStartWrite ? new OpenEditPermit(this, kind, subjectId) : null;

    /// <summary>Whether the permit is this gate's, still open, and for this form and record.</summary>
    public bool CanCommit(OpenEditPermit? permit, EditFormKind kind, int? subjectId = null) =>
        permit is not null && permit.Covers(this, kind, subjectId);

    /// <summary>Spends a permit once its save went through.</summary>
    public static void Consume(OpenEditPermit? permit) => permit?.Consume();

    /// <summary>Releases a permit whose form closed without a save.</summary>
    public static void Discard(OpenEditPermit? permit) => permit?.Discard();

    public void UpdateLicense(LicenseRuntimeStatus license)
    {
        ArgumentNullException.ThrowIfNull(license);
        Change(() => _license = license);
    }

    public void UpdateTrial(TrialStatus trial)
    {
        ArgumentNullException.ThrowIfNull(trial);
        Change(() => _trial = trial);
    }

    public void UpdateSunset(SunsetAccess sunset)
    {
        ArgumentNullException.ThrowIfNull(sunset);
        Change(() => _sunset = sunset);
    }

    /// <summary>
    /// Ends the running trial in the gate when its last day is over, timed on <paramref name="time"/>.
    /// A trial already ended, or none, needs no clock.
    /// </summary>
    public void StartTrialClock(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        TrialStatus? trial;
        lock (_sync)
        {
            _trialClock?.Dispose();
            _trialClock = null;
            trial = _trial;
        }

        if (trial is not { IsExpired: false }) { return; }
        var due = trial.StartedAt.AddDays(TrialPeriod.Length) - time.GetUtcNow();
        if (due <= TimeSpan.Zero)
        {
            UpdateTrial(TrialPeriod.Evaluate(trial.StartedAt, time.GetUtcNow(), alreadyWarned: true));
            return;
        }

        var clock = time.CreateTimer(_ => _post(() => UpdateTrial(TrialPeriod.Evaluate(trial.StartedAt, time.GetUtcNow(), alreadyWarned: true))),
            null, due, Timeout.InfiniteTimeSpan);
        lock (_sync)
        {
            _trialClock = clock;
        }
    }

    private AccessDecision Decide() => _fixed ?? JournalAccess.Decide(_license, _trial, _sunset);

    // The decision is taken afresh after every change; watchers hear only of a different one.
    private void Change(Action change)
    {
        List<(WeakReference<object> Target, Action<object> Changed)> watchers;
        lock (_sync)
        {
            if (_fixed is not null) { return; }
            change();
            var decision = Decide();
            if (decision == Decision) { return; }
            Decision = decision;
            _watchers.RemoveAll(watcher => !watcher.Target.TryGetTarget(out _));
            watchers = [.. _watchers];
        }

        _post(() =>
        {
            foreach (var (target, changed) in watchers)
            {
                if (target.TryGetTarget(out var watched)) { changed(watched); }
            }
        });
    }
}
