/*
 * Settles the current instant from several candidate times without ever letting it move backwards.
 * `LicenseTimeBounds` takes the build date and an optional server anchor, the later of which is
 * `Base`, and sets a ceiling five years past `Base`. Clock readings must lie between the build
 * date and the ceiling, while recorded values only need to stay at or below the ceiling.
 * `Effective` starts from the caller's high-water mark and moves up to any later accepted
 * candidate. Callers then store the result with `Raise`.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>A candidate for the current instant and what it was measured from.</summary>
public readonly record struct TimeEvidence(TimeWitness Witness, DateTimeOffset At)
{
    /// <summary>Whether this candidate is a fresh reading of the clock rather than recorded data.</summary>
    public bool IsReading => Witness == TimeWitness.SystemClock;
}

/// <summary>The outer bounds a date may take on this machine and on this licence.</summary>
public readonly record struct LicenseTimeBounds
{
    /// <summary>How far past the best available evidence a date may sit before rejection.</summary>
    /// <remarks>Five years of 365 days.</remarks>
    public static readonly TimeSpan MaxAhead = TimeSpan.FromDays(365 * 5);

    /// <summary>
    /// If the anchor lies two years after the build, `Base` is the anchor and the ceiling falls
    /// seven years after the build. A `Base` within five years of `DateTimeOffset.MaxValue` makes
    /// the ceiling saturate instead of overflowing.
    /// </summary>
    public LicenseTimeBounds(DateTimeOffset builtAt, DateTimeOffset? serverAnchor = null)
    {
        // Both anchors are kept in UTC, so comparisons and the values later returned by the accept
        // methods share one offset.
        BuildDate = builtAt.ToUniversalTime();
        ServerAnchor = serverAnchor?.ToUniversalTime();
    }

    /// <summary>The instant the running build was produced, in universal time.</summary>
    public DateTimeOffset BuildDate { get; }

    /// <summary>When the server last issued or confirmed this licence, or <c>null</c> for an unconfirmed one.</summary>
    public DateTimeOffset? ServerAnchor { get; }

    /// <summary>The lower anchor: the build date, raised by any later server anchor.</summary>
    public DateTimeOffset Base => ServerAnchor is { } anchor && anchor > BuildDate ? anchor : BuildDate;

    /// <summary>The latest instant a reading or recorded date may carry.</summary>
    public DateTimeOffset Ceiling => DateTimeOffset.MaxValue - Base < MaxAhead
        ? DateTimeOffset.MaxValue
        : Base + MaxAhead;

    /// <summary>Admits a clock reading that lies between the build date and the ceiling.</summary>
    public DateTimeOffset? AcceptReading(DateTimeOffset? when) =>
        when is { } candidate && candidate >= BuildDate && candidate <= Ceiling
            ? candidate.ToUniversalTime()
            : null;

    /// <summary>Admits recorded data that lies at or below the ceiling.</summary>
    public DateTimeOffset? AcceptRecorded(DateTimeOffset? when) =>
        when is { } candidate && candidate <= Ceiling ? candidate.ToUniversalTime() : null;

    /// <summary>Anchors at <paramref name="issuedAt"/> unless an equal or later anchor is already held.</summary>
    public LicenseTimeBounds WithServerAnchor(DateTimeOffset issuedAt) =>
        ServerAnchor is { } anchor && anchor >= issuedAt ? this : new LicenseTimeBounds(BuildDate, issuedAt);

    /// <summary>
    /// Anchors a refreshed licence at its newly recorded issue date, superseding any earlier anchor.
    /// </summary>
    public LicenseTimeBounds WithReplacedServerAnchor(DateTimeOffset issuedAt) => new(BuildDate, issuedAt);
}

/// <summary>Combines every clock source with the ratchet into one current instant.</summary>
public static class LicenseTime
{
    /// <summary>
    /// The current instant, ratcheted and sanity-bounded.
    /// </summary>
    /// <remarks>
    /// Candidates are admitted or rejected alone, not compared with one another, so the
    /// answer does not depend on the order in which they are offered.
    /// </remarks>
    public static DateTimeOffset Effective(
        LicenseTimeBounds bounds,
        DateTimeOffset highWaterMark,
        IEnumerable<TimeEvidence> evidence)
    {
        // Starting from the mark means the result is never earlier than it, and an empty or fully
        // rejected evidence list returns the mark unchanged.
        var effective = highWaterMark;
        foreach (var candidate in evidence)
        {
            // Candidates marked as the high-water mark skip every bound and are taken as they are.
            // Readings earlier than the build date, and any value above the ceiling, are dropped
            // here.
            if (Accept(bounds, candidate) is { } accepted && accepted > effective)
            {
                effective = accepted;
            }
        }
        // Because this only keeps a maximum, feeding the result back through `Raise` cannot lower
        // the stored mark.
        return effective;
    }

    /// <summary>Admits or rejects one candidate under its own bounds.</summary>
    private static DateTimeOffset? Accept(LicenseTimeBounds bounds, TimeEvidence candidate) => candidate.Witness switch
    {
        TimeWitness.SystemClock => bounds.AcceptReading(candidate.At),

        // Already a past accepted value, taken as it is.
        TimeWitness.HighWaterMark => candidate.At,

        _ => bounds.AcceptRecorded(candidate.At),
    };

    /// <summary>
    /// Raises the ratchet to the settled instant when that is later.
    /// </summary>
    public static DateTimeOffset Raise(DateTimeOffset highWaterMark, DateTimeOffset settled) =>
        settled > highWaterMark ? settled : highWaterMark;
}
