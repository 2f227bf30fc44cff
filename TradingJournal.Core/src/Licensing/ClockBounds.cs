/*
 * Holds a lower bound for trusted host clock readings and derives an upper bound from it and an
 * optional server anchor. AcceptReading checks both bounds, while AcceptRecorded checks only the
 * ceiling. Latest passes the system reading and the recorded instants through these checks and
 * keeps the newest trusted instant, never earlier than Floor.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>
/// Trusted bounds for readings of the host clock. Readings below <see cref="Floor"/> or above
/// <see cref="Ceiling"/> are not trusted.
/// </summary>
public readonly record struct ClockBounds
{
    /// <summary>The furthest a trusted reading may lie beyond the reference point: 1825 days.</summary>
    public static readonly TimeSpan MaxAhead = TimeSpan.FromDays(1825d);

    /// <summary>
    /// Both values are normalised to UTC, so the exposed properties share one offset.
    /// </summary>
    public ClockBounds(DateTimeOffset builtAt, DateTimeOffset? serverAnchor = null)
    {
        Floor = builtAt.ToUniversalTime();
        ServerAnchor = serverAnchor?.ToUniversalTime();
    }

    /// <summary>The lower bound, in UTC.</summary>
    public DateTimeOffset Floor { get; }

    /// <summary>The server's time anchor in UTC, if one was reported.</summary>
    public DateTimeOffset? ServerAnchor { get; }

    /// <summary>
    /// The upper bound: <see cref="MaxAhead"/> past the later of <see cref="Floor"/> and
    /// <see cref="ServerAnchor"/>, capped at <see cref="DateTimeOffset.MaxValue"/>.
    /// </summary>
    public DateTimeOffset Ceiling
    {
        get
        {
            // An anchor at or before Floor is ignored, so the ceiling never drops below Floor plus
            // MaxAhead.
            var reference = ServerAnchor is { } anchor && anchor > Floor ? anchor : Floor;
            // Example: with a reference one day short of DateTimeOffset.MaxValue, there is less
            // room than MaxAhead, so the ceiling saturates to MaxValue.
            return SaturatedAdd(reference, MaxAhead);
        }
    }

    /// <summary>
    /// Returns the reading in UTC if it lies between <see cref="Floor"/> and <see cref="Ceiling"/>;
    /// otherwise null.
    /// </summary>
    public DateTimeOffset? AcceptReading(DateTimeOffset? when) =>
        when is { } instant && instant >= Floor && instant <= Ceiling ? instant.ToUniversalTime() : null;

    /// <summary>
    /// Returns a recorded instant in UTC if it does not exceed <see cref="Ceiling"/>; it has no lower bound.
    /// </summary>
    public DateTimeOffset? AcceptRecorded(DateTimeOffset? when) =>
        when is { } instant && instant <= Ceiling ? instant.ToUniversalTime() : null;

    /// <summary>
    /// The latest trusted instant among <see cref="Floor"/>, the accepted system reading and the accepted
    /// recorded instants.
    /// </summary>
    public DateTimeOffset Latest(DateTimeOffset? systemNow, IEnumerable<DateTimeOffset?> recorded)
    {
        // Starting from Floor means Latest never returns less than Floor, even when every input is
        // null or rejected.
        var latest = Floor;
        observe(AcceptReading(systemNow));
        foreach (var instant in recorded)
        {
            observe(AcceptRecorded(instant));
        }

        return latest;

        // Rejected inputs arrive as null and leave latest unchanged.
        void observe(DateTimeOffset? accepted)
        {
            if (accepted is { } instant && instant > latest)
            {
                latest = instant;
            }
        }
    }

    /// <summary>Adds the span, saturating at <see cref="DateTimeOffset.MaxValue"/> instead of overflowing.</summary>
    private static DateTimeOffset SaturatedAdd(DateTimeOffset from, TimeSpan span) =>
        DateTimeOffset.MaxValue - from >= span ? from + span : DateTimeOffset.MaxValue;
}
