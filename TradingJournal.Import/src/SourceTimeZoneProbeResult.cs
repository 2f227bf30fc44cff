/*
 * Records for scoring candidate source time zones: each candidate's count of impossible fills,
 * plus a verdict, chosen zone id, reason and the fill and day counts examined.
 */
namespace TradingJournal.Import;

/// <param name="TimeZoneId">The candidate's time zone id, or null.</param>
public sealed record SourceTimeZoneCandidate(
    SourceTimeZoneCandidateKind Kind,
    string? TimeZoneId);

public sealed record SourceTimeZoneScore(
    SourceTimeZoneCandidate Candidate,
    int ImpossibleFills);

public sealed record SourceTimeZoneProbeResult
{
    public SourceTimeZoneVerdict Verdict { get; init; }

    public string? TimeZoneId { get; init; }

    public SourceTimeZoneInconclusiveReason Reason { get; init; } = SourceTimeZoneInconclusiveReason.None;

    /// <summary>
    /// Defaults to an empty array, so a result built without scores never holds null.
    /// </summary>
    public IReadOnlyList<SourceTimeZoneScore> Scores { get; init; } = Array.Empty<SourceTimeZoneScore>();

    public int FillsExamined { get; init; }
    public int DistinctDays { get; init; }
}
