/*
 * Proposes the time zone an export's timestamps were written in. Each candidate zone (the
 * account's, the system's, and UTC) reads every fill time of an instrument with a known market
 * calendar, and a fill that lands while that market is closed, or at a local time the zone skips,
 * counts as impossible for the candidate. Exactly one candidate without impossible fills is
 * proposed; none is UndeterminedAllRejected; several, or no fills to judge, is Inconclusive.
 */
using TradingJournal.Core.Trading;

namespace TradingJournal.Import;

public enum SourceTimeZoneVerdict
{
    Proposed,
    Inconclusive,
    UndeterminedAllRejected,
}

public enum SourceTimeZoneInconclusiveReason
{
    None,
    /// <summary>No fill of an instrument with a known market calendar could be read.</summary>
    NoFills,
    /// <summary>More than one candidate fits every fill.</summary>
    SeveralFit,
}

public enum SourceTimeZoneCandidateKind
{
    Account,
    System,
    /// <summary>Timestamps already in UTC; the candidate carries no zone id.</summary>
    Utc,
}

public sealed class SourceTimeZoneProbe
{
    /// <summary>The timestamp fields of both profile kinds: fills, and direct entries and exits.</summary>
    private static readonly string[] TimestampFields =
        ["datetime", "entry_datetime", "entry_date", "exit_datetime", "exit_date"];

    private readonly ImportProfileOptions _options;

    public SourceTimeZoneProbe(ImportProfileOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public SourceTimeZoneProbeResult Run(
        IReadOnlyList<string[]> rows,
        Dictionary<string, int> columnMap,
        string? accountTimeZoneId,
        string? systemTimeZoneId)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnMap);

        var candidates = new List<SourceTimeZoneCandidate>();
        if (!string.IsNullOrWhiteSpace(accountTimeZoneId))
            candidates.Add(new(SourceTimeZoneCandidateKind.Account, accountTimeZoneId));
        if (!string.IsNullOrWhiteSpace(systemTimeZoneId) && systemTimeZoneId != accountTimeZoneId)
            candidates.Add(new(SourceTimeZoneCandidateKind.System, systemTimeZoneId));
        candidates.Add(new(SourceTimeZoneCandidateKind.Utc, null));

        // Fills as written, each with its market's calendar; rows the import would skip as not
        // executed are left out, and so are times that do not parse at all.
        var fills = new List<(MarketSchedule Schedule, string Raw, DateOnly Day)>();
        foreach (var row in rows)
        {
            var fields = ColumnMapper.MapRow(row, columnMap);
            if (_options.RequiredStatus is not null
                && fields.TryGetValue("status", out var status)
                && !string.Equals(status.Trim(), _options.RequiredStatus, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!fields.TryGetValue("symbol", out var symbol)
                || MarketSessions.For(RowParser.NormaliseSymbol(symbol, _options.StripFuturesExpiry, _options.TradingViewSymbol))
                    is not { } schedule)
                continue;

            foreach (var field in TimestampFields)
            {
                if (!fields.TryGetValue(field, out var raw) || string.IsNullOrWhiteSpace(raw))
                    continue;
                try
                {
                    var asWritten = RowParser.ParseDateTime(raw, _options.DateFormat, string.Empty);
                    fills.Add((schedule, raw, DateOnly.FromDateTime(asWritten.DateTime)));
                }
                catch (RowParseException)
                {
                    // Unreadable times are the parser's to report, not evidence about a zone.
                }
            }
        }

        var scores = candidates
            .Select(candidate => new SourceTimeZoneScore(
                candidate, fills.Count(fill => IsImpossible(fill.Schedule, fill.Raw, candidate.TimeZoneId))))
            .ToList();
        var fitting = scores.Where(score => score.ImpossibleFills == 0).ToList();

        var result = new SourceTimeZoneProbeResult
        {
            Scores = scores,
            FillsExamined = fills.Count,
            DistinctDays = fills.Select(fill => fill.Day).Distinct().Count(),
        };

        if (fills.Count == 0)
            return result with
            {
                Verdict = SourceTimeZoneVerdict.Inconclusive,
                Reason = SourceTimeZoneInconclusiveReason.NoFills,
            };
        if (fitting.Count == 0)
            return result with { Verdict = SourceTimeZoneVerdict.UndeterminedAllRejected };
        if (fitting.Count > 1)
            return result with
            {
                Verdict = SourceTimeZoneVerdict.Inconclusive,
                Reason = SourceTimeZoneInconclusiveReason.SeveralFit,
            };
        return result with
        {
            Verdict = SourceTimeZoneVerdict.Proposed,
            TimeZoneId = fitting[0].Candidate.TimeZoneId,
        };
    }

    /// <summary>
    /// A fill is impossible in a zone when, read there, it falls while its market is closed or at
    /// a local time the zone skips.
    /// </summary>
    private bool IsImpossible(MarketSchedule schedule, string raw, string? timeZoneId)
    {
        try
        {
            return schedule.IsClosed(RowParser.ParseDateTime(raw, _options.DateFormat, timeZoneId ?? string.Empty));
        }
        catch (RowParseException)
        {
            return true;
        }
    }
}
