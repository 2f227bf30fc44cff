/*
 * Builds a release's download link from a feed template and decides whether a link may be
 * followed: it must parse as absolute, use https, and have a host equal to an allowed domain or
 * below it.
 */
namespace TradingJournal.Core.Updates;

/// <summary>
/// Turns the one download a feed line carries into a link the updater will follow.
/// </summary>
/// <remarks>
/// The domain check means a feed signed with a compromised key still cannot steer the updater
/// to a host outside the allowlist.
/// </remarks>
public static class DownloadLink
{
	public const string VersionPlaceholder = "{version}";

	/// <summary>Substitutes the release's version into <see cref="VersionPlaceholder"/>.</summary>
	public static string FromTemplate(string template, AppVersion version)
	{
		ArgumentNullException.ThrowIfNull(template);
		return template.Replace(VersionPlaceholder, version.ToString(), StringComparison.Ordinal);
	}

	/// <summary>
	/// Whether <paramref name="url"/> is an <c>https</c> link on an allow-listed domain:
	/// <c>host</c> equals a domain or is one of its subdomains.
	/// </summary>
	public static bool IsAllowed(string? url, IReadOnlyList<string> allowedDomains)
	{
		ArgumentNullException.ThrowIfNull(allowedDomains);
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
			return false;
		}
		if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)) {
			return false;
		}
		foreach (var domain in allowedDomains) {
			if (Covers(domain, uri.Host)) {
				return true;
			}
		}
		return false;
	}

	static bool Covers(string domain, string host)
	{
		if (string.IsNullOrEmpty(domain)) {
			return false;
		}
		if (string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)) {
			return true;
		}
		// The dot check stops a lookalike suffix: for domain example.com, host a.example.com
		// passes because the character before the matched tail is a dot, while badexample.com
		// fails.
		return host.Length > domain.Length + 1
			&& host[host.Length - domain.Length - 1] == '.'
			&& host.EndsWith(domain, StringComparison.OrdinalIgnoreCase);
	}
}
