/*
 * Holds the immutable result the parser builds once a feed passes every check: the feed's language
 * and its releases, each with version, release date, resolved download link and notes.
 */
namespace TradingJournal.Core.Updates;

/// <summary>
/// One release as the update feed describes it.
/// </summary>
public sealed record FeedRelease
{
	public required AppVersion Version { get; init; }

	public required DateOnly ReleasedOn { get; init; }

	/// <summary>Already resolved to a link — the feed often ships a template with a placeholder.</summary>
	public required string DownloadUrl { get; init; }

	/// <summary>
	/// Empty rather than null when the feed gives no notes for the release.
	/// </summary>
	public required IReadOnlyList<string> Notes { get; init; }
}

/// <summary>
/// The verified, parsed feed: the releases a language's client is shown.
/// </summary>
public sealed record UpdateFeed
{
	/// <summary>The feed format this module reads; any other number is a feed it must not trust.</summary>
	public const int SupportedFormat = 1;

	public required string Language { get; init; }

	public required IReadOnlyList<FeedRelease> Releases { get; init; }
}
