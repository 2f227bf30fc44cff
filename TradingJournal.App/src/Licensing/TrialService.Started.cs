/*
 * The trial's start: the earliest start any readable copy keeps, or the journal's first use when
 * that is earlier. With neither, the trial starts at the time Evaluate fixed, and a start later
 * than that time is pulled back to it.
 */
using System.Linq;
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing;

internal sealed partial class TrialService
{
    /// <summary>The start of the trial, from the copies read and the journal, bounded by the clock.</summary>
    private DateTimeOffset StartedAt(IReadOnlyList<TrialState> records)
    {
        // Starts past the clock's ceiling are not believed; the journal's first use is a start too,
        // so a journal older than both copies keeps its age.
        var starts = records.Select(record => _bounds.AcceptRecorded(record.StartedAt))
            .Append(_bounds.AcceptRecorded(_journalFirstUsed()))
            .Where(start => start.HasValue)
            .Select(start => start!.Value)
            .ToList();
        if (starts.Count == 0) { return _now; }
        var earliest = starts.Min();
        return earliest > _now ? _now : earliest;
    }
}
