/*
 * Validates and reads a signed update feed in a fixed order: the envelope is parsed and its
 * signature checked against the trusted keys, and only then is the base64 payload decoded and
 * parsed, each release entry read, and each download link checked against the allowed domains.
 * Every helper returns false on the first defect and the caller stops, so one bad field rejects
 * the whole feed and no partial feed is returned. JSON syntax errors at either level surface as
 * JsonException, which the public entry point turns into false.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TradingJournal.Core.Updates;

/// <summary>
/// Opens the signed envelope and turns its payload into an <see cref="UpdateFeed"/>.
/// </summary>
/// <remarks>
/// The signature is checked before the payload is read: an unverified document is not JSON-parsed
/// at all, which is the defence a feed hosted on a redirecting domain needs. Any defect — bad
/// signature, unknown key id, wrong format number, a malformed version, a relative download link,
/// a domain off the allowlist — rejects the document as a whole.
/// </remarks>
public static class UpdateFeedParser
{
	/// <summary><c>yyyy-MM-dd</c>, strict <see cref="DateOnly"/> — no culture rule widens it.</summary>
	const string ReleasedFormat = "yyyy-MM-dd";

	public static bool TryParse(string? json, string? expectedLanguage, UpdateFeedTrust trust, out UpdateFeed? feed)
	{
		ArgumentNullException.ThrowIfNull(trust);
		feed = null;
		if (string.IsNullOrWhiteSpace(json)) {
			return false;
		}
		try {
			if (!TryOpenEnvelope(json, trust, out var payload)) {
				return false;
			}
			// The payload is non-null here because the envelope step returns true only after
			// decoding it.
			using var document = JsonDocument.Parse(payload!);
			return TryReadPayload(document.RootElement, expectedLanguage, trust, out feed);
		} catch (JsonException) {
			return false;
		}
	}

	/// <summary>
	/// Reads the envelope, verifies the signature and hands back the decoded payload text.
	/// </summary>
	static bool TryOpenEnvelope(string json, UpdateFeedTrust trust, out string? payload)
	{
		payload = null;
		// Only the envelope is parsed here; it holds the payload as opaque base64 text, so nothing
		// inside the payload is read before Verify succeeds.
		using var document = JsonDocument.Parse(json);
		var root = document.RootElement;
		if (root.ValueKind != JsonValueKind.Object) {
			return false;
		}
		// The format must be a JSON number that fits an int and equals SupportedFormat; a string
		// "1" or a missing field fails.
		if (!root.TryGetProperty("format", out var format)
		    || format.ValueKind != JsonValueKind.Number
		    || !format.TryGetInt32(out var formatNumber)
		    || formatNumber != UpdateFeed.SupportedFormat) {
			return false;
		}
		if (!TryReadString(root, "signer_key_id", out var keyId)
		    || !TryReadString(root, "payload", out var payloadBase64)
		    || !TryReadString(root, "signature", out var signatureBase64)) {
			return false;
		}
		// An unknown id yields null, which Verify treats as a failed signature.
		var key = trust.Find(keyId);
		if (!UpdateFeedSignature.Verify(payloadBase64!, signatureBase64!, key)) {
			return false;
		}
		try {
			// The signature ran over the base64 *text* (see UpdateFeedSignature); decoding it now
			// recovers the exact payload bytes that text stands for. Only after the check.
			payload = Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64!));
		} catch (FormatException) {
			return false;
		}
		return true;
	}

	static bool TryReadPayload(JsonElement root, string? expectedLanguage, UpdateFeedTrust trust, out UpdateFeed? feed)
	{
		feed = null;
		if (root.ValueKind != JsonValueKind.Object) {
			return false;
		}
		// A null expectedLanguage never matches, because the feed's language is a non-empty
		// string, so the feed's Language can be set from expectedLanguage below; the comparison
		// ignores case.
		if (!TryReadString(root, "language", out var language)
		    || !string.Equals(language, expectedLanguage, StringComparison.OrdinalIgnoreCase)) {
			return false;
		}
		string? template = null;
		// A missing or null template leaves each release to supply its own link; any other
		// non-string value rejects the feed.
		if (root.TryGetProperty("download_template", out var templateElement)
		    && templateElement.ValueKind != JsonValueKind.Null) {
			if (templateElement.ValueKind != JsonValueKind.String) {
				return false;
			}
			template = templateElement.GetString();
		}
		if (!root.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array) {
			return false;
		}
		var releases = new List<FeedRelease>();
		var seen = new HashSet<AppVersion>();
		foreach (var entry in versions.EnumerateArray()) {
			if (!TryReadRelease(entry, template, trust, out var release)) {
				return false;
			}
			// Two sections claiming one version is ambiguous about everything they carry —
			// refuse it rather than pick a winner.
			if (!seen.Add(release!.Version)) {
				return false;
			}
			releases.Add(release);
		}
		feed = new UpdateFeed { Language = expectedLanguage!, Releases = releases };
		return true;
	}

	static bool TryReadRelease(JsonElement entry, string? template, UpdateFeedTrust trust, out FeedRelease? release)
	{
		release = null;
		if (entry.ValueKind != JsonValueKind.Object) {
			return false;
		}
		// The version text goes through AppVersion.TryParse, so anything but three plain digit
		// groups rejects the entry.
		if (!TryReadString(entry, "version", out var versionText) || !AppVersion.TryParse(versionText, out var version)) {
			return false;
		}
		if (!TryReadString(entry, "released", out var releasedText)
		    || !DateOnly.TryParseExact(releasedText, ReleasedFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var releasedOn)) {
			return false;
		}
		if (!TryResolveDownload(entry, template, version, trust, out var downloadUrl)) {
			return false;
		}
		if (!TryReadNotes(entry, out var notes)) {
			return false;
		}
		release = new FeedRelease { Version = version, ReleasedOn = releasedOn, DownloadUrl = downloadUrl!, Notes = notes };
		return true;
	}

	static bool TryResolveDownload(JsonElement entry, string? template, AppVersion version, UpdateFeedTrust trust, out string? download)
	{
		download = null;
		// A release with its own download link overrides the payload's template.
		if (entry.TryGetProperty("download", out var downloadElement) && downloadElement.ValueKind != JsonValueKind.Null) {
			if (downloadElement.ValueKind != JsonValueKind.String) {
				return false;
			}
			download = downloadElement.GetString();
		} else if (template is not null) {
			download = DownloadLink.FromTemplate(template, version);
		}
		// One gate for both shapes, and an off-list link is a defect of the whole feed: a
		// partially trusted feed is not one we show, so there is no warn-and-drop here.
		if (!DownloadLink.IsAllowed(download, trust.DownloadDomains)) {
			download = null;
			return false;
		}
		return true;
	}

	static bool TryReadNotes(JsonElement entry, out IReadOnlyList<string> notes)
	{
		notes = Array.Empty<string>();
		// A missing or null notes field is an entry with no notes, not a defect.
		if (!entry.TryGetProperty("notes", out var element) || element.ValueKind == JsonValueKind.Null) {
			return true;
		}
		if (element.ValueKind != JsonValueKind.Array) {
			notes = null!;
			return false;
		}
		var lines = new List<string>();
		foreach (var line in element.EnumerateArray()) {
			// Never coerced — a numeric note must not become the digit string "5".
			if (line.ValueKind != JsonValueKind.String) {
				notes = null!;
				return false;
			}
			// GetString cannot return null for an element already known to be a string, so the
			// suppression holds.
			lines.Add(line.GetString()!);
		}
		notes = lines;
		return true;
	}

	static bool TryReadString(JsonElement owner, string name, out string? value)
	{
		value = null;
		// Any non-string value, including JSON null or a number, counts the same as a missing
		// field.
		if (!owner.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String) {
			return false;
		}
		value = element.GetString();
		// An empty key id names no key and an empty payload decodes to no bytes the contract
		// defines — both are the same rejection a missing field earns.
		return !string.IsNullOrEmpty(value);
	}
}
