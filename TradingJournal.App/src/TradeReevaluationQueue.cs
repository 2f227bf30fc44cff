/*
 * Runs the follow-up work of a trade save, rescoring discipline and re-applying automatic tags, on
 * a background task, one account job at a time. Enqueue records a job, folding it into a waiting
 * job for the same account, and starts a single Drain task when none is running. Drain takes jobs
 * from the front under a lock, calls Run, and reports each result through the Completed event,
 * passed through the optional post callback. ReevaluationTail says how much of an account's
 * history a job must redo, and Widen combines two of them when jobs merge.
 */
using TradingJournal.Data;

namespace TradingJournal.App;

/// <summary>
/// The part of an account's history a save reaches and that must be recomputed:
/// nothing, the whole account, or everything from a given execution on.
/// </summary>
/// <remarks>
/// <para>This is what <see cref="TradeReevaluationQueue"/> takes per job and folds
/// when jobs for the same account are merged.</para>
/// <para>Built only by the static members, which guarantee the invariant.</para>
/// </remarks>
public readonly record struct ReevaluationTail
{
    /// <summary>
    /// Private so that values come only from None, WholeAccount and From: a whole-account value
    /// never carries a date, and From always does.
    /// </summary>
    private ReevaluationTail(bool wholeAccount, DateTimeOffset? since)
    {
        IsWholeAccount = wholeAccount;
        Since = since;
    }

    /// <summary>Nothing to repair — nothing executed.</summary>
    public static ReevaluationTail None => default;

    /// <summary>
    /// The earliest execution moved, or has not been established. The ledger
    /// walks the whole account.
    /// </summary>
    public static ReevaluationTail WholeAccount => new(wholeAccount: true, since: null);

    /// <summary>Repair from <paramref name="since"/>.</summary>
    public static ReevaluationTail From(DateTimeOffset since) => new(wholeAccount: false, since: since);

    /// <summary>
    /// Whole-account recompute. False means an explicit tail: repair from <see cref="Since"/>.
    /// </summary>
    public bool IsWholeAccount { get; }

    /// <summary>
    /// The earliest execution to recompute from, or <see langword="null"/> when
    /// <see cref="IsWholeAccount"/> or <see cref="IsNone"/>.
    /// </summary>
    public DateTimeOffset? Since { get; }

    /// <summary>Nothing to repair: whole-account is false and no tail is carried.</summary>
    public bool IsNone => !IsWholeAccount && Since is null;

    /// <summary>
    /// The same repair, once both are needed.
    /// </summary>
    /// <remarks>
    /// Whole account absorbs everything. Two tails take the earlier one, which
    /// subsumes the later. Nothing absorbs nothing.
    /// </remarks>
    public ReevaluationTail Widen(ReevaluationTail other)
    {
        // For example, From(10:00) widened with From(09:30) gives From(09:30); None with
        // From(10:00) gives From(10:00); anything widened with WholeAccount gives WholeAccount.
        // Swapping the operands never changes the result.
        if (IsWholeAccount || other.IsWholeAccount)
        {
            return WholeAccount;
        }

        // Whole-account was ruled out above, so this side is None here and the other side is the
        // answer, whatever it is.
        if (Since is not DateTimeOffset since)
        {
            return other;
        }

        if (other.Since is not DateTimeOffset otherSince)
        {
            return this;
        }

        return From(since < otherSince ? since : otherSince);
    }
}

/// <summary>
/// Recomputes trade-save metadata off the UI thread.
/// </summary>
/// <remarks>
/// <para>The save is the user's contract and stops there; derived state — discipline and
/// auto-tags — catches up here, strictly in enqueue order.</para>
/// <para>Whatever is queued for an account when the worker comes round to it is merged into
/// one job: one recompute from the earliest execution any of it affected, one evaluation per
/// trade. Saves made while a job is running merge into the next one.</para>
/// <para>Auto-tags are added idempotently, so re-evaluating a trade an earlier job covered is
/// harmless.</para>
/// </remarks>
public sealed class TradeReevaluationQueue
{
    private readonly DisciplineService _discipline;
    private readonly AutoTagService _autoTags;
    private readonly Action<Action>? _post;
    private readonly bool _inline;
    /// <summary>
    /// Guards _pending, _worker and _draining; every read and write of those three happens inside a
    /// lock on this object.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Jobs in queue order, at most one per account, because Enqueue folds a second job for an
    /// account into the existing entry.
    /// </summary>
    private readonly List<Job> _pending = new();
    /// <summary>
    /// The running Drain task, or a completed task before the first job. _draining is true from the
    /// moment a Drain is started until that Drain finds the list empty.
    /// </summary>
    private Task _worker = Task.CompletedTask;
    private bool _draining;

    public TradeReevaluationQueue(DisciplineService discipline, AutoTagService autoTags, Action<Action>? post = null)
        : this(discipline, autoTags, post, inline: false)
    {
    }

    private TradeReevaluationQueue(DisciplineService discipline, AutoTagService autoTags, Action<Action>? post, bool inline)
    {
        ArgumentNullException.ThrowIfNull(discipline);
        ArgumentNullException.ThrowIfNull(autoTags);

        _discipline = discipline;
        _autoTags = autoTags;
        _post = post;
        _inline = inline;
    }

    /// <summary>
    /// A queue that runs each job synchronously on the caller's thread and reports only failures.
    /// </summary>
    internal static TradeReevaluationQueue Inline(DisciplineService discipline, AutoTagService autoTags)
        => new(discipline, autoTags, post: null, inline: true);

    /// <summary>Fires once per merged job, through the post callback when one was given, with the failure if one occurred.</summary>
    public event Action<int, Exception?>? Completed;

    /// <summary>
    /// Queues a repair for <paramref name="accountId"/>. Jobs run in the order queued; a job
    /// queued behind one for the same account is folded into it rather than run again.
    /// </summary>
    public void Enqueue(int accountId, IReadOnlyCollection<int> tradeIds, ReevaluationTail tail)
    {
        ArgumentNullException.ThrowIfNull(tradeIds);

        // A tail with no trades still ends a repair — deleting the account's last execution
        // leaves nothing to evaluate but reaches every ledger entry that execution created.
        if (tradeIds.Count == 0 && tail.IsNone)
        {
            return;
        }

        // The trade ids are copied into a new set, so later changes to the caller's collection do
        // not reach the job, and duplicate ids collapse.
        var incoming = new Job(accountId, new HashSet<int>(tradeIds), tail);
        // The inline path never touches _pending or the worker, so it takes no lock. A success
        // raises nothing, and a failure is reported at once on this thread.
        if (_inline)
        {
            var failure = Run(incoming);
            if (failure is not null)
            {
                Report(accountId, failure);
            }

            return;
        }

        lock (_gate)
        {
            // The existing entry for the account absorbs the new job and keeps its place in the
            // queue. Once Drain has taken a job out of the list it can no longer be found here, so
            // a save made while that job runs starts a new entry.
            var later = _pending.Find(pending => pending.AccountId == accountId);
            if (later is null)
            {
                _pending.Add(incoming);
            }
            else
            {
                later.TakeIn(incoming);
            }

            // Checked and set under the same lock Drain uses to clear it. A job added just as
            // Drain finds the list empty is therefore either seen by that Drain or starts a new
            // one, never both and never neither.
            if (!_draining)
            {
                _draining = true;
                _worker = Task.Run(Drain);
            }
        }
    }

    /// <summary>Awaits the queue going idle. Tests and shutdown only.</summary>
    internal Task WhenIdleAsync()
    {
        // Returns the current worker while one is draining. Jobs enqueued during that drain are
        // picked up by the same task, so it completes only once the list is empty.
        lock (_gate)
        {
            return _draining ? _worker : Task.CompletedTask;
        }
    }

    private void Drain()
    {
        while (true)
        {
            Job next;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    _draining = false;
                    return;
                }

                // Taken from the front, so jobs run in the order their accounts were first queued.
                next = _pending[0];
                _pending.RemoveAt(0);
            }

            // Run executes outside the lock, so Enqueue never waits for a recompute.
            Exception? failure = Run(next);

            try
            {
                Report(next.AccountId, failure);
            }
            catch (Exception)
            {
                // A reporter failure must not toss the next job out.
            }
        }
    }

    private Exception? Run(Job job)
    {
        try
        {
            // The steps run in a fixed order: discipline before auto-tags, and within each, the
            // named trades before the tail. Since is passed as stored, so it is null for a
            // whole-account tail. An exception in any step skips every step after it.
            if (job.TradeIds.Count > 0)
            {
                _discipline.ReevaluateTrades(job.AccountId, job.TradeIds);
            }

            if (!job.Tail.IsNone)
            {
                _discipline.RecalculateSince(job.AccountId, job.Tail.Since);
            }

            if (job.TradeIds.Count > 0)
            {
                _autoTags.ReevaluateTrades(job.AccountId, job.TradeIds);
            }

            if (!job.Tail.IsNone)
            {
                _autoTags.RecalculateSince(job.AccountId, job.Tail.Since);
            }

            return null;
        }
        catch (Exception exception)
        {
            // Absorbed: the journal is already saved and the user's work has not failed.
            // Run only returns the failure; only Drain and Enqueue's inline path report it.
            return exception;
        }
    }

    private void Report(int accountId, Exception? error)
    {
        // Completed is read once into a local, so a handler removed between the null check and the
        // call cannot cause a null invocation.
        var completed = Completed;
        if (completed is null)
        {
            return;
        }
        // Without a post callback, the handlers run on the calling thread: the Drain task, or the
        // Enqueue caller when inline. With one, the callback decides where and when they run.
        if (_post is null)
        {
            completed(accountId, error);
            return;
        }
        _post(() => completed(accountId, error));
    }

    /// <summary>One account's pending repair.</summary>
    private sealed class Job
    {
        public Job(int accountId, HashSet<int> tradeIds, ReevaluationTail tail)
        {
            AccountId = accountId;
            TradeIds = tradeIds;
            Tail = tail;
        }

        public int AccountId { get; }
        public HashSet<int> TradeIds { get; }
        public ReevaluationTail Tail { get; private set; }

        /// <summary>
        /// The merged job evaluates each trade in either set once, and recomputes from the earliest
        /// point that either job needed.
        /// </summary>
        public void TakeIn(Job later)
        {
            TradeIds.UnionWith(later.TradeIds);
            Tail = Tail.Widen(later.Tail);
        }
    }
}
