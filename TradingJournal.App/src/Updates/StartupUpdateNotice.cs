/*
 * Decides whether the start-up update notice opens. It opens at most once a session, only when
 * checking on start-up is on and the licence gate is open. When a check is due the feed is fetched;
 * otherwise the stored feed is judged again. The newest newer release is announced unless the user
 * silenced that version.
 */
using TradingJournal.Core.Updates;

namespace TradingJournal.App.Updates;

/// <summary>The update notice shown after the main window opens.</summary>
public static class StartupUpdateNotice
{
    /// <summary>The release to announce, or null when no notice is due.</summary>
    /// <param name="isOpen">The licence gate, asked before and after the check.</param>
    /// <param name="checkOnStartup">Whether the user lets the program check on start-up.</param>
    /// <param name="alreadyShown">Whether the notice has already opened this session.</param>
    /// <param name="isDue">Whether the feed should be fetched now rather than read from the store.</param>
    /// <param name="check">Fetches and judges the feed.</param>
    /// <param name="stored">Judges the stored feed.</param>
    /// <param name="mayAnnounce">Whether a version may be announced (false once silenced).</param>
    public static async Task<FeedRelease?> DecideAsync(
        Func<bool> isOpen,
        bool checkOnStartup,
        bool alreadyShown,
        bool isDue,
        Func<Task<UpdateCheckResult>> check,
        Func<UpdateCheckResult> stored,
        Func<AppVersion, bool> mayAnnounce)
    {
        if (!checkOnStartup || alreadyShown || !isOpen())
        {
            return null;
        }

        var result = isDue ? await check() : stored();
        if (!isOpen() || result.Outcome != UpdateCheckOutcome.UpdateAvailable)
        {
            return null;
        }

        var newest = result.Newer[0];
        return mayAnnounce(newest.Version) ? newest : null;
    }
}
