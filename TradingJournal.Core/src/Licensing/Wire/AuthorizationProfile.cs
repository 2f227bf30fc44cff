/*
 * Builds the three authorization requests and turns a raw reply into an AuthorizationReply. Each
 * builder checks its identifiers and secrets, throwing ArgumentException before anything is
 * written, then hands a JSON body callback to WireRequestWriter.Build. Interpret lets
 * SignedReply.Read verify the reply and its binding to the outstanding request. It then checks the
 * status against the route that was called, the handshake session rule and the HTTP status, and
 * only then parses the status-specific fields against the subject. Each failed check yields
 * Invalid with its own rejection reason, so callers can tell the failures apart.
 */
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Wire;

public static class AuthorizationProfile
{
    /// <summary>
    /// Profile identifier passed to every Build call.
    /// </summary>
    public const string Profile = "selbeno-authorization-1";
    public const string HandshakeRoute = "auth/handshake";
    public const string StartRoute = "auth/start";
    public const string RotationAckRoute = "auth/rotation/ack";

    /// <summary>
    /// The request cap goes to Build, while the response and payload caps go to SignedReply.Read,
    /// which applies them to the reply body.
    /// </summary>
    public const int MaxRequestBytes = 16 * 1024;
    public const int MaxResponseBytes = 48 * 1024;
    public const int MaxPayloadBytes = 32 * 1024;
    /// <summary>
    /// Replies that carry next_action must name exactly this value, which equals StartRoute;
    /// anything else makes Parse return null.
    /// </summary>
    public const string NextActionStart = "auth/start";

    /// <summary>
    /// Shared route list for statuses that may answer any of the three routes.
    /// </summary>
    private static readonly string[] AllRoutes =
    [
        HandshakeRoute, StartRoute, RotationAckRoute
    ];
    /// <summary>
    /// Lists which statuses may answer which route. A status missing from the keys is rejected as
    /// UnknownStatus, and a known status sent for a route not listed is RouteStatus. For example,
    /// rotation_pending answering auth/handshake fails even with a valid signature. Keys compare
    /// ordinally, so case matters.
    /// </summary>
    private static readonly Dictionary<string, string[]> Routes =
        new(StringComparer.Ordinal)
        {
            ["session_ready"] = [HandshakeRoute],
            ["rotation_pending"] = [StartRoute],
            ["active"] = [StartRoute, RotationAckRoute],
            ["rotation_superseded"] = [StartRoute],
            ["completion_confirmed_rotation_due"] = [RotationAckRoute],
            ["rotation_due_new_request"] = [StartRoute],
            ["email_required"] = AllRoutes,
            ["revoked"] = AllRoutes,
            ["activation_absent"] = AllRoutes,
            ["invalid_activation"] = AllRoutes,
            ["session_unavailable"] = [StartRoute, RotationAckRoute],
            ["conflict"] = AllRoutes,
            ["service_unavailable"] = AllRoutes
        };

    /// <summary>
    /// The only builder that sends no session id and sets sendBootstrapKey, and the only one
    /// carrying a handshake id. requestId and nonce are not checked here; they go straight to
    /// Build.
    /// </summary>
    public static WireRequest Handshake(
        string requestId,
        string nonce,
        string licenseId,
        string activationId,
        string marker,
        string handshakeId)
    {
        // All checks run before Build, so a bad argument throws and no request is produced.
        RequireId(licenseId, nameof(licenseId));
        RequireId(activationId, nameof(activationId));
        RequireSecret(marker, nameof(marker));
        RequireId(handshakeId, nameof(handshakeId));

        return WireRequestWriter.Build(
            Profile, HandshakeRoute, requestId, nonce, sessionId: null,
            isHandshake: true, MaxRequestBytes,
            writer =>
            {
                writer.WriteString("license_id", licenseId);
                writer.WriteString("activation_id", activationId);
                writer.WriteString("marker", marker);
                writer.WriteString("handshake_id", handshakeId);
            });
    }

    /// <summary>
    /// Needs a session id, such as the one a session_ready reply carries, and sends the same
    /// license, activation and marker fields as the handshake, minus the handshake id.
    /// </summary>
    public static WireRequest Start(
        string requestId,
        string nonce,
        string sessionId,
        string licenseId,
        string activationId,
        string marker)
    {
        RequireId(licenseId, nameof(licenseId));
        RequireId(activationId, nameof(activationId));
        RequireSecret(marker, nameof(marker));

        return WireRequestWriter.Build(
            Profile, StartRoute, requestId, nonce, sessionId,
            isHandshake: false, MaxRequestBytes,
            writer =>
            {
                writer.WriteString("license_id", licenseId);
                writer.WriteString("activation_id", activationId);
                writer.WriteString("marker", marker);
            });
    }

    /// <summary>
    /// Acknowledges a rotation using the same fields a RotationPending result holds: rotation id,
    /// generation and successor marker.
    /// </summary>
    public static WireRequest RotationAck(
        string requestId,
        string nonce,
        string sessionId,
        string licenseId,
        string activationId,
        string rotationId,
        long generation,
        string successorMarker)
    {
        RequireId(licenseId, nameof(licenseId));
        RequireId(activationId, nameof(activationId));
        RequireId(rotationId, nameof(rotationId));
        RequireSecret(successorMarker, nameof(successorMarker));
        // Generation must lie in 0 to 9,007,199,254,740,991 inclusive; for example -1 throws
        // ArgumentOutOfRangeException before the body is written.
        if (generation is < 0 or > 9_007_199_254_740_991)
        {
            throw new ArgumentOutOfRangeException(nameof(generation));
        }

        return WireRequestWriter.Build(
            Profile, RotationAckRoute, requestId, nonce, sessionId,
            isHandshake: false, MaxRequestBytes,
            writer =>
            {
                writer.WriteString("license_id", licenseId);
                writer.WriteString("activation_id", activationId);
                writer.WriteString("rotation_id", rotationId);
                writer.WriteNumber("generation", generation);
                writer.WriteString("successor_marker", successorMarker);
            });
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure decides the reason: signature and
    /// binding, known status, route, handshake session, HTTP status, then fields. The HTTP status
    /// is only compared after the body is verified, so it never decides a verified outcome by
    /// itself.
    /// </summary>
    public static AuthorizationReply Interpret(
        int httpStatus,
        ReadOnlySpan<byte> body,
        OutstandingRequest expected,
        AuthorizationSubject subject,
        LicensingTrust trust)
    {
        ArgumentNullException.ThrowIfNull(expected, nameof(expected));
        ArgumentNullException.ThrowIfNull(subject, nameof(subject));
        ArgumentNullException.ThrowIfNull(trust, nameof(trust));
        // expected and trust are passed through so Read can tie the reply to this particular
        // request and verify its signature.
        var read = SignedReply.Read(
            body, MaxResponseBytes, MaxPayloadBytes, expected, trust);
        switch (read.Kind)
        {
            // Infrastructure keeps the caller's HTTP status alongside the error; the other two
            // paths drop it.
            case SignedReply.Kind.Infrastructure:
                return new AuthorizationReply.Infrastructure(
                    read.Error!.Value, httpStatus);
            case SignedReply.Kind.Invalid:
                return new AuthorizationReply.Invalid(read.Rejection);
            default:
                break;
        }

        // Any kind other than Infrastructure or Invalid falls through here, and the code then
        // relies on Read having set Bound.
        var bound = read.Bound!;
        if (!Routes.TryGetValue(bound.Status, out var allowedRoutes))
        {
            return new AuthorizationReply.Invalid(WireRejection.UnknownStatus);
        }
        if (!allowedRoutes.Contains(
                expected.Route, StringComparer.Ordinal))
        {
            return new AuthorizationReply.Invalid(WireRejection.RouteStatus);
        }
        // Only on the handshake route, a session id must be present exactly when the status is
        // session_ready. So session_ready without a session id, or revoked with one, is rejected
        // as Session. Other routes skip this rule.
        if (expected.IsHandshake
            && (bound.Status == "session_ready")
            != (bound.SessionId is not null))
        {
            return new AuthorizationReply.Invalid(WireRejection.Session);
        }
        // The status fixes the HTTP code, so rotation_pending delivered with 200 instead of 202 is
        // rejected as HttpStatus.
        if (httpStatus != ExpectedHttpStatus(bound.Status))
        {
            return new AuthorizationReply.Invalid(WireRejection.HttpStatus);
        }

        // A null result means the payload failed its status-specific shape or subject check, which
        // is reported as Fields.
        var result = Parse(bound, subject);
        if (result is null)
        {
            return new AuthorizationReply.Invalid(WireRejection.Fields);
        }
        return new AuthorizationReply.Verified(
            bound.ServerTime, bound.SessionId, result);
    }

    /// <summary>
    /// Statuses not listed, including session_ready, active and service_unavailable, map to 200.
    /// Unknown statuses also map to 200, but Interpret has already rejected them by then.
    /// </summary>
    public static int ExpectedHttpStatus(string status) => status switch
    {
        "rotation_pending" => 202,
        "email_required" or "revoked" or "activation_absent"
            or "conflict" or "invalid_activation"
            or "session_unavailable" => 409,
        _ => 200
    };

    /// <summary>
    /// Each case demands the exact key set, including status, and typed values, and returns null on
    /// any mismatch. Results built here take the license and activation ids from the subject, which
    /// are equal to the reply's values once JoinedSubject has passed.
    /// </summary>
    private static AuthorizationWireResult? Parse(
        BoundPayload bound, AuthorizationSubject subject)
    {
        var r = bound.Result;
        switch (bound.Status)
        {
            case "session_ready":
                if (!r.HasExactKeys(
                        "status", "license_id", "activation_id")
                    || !JoinedSubject(r, subject))
                {
                    return null;
                }
                return new AuthorizationWireResult.SessionReady(
                    subject.LicenseId, subject.ActivationId);
            case "rotation_pending":
                if (!r.HasExactKeys(
                        "status", "license_id", "activation_id",
                        "rotation_id", "generation", "successor_marker")
                    || !JoinedSubject(r, subject)
                    || !r.TryGetId("rotation_id", out var rotationId)
                    || !r.TryGetUint("generation", out var generation)
                    || !r.TryGetSecret(
                        "successor_marker", out var successor))
                {
                    return null;
                }
                return new AuthorizationWireResult.RotationPending(
                    subject.LicenseId, subject.ActivationId,
                    rotationId, generation, successor);
            case "active":
                if (!r.HasExactKeys(
                        "status", "license_id", "activation_id",
                        "rotation_completed_at")
                    || !JoinedSubject(r, subject)
                    || !r.TryGetTime(
                        "rotation_completed_at", out var rotatedAt))
                {
                    return null;
                }
                return new AuthorizationWireResult.Active(
                    subject.LicenseId, subject.ActivationId, rotatedAt);
            // Only the shape is checked here; no field is compared with the subject, and the
            // reply's own rotation id and current generation are returned.
            case "rotation_superseded":
                if (!r.HasExactKeys(
                        "status", "rotation_id", "current_generation")
                    || !r.TryGetId("rotation_id", out var superseded)
                    || !r.TryGetUint(
                        "current_generation", out var currentGen))
                {
                    return null;
                }
                return new AuthorizationWireResult.RotationSuperseded(
                    superseded, currentGen);
            // The rotation id must equal the subject's RotationId, and next_action must name the
            // start route.
            case "completion_confirmed_rotation_due":
                if (!r.HasExactKeys(
                        "status", "rotation_id", "completed_at", "next_action")
                    || !r.TryGetId("rotation_id", out var dueId)
                    || !string.Equals(
                        dueId, subject.RotationId, StringComparison.Ordinal)
                    || !r.TryGetTime("completed_at", out var completed)
                    || !r.TryGetString("next_action", out var nextAction)
                    || nextAction != NextActionStart)
                {
                    return null;
                }
                return new AuthorizationWireResult.CompletionConfirmedRotationDue(
                    dueId, completed);
            case "rotation_due_new_request":
                if (!r.HasExactKeys(
                        "status", "license_id", "activation_id",
                        "rotation_completed_at", "next_action")
                    || !JoinedSubject(r, subject)
                    || !r.TryGetTime(
                        "rotation_completed_at", out var due)
                    || !r.TryGetString("next_action", out var nextAct)
                    || nextAct != NextActionStart)
                {
                    return null;
                }
                return new AuthorizationWireResult.RotationDueNewRequest(
                    subject.LicenseId, subject.ActivationId, due);
            case "email_required":
                return ParseEmailRequired(r, subject);
            // Revoked replies carry no activation id, so only the license id is matched.
            case "revoked":
                return r.HasExactKeys("status", "license_id")
                    && MatchesLicense(r, subject)
                    ? new AuthorizationWireResult.Revoked(subject.LicenseId)
                    : null;
            case "activation_absent":
                return r.HasExactKeys("status", "license_id", "activation_id")
                    && JoinedSubject(r, subject)
                    ? new AuthorizationWireResult.ActivationAbsent(
                        subject.LicenseId, subject.ActivationId)
                    : null;
            // These statuses carry nothing but status; any extra key makes the reply invalid.
            case "invalid_activation":
                return r.HasExactKeys("status")
                    ? new AuthorizationWireResult.InvalidActivation()
                    : null;
            case "session_unavailable":
                return r.HasExactKeys("status")
                    ? new AuthorizationWireResult.SessionUnavailable()
                    : null;
            case "conflict":
                // Only the three listed reasons are accepted; any other string gives null.
                if (!r.HasExactKeys("status", "reason")
                    || !r.TryGetString("reason", out var reason)
                    || reason is not("request_binding" or "marker_binding"
                        or "rotation_binding"))
                {
                    return null;
                }
                return new AuthorizationWireResult.Conflict(reason);
            case "service_unavailable":
                return r.HasExactKeys("status")
                    ? new AuthorizationWireResult.ServiceUnavailable()
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// The email object must say not_started with an explicit null procedure_id, and subject must
    /// be kind activation with an id equal to the subject's ActivationId. The result returns the
    /// reply's subject id, which has just been matched.
    /// </summary>
    private static AuthorizationWireResult? ParseEmailRequired(
        StrictJsonObject r, AuthorizationSubject subject)
    {
        if (!r.HasExactKeys(
                "status", "reason", "capability", "email", "subject")
            || !r.TryGetString("reason", out var reason)
            || reason is not("burned_marker" or "marker_mismatch"
                or "rotation_threshold")
            || !r.TryGetString("capability", out var capability)
            || capability is not("email_workflow_available"
                or "email_workflow_unavailable")
            || !r.TryGetObject("email", out var email)
            || !email.HasExactKeys("state", "procedure_id")
            || !email.TryGetString("state", out var emailState)
            || emailState != "not_started"
            || !email.IsNull("procedure_id")
            || !r.TryGetObject("subject", out var subjectObject)
            || !subjectObject.HasExactKeys("kind", "id")
            || !subjectObject.TryGetString("kind", out var subjectKind)
            || subjectKind != "activation"
            || !subjectObject.TryGetId("id", out var subjectId)
            || !string.Equals(
                subjectId, subject.ActivationId, StringComparison.Ordinal))
        {
            return null;
        }
        return new AuthorizationWireResult.EmailRequired(
            reason, subjectId, capability);
    }

    /// <summary>
    /// Matches only the license id, for replies that have no activation id.
    /// </summary>
    private static bool MatchesLicense(
        StrictJsonObject r, AuthorizationSubject subject) =>
        r.TryGetId("license_id", out var licenseId)
        && string.Equals(
            licenseId, subject.LicenseId, StringComparison.Ordinal);

    /// <summary>
    /// Both ids must parse as ids and match the subject ordinally; a missing or malformed id fails
    /// the same way a mismatch does.
    /// </summary>
    private static bool JoinedSubject(
        StrictJsonObject r, AuthorizationSubject subject) =>
        r.TryGetId("license_id", out var licenseId)
        && string.Equals(
            licenseId, subject.LicenseId, StringComparison.Ordinal)
        && r.TryGetId("activation_id", out var activationId)
        && string.Equals(
            activationId, subject.ActivationId, StringComparison.Ordinal);

    /// <summary>
    /// The accepted format is whatever WirePrimitives.IsId defines; failures throw
    /// ArgumentException naming the parameter.
    /// </summary>
    private static void RequireId(string value, string name)
    {
        if (!WirePrimitives.IsId(value))
        {
            throw new ArgumentException(
                "Expected a lowercase UUID v4.", name);
        }
    }


    /// <summary>
    /// The format is whatever WirePrimitives.IsSecret defines; the thrown exception names the
    /// parameter.
    /// </summary>
    private static void RequireSecret(string value, string name)
    {
        if (!WirePrimitives.IsSecret(value))
        {
            throw new ArgumentException(
                "Expected a 32-byte secret.", name);
        }
    }
}
