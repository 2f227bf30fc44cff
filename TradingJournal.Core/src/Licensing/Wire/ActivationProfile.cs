/*
 * Builds the five kinds of activation request and interprets the server's replies to them. Each
 * builder checks the shape of its arguments and throws ArgumentException before anything is
 * written. It then hands the route, ids and a field-writing callback to WireRequestWriter.Build
 * under the shared request size cap. Interpret takes the HTTP status, the reply bytes and the
 * OutstandingRequest that produced them, and lets SignedReply.Read authenticate and bind the
 * reply. The route matrix, the session rule, the exact HTTP status, per-status field parsing and
 * an optional license binding must all pass before a Verified reply is returned. A receipt_ready
 * reply also carries a receipt, which ActivationReceipt.Verify checks against the same trust.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Wire
{
    /// <summary>
    /// The activation and rotation wire contract. The exact constructors that
    /// prove identical encoded bytes today for handshake and activation start
    /// are routed through this single contract.
    /// </summary>
    public static class ActivationProfile
    {
        /// <summary>
        /// Passed as the profile of every request built in this class.
        /// </summary>
        public const string Profile = "selbeno-activation-2";
        /// <summary>
        /// These route names are repeated as plain strings in AllRoutes and in the Routes matrix,
        /// so renaming a route means changing all three places.
        /// </summary>
        public const string HandshakeRoute = "handshake";
        public const string StartRoute = "activation/start";
        public const string RotationAckRoute = "rotation/ack";
        public const string ReceiptAckRoute = "receipt/ack";
        public const string ResendRoute = "activation/resend";

        /// <summary>
        /// Size caps in bytes: 16384 for each built request, 49152 for a whole reply and 32768 for
        /// its payload; the last two are handed to SignedReply.Read.
        /// </summary>
        public const int MaxRequestBytes = 16 * 1024;
        public const int MaxResponseBytes = 48 * 1024;
        public const int MaxPayloadBytes = 32 * 1024;
        /// <summary>
        /// IsComputerName checks both limits together, so a computer name must satisfy the scalar
        /// limit and the byte limit.
        /// </summary>
        public const int MaxComputerNameScalars = 1024;
        public const int MaxComputerNameBytes = 1024;

        /// <summary>
        /// The only os_kind that Start ever writes into the environment object.
        /// </summary>
        public const string OsKind = "windows";

        /// <summary>
        /// Statuses that may arrive on any route share this array in the matrix below.
        /// </summary>
        private static readonly string[] AllRoutes =
        {
            "handshake", "activation/start", "rotation/ack",
            "receipt/ack", "activation/resend"
        };

        // The route matrix. Registration and activation respectively accept
        // only handshake_ready / receipt_ready on handshake and start;
        // receipt ready is also accepted on rotation ack.
        private static readonly Dictionary<string, string[]> Routes =
            new(StringComparer.Ordinal)
            {
                ["handshake_ready"] = new[] { "handshake" },
                ["rotation_pending"] = new[] { "activation/start" },
                ["receipt_ready"] = new[] { "activation/start", "rotation/ack" },
                ["receipt_acknowledged"] = new[] { "receipt/ack" },
                ["activation_blocked"] = new[] { "activation/start", "rotation/ack" },
                ["invalid_credentials"] = AllRoutes,
                ["revoked"] = AllRoutes,
                ["session_unavailable"] = new[]
                {
                    "activation/start", "rotation/ack", "receipt/ack", "activation/resend"
                },
                ["resend_queued"] = new[] { "activation/resend" },
                ["resend_too_soon"] = new[] { "activation/resend" },
                ["conflict"] = AllRoutes,
                ["service_unavailable"] = AllRoutes
            };

        /// <summary>
        /// Builds the handshake request, which checks and writes only the handshake id and the
        /// license key. It passes a null session and true in the slot where every other builder
        /// passes a session id and false.
        /// </summary>
        public static WireRequest Handshake(
            string requestId,
            string nonce,
            string handshakeId,
            string licenseKey)
        {
            RequireId(handshakeId, nameof(handshakeId));
            RequireKey(licenseKey);
            return WireRequestWriter.Build(
                Profile,
                HandshakeRoute,
                requestId,
                nonce,
                null,
                true,
                MaxRequestBytes,
                c =>
                {
                    c.WriteString("handshake_id", handshakeId);
                    c.WriteString("license_key", licenseKey);
                });
        }

        /// <summary>
        /// Builds the activation start request: the license key, the marker secret, the intent id
        /// and a nested environment object holding the computer name and the fixed os_kind. Unlike
        /// Handshake it may carry a session id, which is passed through without a check here.
        /// </summary>
        public static WireRequest Start(
            string requestId,
            string nonce,
            string? sessionId,
            string licenseKey,
            string marker,
            string intentId,
            string computerName)
        {
            RequireKey(licenseKey);
            RequireSecret(marker, nameof(marker));
            RequireId(intentId, nameof(intentId));
            // Rejects an empty or over-long computer name here, so Build is never handed a name
            // outside the computer name bounds.
            if (!IsComputerName(computerName))
                throw new ArgumentException(
                    "A computer name is 1 to 1024 scalars and bytes.",
                    nameof(computerName));
            return WireRequestWriter.Build(
                Profile,
                StartRoute,
                requestId,
                nonce,
                sessionId,
                false,
                MaxRequestBytes,
                c =>
                {
                    c.WriteString("license_key", licenseKey);
                    c.WriteString("marker", marker);
                    c.WriteString("intent_id", intentId);
                    // environment is a nested JSON object, and its two fields are written between
                    // the start and end calls, so any field added to it must go before
                    // WriteEndObject.
                    c.WritePropertyName("environment");
                    c.WriteStartObject();
                    c.WriteString("computer_name", computerName);
                    c.WriteString("os_kind", OsKind);
                    c.WriteEndObject();
                });
        }

        /// <summary>
        /// Builds the rotation acknowledgement. Its intent id and successor marker match the fields
        /// of a RotationPending result, and the license key is sent with them.
        /// </summary>
        public static WireRequest RotationAck(
            string requestId,
            string nonce,
            string? sessionId,
            string licenseKey,
            string intentId,
            string successorMarker)
        {
            RequireKey(licenseKey);
            RequireId(intentId, nameof(intentId));
            RequireSecret(successorMarker, nameof(successorMarker));
            return WireRequestWriter.Build(
                Profile,
                RotationAckRoute,
                requestId,
                nonce,
                sessionId,
                false,
                MaxRequestBytes,
                c =>
                {
                    c.WriteString("license_key", licenseKey);
                    c.WriteString("intent_id", intentId);
                    c.WriteString("successor_marker", successorMarker);
                });
        }

        /// <summary>
        /// Builds the receipt acknowledgement, naming an activation id such as the one a
        /// ReceiptReady result carries. The route matrix accepts a receipt_acknowledged reply only
        /// on this route.
        /// </summary>
        public static WireRequest ReceiptAck(
            string requestId,
            string nonce,
            string? sessionId,
            string licenseKey,
            string activationId,
            string marker)
        {
            RequireKey(licenseKey);
            RequireId(activationId, nameof(activationId));
            RequireSecret(marker, nameof(marker));
            return WireRequestWriter.Build(
                Profile,
                ReceiptAckRoute,
                requestId,
                nonce,
                sessionId,
                false,
                MaxRequestBytes,
                c =>
                {
                    c.WriteString("license_key", licenseKey);
                    c.WriteString("activation_id", activationId);
                    c.WriteString("marker", marker);
                });
        }

        /// <summary>
        /// Builds the resend request. The route matrix accepts resend_queued and resend_too_soon
        /// replies only on this route.
        /// </summary>
        public static WireRequest Resend(
            string requestId,
            string nonce,
            string? sessionId,
            string licenseKey,
            string marker,
            string? intentId)
        {
            RequireKey(licenseKey);
            RequireSecret(marker, nameof(marker));
            RequireId(intentId, nameof(intentId));
            return WireRequestWriter.Build(
                Profile,
                ResendRoute,
                requestId,
                nonce,
                sessionId,
                false,
                MaxRequestBytes,
                c =>
                {
                    c.WriteString("license_key", licenseKey);
                    c.WriteString("marker", marker);
                    c.WriteString("intent_id", intentId!);
                });
        }

        /// <summary>
        /// A computer name: 1 to 1024 scalars and 1 to 1024 bytes.
        /// </summary>
        public static bool IsComputerName(string? name) =>
            WirePrimitives.IsBoundedText(name, MaxComputerNameScalars, MaxComputerNameBytes);

        /// <summary>
        /// Parses, authenticates, profile-binds and validates one activation
        /// response against the request that produced it.
        /// </summary>
        /// <param name="licenseId">The license the caller caches or will cache
        /// for this server-acknowledged request, or <c>null</c> for an
        /// authenticated handshake whose license is not yet known. When known,
        /// an engaged payload license must equal it and is rejected otherwise.</param>
        public static ActivationReply Interpret(
            int httpStatus,
            ReadOnlySpan<byte> body,
            OutstandingRequest expected,
            LicensingTrust trust,
            string? licenseId = null)
        {
            // Both arguments are dereferenced below, so a null one is thrown as a caller error and
            // never becomes an Invalid reply.
            ArgumentNullException.ThrowIfNull(expected);
            ArgumentNullException.ThrowIfNull(trust);

            // Read handles the size limits, the signature and the binding to the expected request,
            // and reports one of three kinds; only the bound kind falls through the switch to the
            // checks below.
            var read = SignedReply.Read(
                body,
                MaxResponseBytes,
                MaxPayloadBytes,
                expected,
                trust);
            switch (read.Kind)
            {
                case SignedReply.Kind.Infrastructure:
                    // An infrastructure result keeps the HTTP status alongside the read error.
                    return new ActivationReply.Infrastructure(read.Error!.Value, httpStatus);
                case SignedReply.Kind.Invalid:
                    return new ActivationReply.Invalid(read.Rejection);
            }

            // Past the switch, Bound is set, and its status must appear in the Routes matrix or
            // the reply is rejected as UnknownStatus.
            var bound = read.Bound!;
            if (!Routes.TryGetValue(bound.Status, out var routes))
                return new ActivationReply.Invalid(WireRejection.UnknownStatus);
            // The status must also be allowed on the route of the request that produced the reply:
            // receipt_ready answering a receipt/ack request is rejected as RouteStatus, while on
            // rotation/ack it passes.
            if (!routes.Contains(expected.Route))
                return new ActivationReply.Invalid(WireRejection.RouteStatus);

            // A client handshake is sessionless; registration uses an existing
            // session. Only a successful outcome binds a session.
            if (expected.IsHandshake
                && (bound.Status == "handshake_ready") != (bound.SessionId is not null))
                return new ActivationReply.Invalid(WireRejection.Session);
            // The session rule above compares two booleans, so handshake_ready without a session
            // id, or any other handshake status with one, fails. Then the status code must equal
            // the one ExpectedHttpStatus gives: a resend_too_soon body under HTTP 200 fails,
            // because it must come with 429.
            if (httpStatus != ExpectedHttpStatus(bound.Status))
                return new ActivationReply.Invalid(WireRejection.HttpStatus);

            // Parse checks the exact key set and field shapes of the result object for this
            // status; a null result comes with the rejection to report.
            var (result, rejection) = Parse(bound, expected.Route, trust);
            if (result is null)
                return new ActivationReply.Invalid(rejection);

            // An engaged payload license must match the license the caller
            // caches or will cache for this request. This is checked for every
            // actionable result, including receipt_ready and
            // receipt_acknowledged, whose licenses reach the cache through
            // receipt activation.
            if (licenseId is not null)
            {
                // LicenseOf returns null for results that carry no license, such as
                // invalid_credentials or a blocked subject that is not a license, so those results
                // skip the comparison.
                string? payloadLicense = LicenseOf(result);
                if (payloadLicense is not null
                    && !string.Equals(payloadLicense, licenseId, StringComparison.Ordinal))
                    return new ActivationReply.Invalid(WireRejection.Binding);
            }

            // The server time and session id come from the bound reply, not from the parsed
            // result.
            return new ActivationReply.Verified(bound.ServerTime, bound.SessionId, result);
        }

        /// <summary>
        /// Maps each result that names a license to that license id. HandshakeReady also carries
        /// one but maps to null, so the binding check in Interpret never applies to it. An
        /// ActivationBlocked result counts only when its subject kind is license, and then its
        /// subject id is the license.
        /// </summary>
        private static string? LicenseOf(ActivationWireResult result) =>
            result switch
            {
                ActivationWireResult.RotationPending r => r.LicenseId,
                ActivationWireResult.ReceiptReady r => r.LicenseId,
                ActivationWireResult.ReceiptAcknowledged r => r.LicenseId,
                ActivationWireResult.Revoked r => r.LicenseId,
                ActivationWireResult.ActivationBlocked r
                    when r.SubjectKind == "license" => r.SubjectId,
                ActivationWireResult.NewDeviceConfirmationRequired r => r.LicenseId,
                _ => null
            };

        /// <summary>The exact HTTP status each activation outcome must carry.</summary>
        public static int ExpectedHttpStatus(string status) =>
            status switch
            {
                "rotation_pending" => 202,
                "resend_queued" => 202,
                "resend_too_soon" => 429,
                "activation_blocked" => 409,
                _ => 200
            };

        /// <summary>
        /// Builds the typed result for every status except receipt_ready in one switch. Each arm
        /// requires the exact key set and valid field shapes, and an arm that does not match yields
        /// null. Every failure here is reported as Fields, including an activation_blocked reply
        /// that ParseBlocked refuses.
        /// </summary>
        private static (ActivationWireResult? Result, WireRejection Rejection) Parse(
            BoundPayload bound,
            string route,
            LicensingTrust trust)
        {
            var result = bound.Result;
            // rotation_pending must carry activation as an explicit JSON null, and conflict
            // accepts only the three binding reasons; any other reason leaves its arm unmatched.
            ActivationWireResult? parsed = bound.Status switch
            {
                "handshake_ready" when result.HasExactKeys("status", "license_id")
                    && result.TryGetId("license_id", out var li)
                    => new ActivationWireResult.HandshakeReady(li),
                "rotation_pending" when result.HasExactKeys(
                        "status",
                        "license_id",
                        "intent_id",
                        "successor_marker",
                        "activation")
                    && result.TryGetId("license_id", out var li)
                    && result.TryGetId("intent_id", out var ii)
                    && result.TryGetSecret("successor_marker", out var sm)
                    && result.IsNull("activation")
                    => new ActivationWireResult.RotationPending(li, ii, sm),
                "receipt_acknowledged" when result.HasExactKeys(
                        "status",
                        "license_id",
                        "activation_id")
                    && result.TryGetId("license_id", out var li)
                    && result.TryGetId("activation_id", out var ai)
                    => new ActivationWireResult.ReceiptAcknowledged(li, ai),
                "activation_blocked" => ParseBlocked(result, route),
                "resend_queued" when result.HasExactKeys("status", "email")
                    && result.TryGetObject("email", out var em)
                    && TryReadMail(em, out var mail)
                    => new ActivationWireResult.ResendQueued(mail),
                "resend_too_soon" when result.HasExactKeys("status", "next_send_at")
                    && result.TryGetTime("next_send_at", out var ns)
                    => new ActivationWireResult.ResendTooSoon(ns),
                "invalid_credentials" when result.HasExactKeys("status")
                    => new ActivationWireResult.InvalidCredentials(),
                "revoked" when result.HasExactKeys("status", "license_id")
                    && result.TryGetId("license_id", out var li)
                    => new ActivationWireResult.Revoked(li),
                "session_unavailable" when result.HasExactKeys("status")
                    => new ActivationWireResult.SessionUnavailable(),
                "conflict" when result.HasExactKeys("status", "reason")
                    && result.TryGetString("reason", out var reason)
                    && reason is "request_binding" or "intent_binding" or "marker_binding"
                    => new ActivationWireResult.Conflict(reason!),
                "service_unavailable" when result.HasExactKeys("status")
                    => new ActivationWireResult.ServiceUnavailable(),
                _ => null
            };
            // receipt_ready falls to the switch's default arm, so it is handled here;
            // ParseReceiptReady needs the trust and returns its own rejection.
            if (bound.Status == "receipt_ready")
                return ParseReceiptReady(bound, trust);
            return parsed is null
                ? (null, WireRejection.Fields)
                : (parsed, WireRejection.None);
        }

        /// <summary>
        /// Accepts two shapes of activation_blocked. new_device_confirmation_required is valid only
        /// on the start route with a license subject. Its email is either a bare not_started state,
        /// when the capability is email_workflow_unavailable, or a full mail object, when the
        /// capability is email_workflow_available. Any other reason must be a recovery reason with
        /// the unavailable capability, a not_started email with a null procedure_id, and an allowed
        /// subject kind. A mismatch returns null.
        /// </summary>
        private static ActivationWireResult? ParseBlocked(
            StrictJsonObject r,
            string route)
        {
            // `email` is always present as an object, also when the email
            // workflow is unavailable. It is never omitted.
            if (!r.HasExactKeys("status", "reason", "capability", "email", "subject"))
                return null;
            // All five keys are known to be present by now; these reads fail when a value is not
            // of the expected kind.
            if (!r.TryGetString("reason", out var reason)
                || !r.TryGetString("capability", out var cap)
                || !r.TryGetObject("email", out var email))
                return null;
            // The subject must be exactly kind and id; its kind is read here and checked against
            // the reason below.
            if (!r.TryGetObject("subject", out var subject)
                || !subject.HasExactKeys("kind", "id")
                || !subject.TryGetString("kind", out var kind)
                || !subject.TryGetId("id", out var id))
                return null;

            if (reason == "new_device_confirmation_required")
            {
                // The route matrix also allows activation_blocked on rotation/ack, but this reason
                // is refused there.
                if (route != StartRoute || kind != "license") return null;
                // With the workflow unavailable, the result carries no mail, and the email object
                // may hold nothing but state not_started.
                if (cap == "email_workflow_unavailable")
                {
                    if (!email.HasExactKeys("state")
                        || !email.TryGetString("state", out var es)
                        || es != "not_started")
                        return null;
                    return new ActivationWireResult.NewDeviceConfirmationRequired(id, null);
                }
                // A capability other than the two named ones fails here.
                if (cap != "email_workflow_available"
                    || !TryReadMail(email, out var mail))
                    return null;
                return new ActivationWireResult.NewDeviceConfirmationRequired(id, mail);
            }

            // The recovery reasons: no email workflow is ever active.
            if (!email.HasExactKeys("state", "procedure_id")
                || !email.TryGetString("state", out var state)
                || state != "not_started"
                || !email.IsNull("procedure_id"))
                return null;
            // For example, reason burned_marker with capability email_workflow_unavailable and
            // subject kind activation passes; the same reply with capability
            // email_workflow_available returns null.
            bool recoveryReason =
                reason == "replacement_required" || reason == "burned_marker"
                || reason == "recovery_required";
            bool valid = recoveryReason
                && cap == "email_workflow_unavailable"
                && kind is "activation_intent" or "activation" or "license";
            return valid
                ? new ActivationWireResult.ActivationBlocked(reason, kind, id, cap)
                : null;
        }

        /// <summary>
        /// Reads the mail object used by resend_queued and by new-device confirmation. All four
        /// keys must be present. masked_email is limited to 320 scalars and 1280 bytes, expires_at
        /// must be a time, state must be one of five words, and next_send_at may be null. On any
        /// failure it returns false.
        /// </summary>
        private static bool TryReadMail(
            StrictJsonObject email,
            out DeviceConfirmationMail mail)
        {
            // Set so that the out parameter is assigned on every false return; callers read mail
            // only after true.
            mail = null!;
            if (!email.HasExactKeys("state", "masked_email", "expires_at", "next_send_at")
                || !email.TryGetString("state", out var s)
                || !email.TryGetString("masked_email", out var masked)
                || !WirePrimitives.IsBoundedText(masked, 320, 320 * 4)
                || !email.TryGetTime("expires_at", out var exp))
                return false;
            EmailMailState state;
            switch (s)
            {
                case "queued": state = EmailMailState.Queued; break;
                case "sending": state = EmailMailState.Sending; break;
                case "accepted": state = EmailMailState.Accepted; break;
                case "failed": state = EmailMailState.Failed; break;
                case "unknown": state = EmailMailState.Unknown; break;
                default: return false;
            }
            // next_send_at must be present but may be JSON null, which leaves next null; a
            // non-null value that is not a time makes the whole mail object fail.
            DateTimeOffset? next = null;
            if (!email.IsNull("next_send_at"))
            {
                if (!email.TryGetTime("next_send_at", out var n))
                    return false;
                next = n;
            }
            mail = new DeviceConfirmationMail(state, masked!, exp, next);
            return true;
        }

        /// <summary>
        /// Handles receipt_ready, the only status whose result is checked against the trust.
        /// intent_id must be present but may be null. The receipt is verified from its exact bytes
        /// within the payload and must name the same license and activation as the surrounding
        /// result.
        /// </summary>
        private static (ActivationWireResult? Result, WireRejection Rejection) ParseReceiptReady(
            BoundPayload bound,
            LicensingTrust trust)
        {
            var result = bound.Result;
            if (!result.HasExactKeys(
                    "status",
                    "license_id",
                    "activation_id",
                    "intent_id",
                    "receipt")
                || !result.TryGetId("license_id", out var license)
                || !result.TryGetId("activation_id", out var activation)
                || !result.TryGetObject("receipt", out var receipt))
                return (null, WireRejection.Fields);
            string? intent = null;
            if (!result.IsNull("intent_id"))
            {
                if (!result.TryGetId("intent_id", out var i))
                    return (null, WireRejection.Fields);
                intent = i;
            }

            // The receipt is self-contained and verified under its own profile
            // and trust, and is bound to this payload's license and activation.
            var check = ActivationReceipt.Verify(
                bound.Payload.AsSpan(receipt.Start, receipt.Length),
                trust);
            // A receipt failure is reported as the single Receipt rejection, whatever
            // ReceiptRejection it carried.
            if (!check.IsValid)
                return (null, WireRejection.Receipt);
            var verified = check.Receipt!;
            // A receipt that verifies on its own but names a different license or activation than
            // this result is rejected, so a valid receipt cannot be paired with another reply.
            if (!string.Equals(verified.LicenseId, license, StringComparison.Ordinal)
                || !string.Equals(verified.ActivationId, activation, StringComparison.Ordinal))
                return (null, WireRejection.Receipt);

            return (new ActivationWireResult.ReceiptReady(license, activation, intent, verified),
                    WireRejection.None);
        }

        /// <summary>
        /// The three Require helpers throw ArgumentException with the parameter name when
        /// WirePrimitives refuses the value's shape; each builder calls them before building
        /// anything.
        /// </summary>
        private static void RequireKey(string? licenseKey)
        {
            if (!WirePrimitives.IsLicenseKey(licenseKey))
                throw new ArgumentException(
                    "The key does not have this profile's shape.", nameof(licenseKey));
        }

        private static void RequireId(string? value, string name)
        {
            if (!WirePrimitives.IsId(value))
                throw new ArgumentException("Expected a lowercase UUID v4.", name);
        }

        private static void RequireSecret(string? value, string name)
        {
            if (!WirePrimitives.IsSecret(value))
                throw new ArgumentException("Expected a 32-byte secret.", name);
        }
    }
}
