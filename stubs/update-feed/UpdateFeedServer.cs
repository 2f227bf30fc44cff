/*
 * Stand-in for the update feed server (local runs and tests only). Builds the payload for one
 * language from the plain feed file and wraps it in the envelope UpdateFeedParser reads: format 1,
 * signer_key_id, payload (base64 of the UTF-8 payload JSON) and signature (ECDSA P-256 SHA-256,
 * DER, over the ASCII bytes of the base64 payload text, as UpdateFeedSignature verifies). Serves
 * it over HttpListener on 127.0.0.1; a request for ".../{language}.json" gets that language's feed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TradingJournal.Stubs.UpdateFeed;

public sealed class UpdateFeedServer : IDisposable
{
    private readonly JsonObject _feed;
    private readonly ECDsa _key = ECDsa.Create();
    private readonly HttpListener _listener = new();

    /// <param name="feedJson">The plain feed file: signer_key_id, download_template, versions with notes per language.</param>
    /// <param name="privateKeyPem">The signing key, PKCS#8 PEM.</param>
    public UpdateFeedServer(string feedJson, string privateKeyPem)
    {
        _feed = JsonNode.Parse(feedJson)!.AsObject();
        _key.ImportFromPem(privateKeyPem);
    }

    /// <summary>The signed envelope for <paramref name="language"/>.</summary>
    public string Envelope(string language)
    {
        var versions = new JsonArray();
        foreach (var entry in _feed["versions"]!.AsArray())
        {
            var release = new JsonObject
            {
                ["version"] = entry!["version"]!.DeepClone(),
                ["released"] = entry["released"]!.DeepClone(),
                ["notes"] = entry["notes"]?[language]?.DeepClone() ?? new JsonArray(),
            };
            if (entry["download"] is { } download)
            {
                release["download"] = download.DeepClone();
            }
            versions.Add(release);
        }
        var payload = new JsonObject
        {
            ["language"] = language,
            ["download_template"] = _feed["download_template"]?.DeepClone(),
            ["versions"] = versions,
        };
        var payloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(payloadBase64), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return new JsonObject
        {
            ["format"] = 1,
            ["signer_key_id"] = _feed["signer_key_id"]!.DeepClone(),
            ["payload"] = payloadBase64,
            ["signature"] = Convert.ToBase64String(signature),
        }.ToJsonString();
    }

    /// <summary>Starts answering on http://127.0.0.1:<paramref name="port"/>/.</summary>
    public void Start(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            var name = context.Request.Url!.Segments[^1];
            var response = context.Response;
            if (name.EndsWith(".json", StringComparison.Ordinal) && name.Length > ".json".Length)
            {
                var body = Encoding.UTF8.GetBytes(Envelope(name[..^".json".Length]));
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _key.Dispose();
    }
}
