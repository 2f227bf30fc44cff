/*
 * Runs the Settings page's "check now": only while the licence gate is open, recording the attempt
 * before the feed is read. The gate is asked again after the check, because the licence state may
 * close updates while the feed is in flight.
 */
namespace TradingJournal.App.Updates;

/// <summary>An update check the user asked for.</summary>
public static class ManualUpdateCheck
{
    /// <summary>The check's result, or null when the gate is closed before or after it.</summary>
    public static async Task<UpdateCheckResult?> RunAsync(
        Func<bool> isOpen, Action recordAttempt, Func<Task<UpdateCheckResult>> check)
    {
        if (!isOpen())
        {
            return null;
        }

        recordAttempt();
        var result = await check();
        return isOpen() ? result : null;
    }
}
