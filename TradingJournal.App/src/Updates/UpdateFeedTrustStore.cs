/*
 * Loads, once, the trust the update feed is judged against from update-trust.json beside the
 * program: the feed's signing keys (id and base64 SubjectPublicKeyInfo) and the domains downloads
 * may live on. A missing or unreadable file trusts nothing, so every feed is refused.
 */
using System.Text.Json;
using TradingJournal.Core.Updates;

namespace TradingJournal.App.Updates;

/// <summary>The update feed trust shipped with the program.</summary>
public static class UpdateFeedTrustStore
{
    public const string FileName = "update-trust.json";

    private static readonly Lazy<UpdateFeedTrust> Loaded =
        new(() => Load(Path.Combine(AppContext.BaseDirectory, FileName)));

    /// <summary>The trust read from <see cref="FileName"/>.</summary>
    public static UpdateFeedTrust Current => Loaded.Value;

    private static UpdateFeedTrust Load(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var keys = root.GetProperty("keys").EnumerateArray()
                .Select(key => new SigningKey(
                    key.GetProperty("id").GetString()!,
                    Convert.FromBase64String(key.GetProperty("public_key").GetString()!)))
                .ToList();
            var domains = root.GetProperty("download_domains").EnumerateArray()
                .Select(domain => domain.GetString()!)
                .ToList();
            return new UpdateFeedTrust(keys, domains);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return new UpdateFeedTrust(Array.Empty<SigningKey>(), Array.Empty<string>());
        }
    }
}
