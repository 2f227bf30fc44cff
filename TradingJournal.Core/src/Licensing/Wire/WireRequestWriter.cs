/*
 * Produces each outgoing request as one WireRequest that holds the route path, the exact body
 * bytes and the OutstandingRequest its answer must echo. The hash recorded for checking is
 * therefore always the hash of the bytes that are sent. Build validates the ids and the session
 * rule, writes a fixed envelope around content supplied by the caller, enforces the size limit,
 * and only then hashes.
 */
namespace TradingJournal.Core.Licensing.Wire;

using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// One outgoing request together with what its answer is checked against, built by the only
/// code that may produce one. The pairing of a body and its expectation must not be something a
/// caller can assemble by hand, or a perfectly valid answer could be checked against the wrong
/// request.
/// </summary>
public sealed class WireRequest
{
    /// <summary>
    /// Internal, so outside this assembly a WireRequest can come only from Build.
    /// </summary>
    internal WireRequest(string path, byte[] body, OutstandingRequest expected)
    {
        Path = path;
        Body = body;
        Expected = expected;
    }

    /// <summary>The fixed route, relative to the origin. Never anything a server sent.</summary>
    public string Path { get; }

    /// <summary>The exact bytes that were hashed; these are the bytes to send.</summary>
    public byte[] Body { get; }

    /// <summary>What the answer to this body must echo back.</summary>
    public OutstandingRequest Expected { get; }
}

/// <summary>
/// Builds request bodies in the signed-body format, so request bytes, their hash, and their
/// route can only ever be made together.
/// </summary>
public static class WireRequestWriter
{
    // Object members in their frozen order, "<" ">" "&" left unescaped by the relaxed encoder,
    // and no insignificant whitespace.
    private static readonly JsonWriterOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false,
    };

    /// <param name="writeContent">
    /// Writes the body's members in their frozen order and nothing else. The caller supplies no
    /// framing and no route: the route comes from <paramref name="route"/>.
    /// </param>
    /// <param name="sessionId">Null on the handshake, which carries no session.</param>
    public static WireRequest Build(
        string profile,
        string route,
        string requestId,
        string nonce,
        string? sessionId,
        bool isHandshake,
        int maxBytes,
        Action<Utf8JsonWriter> writeContent)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(writeContent);

        if (!WirePrimitives.IsId(requestId))
        {
            throw new ArgumentException("A request id is a lowercase UUID v4.", nameof(requestId));
        }

        if (!WirePrimitives.IsSecret(nonce))
        {
            throw new ArgumentException("A nonce is a 32-byte secret.", nameof(nonce));
        }

        // A handshake must pass a null session, and any other request must pass a well-formed
        // secret, so passing null there throws too.
        if (isHandshake ? sessionId is not null : !WirePrimitives.IsSecret(sessionId))
        {
            throw new ArgumentException("A handshake carries no session; every other route carries one.", nameof(sessionId));
        }

        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer at the end of this block flushes its output into the buffer before
        // WrittenSpan is read below.
        using (var writer = new Utf8JsonWriter(buffer, Options))
        {
            writer.WriteStartObject();
            // Envelope members are always written in this order, with session_id always present
            // (as null on a handshake); any change in order changes the bytes and so the request
            // hash.
            writer.WriteNumber("v", 1);
            writer.WriteString("profile", profile);
            writer.WriteString("route", route);
            writer.WriteString("request_id", requestId);
            writer.WriteString("nonce", nonce);
            if (sessionId is null)
            {
                writer.WriteNull("session_id");
            }
            else
            {
                writer.WriteString("session_id", sessionId);
            }

            // Caller content is written inside the object named c, between the envelope members
            // and the closing braces.
            writer.WritePropertyName("c");
            writer.WriteStartObject();
            writeContent(writer);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        var body = buffer.WrittenSpan.ToArray();
        // Measured on the final UTF-8 bytes, envelope included; an oversize body is discarded and
        // throws rather than being truncated.
        if (body.Length > maxBytes)
        {
            throw new ArgumentException("The request is larger than the profile allows.", nameof(writeContent));
        }

        // The hash is computed over exactly the array returned as Body.
        var expected = new OutstandingRequest(
            profile, route, requestId, nonce, WirePrimitives.Sha256Hex(body), sessionId, isHandshake);
        // The path comes from the route alone: route x yields /v1/x.
        return new WireRequest("/v1/" + route, body, expected);
    }
}
