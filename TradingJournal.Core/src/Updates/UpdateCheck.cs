/*
 * Filters a parsed feed down to releases above the installed version, then sorts them descending
 * by swapping the comparison's operands, so index zero is the newest.
 */
namespace TradingJournal.Core.Updates;

/// <summary>
/// Which of a feed's releases are worth telling the user about.
/// </summary>
public static class UpdateCheck
{
	/// <summary>
	/// The releases strictly newer than <paramref name="installed"/>, newest first — what an
	/// update check acts on. A feed with nothing newer news is the normal empty answer.
	/// </summary>
	public static IReadOnlyList<FeedRelease> NewerThan(UpdateFeed feed, AppVersion installed)
	{
		ArgumentNullException.ThrowIfNull(feed);
		var newer = new List<FeedRelease>();
		foreach (var release in feed.Releases) {
			if (release.Version > installed) {
				newer.Add(release);
			}
		}
		newer.Sort((left, right) => right.Version.CompareTo(left.Version));
		return newer;
	}
}
