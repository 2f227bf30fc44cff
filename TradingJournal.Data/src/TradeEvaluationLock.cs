/*
 * Serializes callers on one static Monitor gate, which is released by disposing the returned
 * Holder.
 */
namespace TradingJournal.Data;

// Process-wide lock that serializes discipline evaluation.
internal static class TradeEvaluationLock
{
    private static readonly object Gate = new();

    // Optional hook invoked when the lock is already held by another caller.
    internal static Action? Contended { get; set; }

    internal static Holder Enter()
    {
        // Contended fires only when another thread holds the gate; the owning thread re-enters
        // without waiting.
        if (!Monitor.TryEnter(Gate))
        {
            // Waits indefinitely for the current holder to release.
            Contended?.Invoke();
            Monitor.Enter(Gate);
        }

        return new Holder();
    }

    internal readonly struct Holder : IDisposable
    {
        public void Dispose() => Monitor.Exit(Gate);
    }
}
