/*
 * The signed update feed: a feed signed with a key made here is read, a tampered or off-list one
 * is refused as a whole.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TradingJournal.Core.Updates;

namespace TradingJournal.Tests.Core;

public class UpdateFeedTests
{
    /// <summary>
    /// The signature covers the ASCII bytes of the Base64 payload text, not the decoded JSON. It
    /// uses P-256 with SHA-256 in DER form. The optional tamper function swaps the payload after
    /// signing, so the signature still belongs to the original.
    /// </summary>
    private static string Envelope(ECDsa signer, string payloadJson, Func<string, string>? tamper = null)
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson));
        var signature = signer.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["format"] = 1, ["signer_key_id"] = "test-key",
            ["payload"] = tamper?.Invoke(payload) ?? payload, ["signature"] = Convert.ToBase64String(signature),
        });
    }

    /// <summary>
    /// Each download template carries a {version} placeholder. The versions are listed newest
    /// first.
    /// </summary>
    private static string Payload(string template) =>
        $$"""{"language":"en","download_template":"{{template}}","versions":[{"version":"1.2.0","released":"2026-05-01","notes":["Faster import"]},{"version":"1.1.0","released":"2026-04-01"}]}""";

    [Fact]
    public void A_feed_signed_by_a_trusted_key_is_read_and_a_tampered_one_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Trust pairs the key id named in the envelope with a public key and lists the allowed
        // download hosts. The subdomain dl.example.org passes under "example.org".
        var trust = new UpdateFeedTrust([new SigningKey("test-key", key.ExportSubjectPublicKeyInfo())], ["example.org"]);
        var signed = Envelope(key, Payload("https://dl.example.org/app-{version}.zip"));

        // The language match ignores case, so "EN" reads an "en" feed.
        Assert.True(UpdateFeedParser.TryParse(signed, "EN", trust, out var feed));
        // {version} is filled with each release's version.
        Assert.Equal("https://dl.example.org/app-1.2.0.zip", feed!.Releases[0].DownloadUrl);
        Assert.Equal(["Faster import"], feed.Releases[0].Notes);
        // Only releases above 1.1.0 are returned, so 1.1.0 itself is left out.
        Assert.Equal([new AppVersion(1, 2, 0)], UpdateCheck.NewerThan(feed, new AppVersion(1, 1, 0)).Select(r => r.Version));

        // Payload swapped for another after signing, a key not trusted, a download off the list,
        // a feed for another language.
        var tampered = Envelope(key, Payload("https://dl.example.org/app-{version}.zip"),
            _ => Convert.ToBase64String(Encoding.UTF8.GetBytes(Payload("https://dl.example.org/other-{version}.zip"))));
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The swapped payload no longer matches its signature.
        Assert.False(UpdateFeedParser.TryParse(tampered, "en", trust, out _));
        // A signature by a key outside the trust list is refused, even though it claims the
        // trusted key id.
        Assert.False(UpdateFeedParser.TryParse(Envelope(stranger, Payload("https://dl.example.org/a-{version}.zip")), "en", trust, out _));
        // example.net is not a listed host.
        Assert.False(UpdateFeedParser.TryParse(Envelope(key, Payload("https://example.net/app-{version}.zip")), "en", trust, out _));
        Assert.False(UpdateFeedParser.TryParse(signed, "uk", trust, out _));
    }
}
