/*
 * The one lock every store operation of every process of this user takes: a named mutex. A
 * mutex left by a process that died is taken over, and a mutex held elsewhere past the wait is
 * reported as not held, in which case the store reads and writes nothing.
 */
namespace TradingJournal.App.Licensing.Runtime;

/// <summary>How the mutex was, or was not, taken.</summary>
internal enum MutexAcquisition
{
    Acquired,
    /// <summary>Taken over from a process that ended while holding it.</summary>
    Abandoned,
    /// <summary>Held elsewhere for longer than the wait.</summary>
    TimedOut,
}

/// <summary>The store's cross-process lock.</summary>
internal sealed class RuntimeMutex
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly string _name;

    public RuntimeMutex(string name) => _name = name;

    /// <summary>The current user's mutex name.</summary>
    public static string ForCurrentUser() => "Local\\Selbeno.Proof.Runtime." + Environment.UserName;

    /// <summary>Takes the mutex on this thread; disposing the result releases it.</summary>
    public Held Acquire()
    {
        var mutex = new Mutex(false, _name);
        try
        {
            return mutex.WaitOne(Wait)
                ? new Held(mutex, MutexAcquisition.Acquired)
                : Dispose(mutex, MutexAcquisition.TimedOut);
        }
        catch (AbandonedMutexException)
        {
            return new Held(mutex, MutexAcquisition.Abandoned);
        }
    }

    private static Held Dispose(Mutex mutex, MutexAcquisition acquisition)
    {
        mutex.Dispose();
        return new Held(null, acquisition);
    }

    /// <summary>One holding of the mutex.</summary>
    internal sealed class Held : IDisposable
    {
        private Mutex? _mutex;

        internal Held(Mutex? mutex, MutexAcquisition acquisition)
        {
            _mutex = mutex;
            Acquisition = acquisition;
        }

        public MutexAcquisition Acquisition { get; }

        public bool IsHeld => _mutex is not null;

        public void Dispose()
        {
            if (_mutex is { } mutex)
            {
                _mutex = null;
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }
    }
}
