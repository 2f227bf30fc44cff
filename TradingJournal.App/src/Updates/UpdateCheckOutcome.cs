/*
 * Names how an update check ended: nothing newer, a newer release, or no trusted feed to judge by.
 */
namespace TradingJournal.App.Updates;

/// <summary>How an update check ended.</summary>
public enum UpdateCheckOutcome
{
    /// <summary>The feed was read and verified, and nothing in it is newer than the install.</summary>
    UpToDate,

    /// <summary>The feed names at least one release newer than the install.</summary>
    UpdateAvailable,

    /// <summary>No feed could be fetched, or the one fetched was refused.</summary>
    Failed,
}
