/*
 * Turns the last-write times of files or directories into lower bounds on the current time. Gather
 * reads each path through LastWritten and skips any that are missing or unreadable. It then passes
 * each remaining UTC timestamp through LowerBound, which subtracts the tolerance but never goes
 * below DateTimeOffset.MinValue: a write three hours after MinValue gives a bound two hours after
 * it, and one thirty minutes after gives MinValue itself.
 */
using System.Collections.Generic;
using System.IO;

namespace TradingJournal.App.Licensing;

/// <summary>
/// Local-disk metadata as near-UTC EVIDENCE, and nothing more.
/// </summary>
/// <remarks>
/// MINIMUM side only, never an expiry. A file copied onto the volume can carry an OLD
/// timestamp — preserved attributes, a restored backup, any copy that keeps them — so a
/// LOW value must not matter and never moves anything.
///
/// The tolerance is taken only if it does not clear the natural floor — clearing under it
/// is what a plain <c>DateTimeOffset</c> subtraction throws on when the written value sits
/// within that distance of <c>DateTimeOffset.MinValue</c>.
/// </remarks>
internal static class DiskClockEvidence
{
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(1);

    /// <summary>The written time less the tolerance, floored at <c>DateTimeOffset.MinValue</c>.</summary>
    public static DateTimeOffset LowerBound(DateTimeOffset written)
        => written - DateTimeOffset.MinValue >= Tolerance
            ? written - Tolerance
            : DateTimeOffset.MinValue;

    /// <summary>
    /// The lower bounds of the existing entries among <paramref name="paths"/>, or an empty
    /// list. A path that does not exist, or cannot be read, contributes no evidence.
    /// </summary>
    public static IReadOnlyList<DateTimeOffset?> Gather(IEnumerable<string> paths)
    {
        var evidence = new List<DateTimeOffset?>();
        foreach (var path in paths)
        {
            var written = LastWritten(path);
            // Only present timestamps are added, so the list never holds null despite its element
            // type, and an empty or all-missing input yields an empty list.
            if (written is { } value)
                evidence.Add(LowerBound(value));
        }
        return evidence;
    }

    /// <summary>
    /// Last-write time of an existing file OR directory, normalised to UTC.
    /// </summary>
    private static DateTimeOffset? LastWritten(string path)
    {
        try
        {
            // The existence check comes first because File.GetLastWriteTimeUtc returns a fixed
            // default time for a missing path instead of throwing, and that time would otherwise
            // enter the list as evidence.
            if (!File.Exists(path) && !Directory.Exists(path)) return null;
            return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
        }
        catch (Exception e) when (e is IOException
                                   or UnauthorizedAccessException
                                   or ArgumentException)
        {
            return null;
        }
    }
}
