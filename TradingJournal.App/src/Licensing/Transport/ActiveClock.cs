/*
 * The clock licensing calls are timed on. It counts only time the machine is running, never
 * moves back, and is untouched by changes to the wall clock.
 */
using System.Diagnostics;

namespace TradingJournal.App.Licensing.Transport;

/// <summary>Active time in milliseconds from an arbitrary start.</summary>
internal interface IActiveClock
{
    /// <summary>The current reading, or null when the clock cannot be read.</summary>
    long? Read();
}

/// <summary>The process's monotonic high-resolution clock, which does not count suspended time.</summary>
internal sealed class UnbiasedActiveClock : IActiveClock
{
    public static UnbiasedActiveClock Instance { get; } = new();

    private UnbiasedActiveClock()
    {
    }

    public long? Read() => (long)Stopwatch.GetElapsedTime(0).TotalMilliseconds;
}
