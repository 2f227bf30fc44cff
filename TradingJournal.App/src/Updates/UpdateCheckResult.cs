/*
 * Carries one update check's answer: its outcome, the newer releases newest first, and the raw
 * feed text, which is kept only when the feed verified, so that only a trusted feed is stored.
 */
using TradingJournal.Core.Updates;

namespace TradingJournal.App.Updates;

/// <summary>What an update check found.</summary>
/// <param name="Outcome">How the check ended.</param>
/// <param name="Newer">The releases newer than the install, newest first; empty unless an update is available.</param>
/// <param name="Feed">The verified feed text as fetched, or null when the feed was refused or never arrived.</param>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, IReadOnlyList<FeedRelease> Newer, string? Feed)
{
    /// <summary>The answer for a feed that could not be fetched or did not verify.</summary>
    public static UpdateCheckResult Failed { get; } = new(UpdateCheckOutcome.Failed, Array.Empty<FeedRelease>(), null);
}
