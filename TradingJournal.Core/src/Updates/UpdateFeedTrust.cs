/*
 * Bundles the signing keys and download domains a feed is judged against; the parser asks it for a
 * key by id and passes its domains to the download link check.
 */
namespace TradingJournal.Core.Updates;

/// <summary>A signing key: its contract id and its public key as SubjectPublicKeyInfo DER.</summary>
public sealed record SigningKey(string Id, byte[] PublicKeySpki);

/// <summary>
/// What a feed may vouch for: the keys it is signed by, the domains its downloads may live on.
/// </summary>
public sealed class UpdateFeedTrust
{
	public UpdateFeedTrust(IReadOnlyList<SigningKey> keys, IReadOnlyList<string> downloadDomains)
	{
		ArgumentNullException.ThrowIfNull(keys);
		ArgumentNullException.ThrowIfNull(downloadDomains);
		// The lists are stored as given, not copied, so later changes by the caller are seen by
		// every check.
		Keys = keys;
		DownloadDomains = downloadDomains;
	}

	public IReadOnlyList<SigningKey> Keys { get; }

	public IReadOnlyList<string> DownloadDomains { get; }

	/// <summary>The key with <paramref name="keyId"/>, or <c>null</c> — an unknown id names no key.</summary>
	public SigningKey? Find(string? keyId)
	{
		if (string.IsNullOrEmpty(keyId)) {
			return null;
		}
		foreach (var key in Keys) {
			// Ids match exactly, with case significant; when ids repeat, the first listed key
			// wins.
			if (string.Equals(key.Id, keyId, StringComparison.Ordinal)) {
				return key;
			}
		}
		return null;
	}
}
