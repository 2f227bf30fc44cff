/*
 * Turns raw signed payload bytes into either a BoundPayload or a single WireRejection. Bind parses
 * strictly and demands the exact member set. It then checks the echoes against the
 * OutstandingRequest, the session rule, the server time and the result status, in that order,
 * stopping at the first failure, so the reason reported is always the earliest check that fails.
 * BindingCheck carries the outcome, with Bound set only when the check is valid.
 * TryReadInfrastructure separately recognises the gateway's bare error objects.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// What an accepted response payload binds to. Only material the response actually carries;
/// the acceptance context - current key lifecycle, installation-id continuity, state-anchor
/// progress, non-bootstrap time checks - is entered by the caller, which owns those facts.
/// </summary>
public sealed class BoundPayload
{
    /// <summary>
    /// Internal, so a BoundPayload exists only after Bind has passed every check; Payload keeps the
    /// caller's array itself.
    /// </summary>
    internal BoundPayload(byte[] payload, string? sessionId, DateTimeOffset serverTime, string status, StrictJsonObject result)
    {
        Payload = payload;
        SessionId = sessionId;
        ServerTime = serverTime;
        Status = status;
        Result = result;
    }

    public byte[] Payload { get; }

    /// <summary>Null only when the answer is a handshake's, which carries no session.</summary>
    public string? SessionId { get; }

    public DateTimeOffset ServerTime { get; }

    /// <summary>The result's own status, read here so the caller can branch without reparsing.</summary>
    public string Status { get; }

    public StrictJsonObject Result { get; }
}

/// <summary>
/// The outcome of checking a signed payload against the request outstanding with its
/// installation id: Bound when every echo and the parsed body bind exactly, otherwise the wire
/// rejection the singleton state machine consumes.
/// </summary>
public sealed class BindingCheck
{
    private BindingCheck(WireRejection rejection, BoundPayload? bound)
    {
        Rejection = rejection;
        Bound = bound;
    }

    /// <summary>
    /// Rejected always leaves Bound null and Valid always sets it, so Bound is non-null exactly
    /// when this is true.
    /// </summary>
    public bool IsValid => Rejection == WireRejection.None;

    public WireRejection Rejection { get; }

    public BoundPayload? Bound { get; }

    internal static BindingCheck Valid(BoundPayload bound) => new(WireRejection.None, bound);

    internal static BindingCheck Rejected(WireRejection reason) => new(reason, null);
}

/// <summary>
/// Re-checks an accepted payload against the singleton request outstanding with its exact
/// installation id and session: profile, route, request id, nonce, body hash, session id
/// (handshakes allow null or an issued secret; all other routes require the exact outstanding
/// id) all match, and the body parses canonically - the version is one, and the result status
/// is present. Any mismatch is rejected; no grace window, no alternate-response buffer.
/// </summary>
public static class ResponseBinding
{
    public static BindingCheck Bind(byte[] payload, OutstandingRequest expected)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(expected);

        if (!StrictJson.TryParseObject(payload, payload.Length, out var root))
        {
            return BindingCheck.Rejected(WireRejection.Payload);
        }

        // A missing or extra member rejects as Payload before any value is compared.
        if (!root.HasExactKeys("v", "profile", "route", "request_id", "nonce", "request_hash", "session_id", "server_time", "result"))
        {
            return BindingCheck.Rejected(WireRejection.Payload);
        }

        // A version other than 1 is a Payload rejection, not a Binding one.
        if (!root.TryGetUint("v", out var version) || version != 1)
        {
            return BindingCheck.Rejected(WireRejection.Payload);
        }

        // Each echo must be a string equal ordinally to what was sent, and request_hash ties the
        // answer to the exact body bytes. Example: a reply carrying the right nonce but another
        // request's id rejects as Binding.
        if (!Matches(root, "profile", expected.Profile)
            || !Matches(root, "route", expected.Route)
            || !Matches(root, "request_id", expected.RequestId)
            || !Matches(root, "nonce", expected.Nonce)
            || !Matches(root, "request_hash", expected.RequestHash))
        {
            return BindingCheck.Rejected(WireRejection.Binding);
        }

        string? sessionId;
        // On a handshake the server may leave the session null or issue one, which must be a
        // well-formed secret; any other value rejects as Session.
        if (expected.IsHandshake)
        {
            if (root.IsNull("session_id"))
            {
                sessionId = null;
            }
            else if (root.TryGetSecret("session_id", out var issued))
            {
                sessionId = issued;
            }
            else
            {
                return BindingCheck.Rejected(WireRejection.Session);
            }
        }
        else if (expected.SessionId is null
            || !(root.TryGetString("session_id", out var continued)
                && string.Equals(continued, expected.SessionId, StringComparison.Ordinal)))
        {
            // Outside a handshake, the returned id must be a string equal to the outstanding one;
            // an outstanding request with no session id always rejects here.
            return BindingCheck.Rejected(WireRejection.Session);
        }
        else
        {
            sessionId = continued;
        }

        // Reached only after the echoes and session have bound, so a mismatched reply reports
        // Binding or Session even if its time is also bad.
        if (!root.TryGetTime("server_time", out var serverTime))
        {
            return BindingCheck.Rejected(WireRejection.ServerTime);
        }

        // result must be an object with a string status; its other members are left for the caller
        // to read through Result.
        if (!root.TryGetObject("result", out var result) || !result.TryGetString("status", out var status))
        {
            return BindingCheck.Rejected(WireRejection.Result);
        }

        return BindingCheck.Valid(new BoundPayload(payload, sessionId, serverTime, status, result));
    }

    /// <summary>
    /// The pre-database infrastructure body the gateway returns on these exact flat/query-only
    /// responses: a one-member object with exactly <c>error</c> and nothing else. Null for
    /// anything else.
    /// </summary>
    public static InfrastructureError? TryReadInfrastructure(StrictJsonObject body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Both conditions are required: an object with error plus any other member, with a
        // non-string error, or with an unrecognised code yields null.
        return body.HasExactKeys("error") && body.TryGetString("error", out var code)
            ? code switch
            {
                "feature_disabled" => InfrastructureError.FeatureDisabled,
                "method_not_allowed" => InfrastructureError.MethodNotAllowed,
                "invalid_request" => InfrastructureError.InvalidRequest,
                "payload_too_large" => InfrastructureError.PayloadTooLarge,
                "unsupported_media_type" => InfrastructureError.UnsupportedMediaType,
                "transport_unavailable" => InfrastructureError.TransportUnavailable,
                _ => null,
            }
            : null;
    }

    /// <summary>
    /// A missing or non-string member counts as a mismatch, the same as a different value.
    /// </summary>
    private static bool Matches(StrictJsonObject root, string name, string expected)
        => root.TryGetString(name, out var actual) && string.Equals(actual, expected, StringComparison.Ordinal);
}
