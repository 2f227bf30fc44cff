/*
 * Bounds one licensing operation on the active clock: a whole budget of active time, a timeout
 * for each attempt inside it, and a short ladder of pauses between attempts. An attempt's answer
 * counts only while it came within that attempt's wait. A clock that cannot be read gives no
 * mark, and the caller then sends nothing.
 */
namespace TradingJournal.App.Licensing.Transport;

/// <summary>The time one operation may spend, shared by every call it makes.</summary>
internal sealed class CallBudget
{
    /// <summary>All the active time one operation may use.</summary>
    internal static readonly TimeSpan Total = TimeSpan.FromSeconds(60);

    /// <summary>The longest one attempt may wait for its answer.</summary>
    internal static readonly TimeSpan PerAttempt = TimeSpan.FromSeconds(15);

    /// <summary>The pause before each retry; past the last one no further attempt is made.</summary>
    private static readonly TimeSpan[] Pauses = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(9)];

    private readonly IActiveClock _clock;

    /// <summary>Null when the clock could not be read at the start; the budget is then spent.</summary>
    private readonly long? _start;

    public CallBudget(IActiveClock clock)
    {
        _clock = clock;
        _start = clock.Read();
    }

    /// <summary>True once the whole budget has passed, or when the clock cannot say.</summary>
    public bool IsExhausted => Remaining() is not { } remaining || remaining <= TimeSpan.Zero;

    /// <summary>The next attempt's timeout: the per-attempt wait, or what is left when that is less.</summary>
    public TimeSpan NextTimeout => Remaining() is { } remaining && remaining < PerAttempt
        ? (remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero)
        : PerAttempt;

    /// <summary>The active-clock moment an attempt starts at, or null when the clock cannot be read.</summary>
    public long? Mark() => _clock.Read();

    /// <summary>Whether an answer to the attempt marked at <paramref name="mark"/> came within its wait.</summary>
    public bool IsWithinWait(long? mark) =>
        mark is { } start && _clock.Read() is { } now && now - start <= (long)PerAttempt.TotalMilliseconds
        && !IsExhausted;

    /// <summary>
    /// The pause before retry number <paramref name="retry"/> (counted from 0), or null when no
    /// further attempt fits: the ladder is used up or the pause would outlast the budget.
    /// </summary>
    public TimeSpan? PauseBefore(int retry) =>
        retry >= 0 && retry < Pauses.Length && Remaining() is { } remaining && Pauses[retry] < remaining
            ? Pauses[retry]
            : null;

    private TimeSpan? Remaining() =>
        _start is { } start && _clock.Read() is { } now ? Total - TimeSpan.FromMilliseconds(now - start) : null;
}
