/*
 * Builds the JSON body of each request in an e-mail licensing procedure and turns each signed
 * reply into a typed result or a rejection. Every request factory checks its arguments with the
 * Require* helpers, which throw ArgumentException, before it hands a content callback to Build.
 * Build writes that content under this profile with no session and a byte cap. Interpret checks a
 * reply in a fixed order: SignedReply.Read, no session, a known status, a route that status may
 * answer, the matching HTTP status, and then the fields for that status in Parse. The static
 * tables are only read after type initialization, so no call changes shared state.
 */
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// selbeno-email-1. Builds each request of the e-mail procedure and verifies each signed
/// reply against the route it answers.
/// </summary>
public static class EmailProcedureProfile
{
    /// <summary>
    /// Build writes this value into every request through WireRequestWriter.Build, so all requests
    /// built here carry the same profile name.
    /// </summary>
    public const string Profile = "selbeno-email-1";
    /// <summary>
    /// The routes name the outgoing requests and are also the values in Routes and
    /// MarkerBindingRoutes. Interpret compares them to expected.Route ordinally, so a route must be
    /// spelled the same way in both places.
    /// </summary>
    public const string HandshakeRoute = "email/handshake";
    public const string StartRoute = "email/procedure/start";
    public const string ReadyRoute = "email/procedure/ready";
    public const string StatusRoute = "email/procedure/status";
    public const string ResendRoute = "email/procedure/resend";
    public const string CancelRoute = "email/procedure/cancel";
    public const string ResultRoute = "email/procedure/result";
    public const string ResultAckRoute = "email/procedure/result-ack";

    /// <summary>
    /// These are the seven procedure routes and exclude the handshake. A status mapped to this
    /// array answers any of them, but on HandshakeRoute it is rejected as RouteStatus.
    /// </summary>
    static readonly string[] ProcedureRoutes =
    {
        StartRoute, ReadyRoute, StatusRoute, ResendRoute, CancelRoute, ResultRoute, ResultAckRoute,
    };

    /// <summary>The closed reply set, with the routes each one can answer.</summary>
    static readonly Dictionary<string, string[]> Routes = new(StringComparer.Ordinal)
    {
        ["time_ready"] = new[] { HandshakeRoute },
        ["procedure_prepared"] = new[] { StartRoute, StatusRoute },
        ["procedure_state"] = new[] { StartRoute, ReadyRoute, StatusRoute, ResendRoute, CancelRoute },
        ["resend_queued"] = new[] { ResendRoute },
        ["resend_too_soon"] = new[] { ResendRoute },
        ["result_pending"] = new[] { ResultRoute },
        ["result_ready"] = new[] { ResultRoute },
        ["result_acknowledged"] = new[] { ResultAckRoute },
        ["result_unavailable"] = new[] { ResultRoute, ResultAckRoute },
        ["grant_closed"] = new[] { ResultRoute },
        ["no_longer_current"] = new[] { ResultRoute, ResultAckRoute },
        ["revoked"] = ProcedureRoutes,
        ["invalid_procedure"] = ProcedureRoutes,
        ["ground_unavailable"] = new[] { StartRoute },
        ["conflict"] = ProcedureRoutes,
        ["service_unavailable"] = ProcedureRoutes,
    };

    /// <summary>The routes a marked conflict may arrive on — the three that prove control.</summary>
    static readonly string[] MarkerBindingRoutes =
    {
        ReadyRoute, ResendRoute, ResultAckRoute,
    };

    /// <summary>
    /// This is the exact key set of a bare view reply, including "status", because HasExactKeys
    /// checks the whole result object. procedure_prepared needs these keys plus successor_marker. A
    /// key added here must also be read in TryReadView, or it becomes required but ignored.
    /// </summary>
    static readonly string[] ViewKeys =
    {
        "status", "procedure_id", "mode", "state", "target_kind", "created_at", "expires_at",
        "mail_state", "next_send_at", "completed_available", "masked_email",
    };

    /// <summary>
    /// This cap is passed to Build for every request except the start that carries a receipt, which
    /// uses MaxStartBytes (32768 rather than 16384). The receipt may take up to 24576 bytes, which
    /// leaves 8192 bytes for the other start fields.
    /// </summary>
    public const int MaxRequestBytes = 16384;

    /// <summary>The largest start body, which may carry a receipt inline.</summary>
    public const int MaxStartBytes = 32 * 1024;

    /// <summary>The largest inline receipt.</summary>
    public const int MaxReceiptBytes = 24 * 1024;

    /// <summary>
    /// Both limits go to SignedReply.Read. The payload limit of 32768 is what bounds a result_ready
    /// reply, including the receipt embedded in it.
    /// </summary>
    public const int MaxResponseBytes = 49152;
    public const int MaxPayloadBytes = 32768;

    /// <summary>The masked address is at most 320 scalars and, independently, 1280 bytes.</summary>
    public const int MaxMaskedEmailScalars = 320;
    /// <summary>
    /// TryReadView checks both limits through IsBoundedText. An ASCII address of 320 scalars is 320
    /// bytes, and 320 four-byte scalars reach exactly 1280 bytes.
    /// </summary>
    public const int MaxMaskedEmailBytes = 1280;

    /// <summary>The handshake carries only its id.</summary>
    public static WireRequest Handshake(string requestId, string nonce, string handshakeId)
    {
        // Keep the handshake id. It must be passed to Interpret again, because a time_ready reply
        // is only accepted when it echoes this same id.
        RequireId(handshakeId, nameof(handshakeId));
        return Build(HandshakeRoute, requestId, nonce, MaxRequestBytes, content: c =>
        {
            c.WriteString("handshake_id", handshakeId);
        });
    }

    /// <summary>Starts a new_device or full_slots procedure with the key and an intent.</summary>
    public static WireRequest StartWithKey(
        string requestId, string nonce, EmailProcedureMode mode, EmailStartSecrets secrets,
        string licenseKey, string marker, string intentId, string computerName)
    {
        // ReceiptRecovery and the known_* modes are refused here, because they start through
        // StartWithReceipt and StartForActivation, which write different fields.
        if (mode is not (EmailProcedureMode.FullSlots or EmailProcedureMode.NewDevice))
        {
            throw new ArgumentException(
                "Only new_device and full_slots start with a key and an intent.", nameof(mode));
        }

        // Every check runs before Build, so a bad argument throws before any bytes are written.
        // The first check that fails names the parameter in the exception.
        RequireSecrets(secrets);
        RequireKey(licenseKey);
        RequireSecret(marker, nameof(marker));
        RequireId(intentId, nameof(intentId));
        RequireComputerName(computerName);

        // The body lists mode, procedure_id, status_secret and delivery_secret, then the key
        // fields, then the environment object.
        return Build(StartRoute, requestId, nonce, MaxRequestBytes, content: c =>
        {
            WriteStart(c, mode, secrets);
            c.WriteString("license_key", licenseKey);
            c.WriteString("marker", marker);
            c.WriteString("intent_id", intentId);
            WriteEnvironment(c, computerName);
        });
    }

    /// <summary>
    /// The known_* procedures name the license and activation they are about, instead of
    /// proving the key.
    /// </summary>
    public static WireRequest StartForActivation(
        string requestId, string nonce, EmailProcedureMode mode, EmailStartSecrets secrets,
        string licenseId, string activationId, string marker, string computerName)
    {
        // Only these three modes name a license and an activation instead of sending the key.
        if (mode is not (EmailProcedureMode.KnownBurned or EmailProcedureMode.KnownMismatch
            or EmailProcedureMode.KnownThreshold))
        {
            throw new ArgumentException("Only the known_* modes start for an activation.", nameof(mode));
        }

        RequireSecrets(secrets);
        RequireId(licenseId, nameof(licenseId));
        RequireId(activationId, nameof(activationId));
        RequireSecret(marker, nameof(marker));
        RequireComputerName(computerName);

        return Build(StartRoute, requestId, nonce, MaxRequestBytes, content: c =>
        {
            WriteStart(c, mode, secrets);
            c.WriteString("license_id", licenseId);
            c.WriteString("activation_id", activationId);
            c.WriteString("marker", marker);
            WriteEnvironment(c, computerName);
        });
    }

    /// <summary>
    /// receipt_recovery proves the key and carries the lost activation's inline receipt
    /// whole, written as received.
    /// </summary>
    public static WireRequest StartWithReceipt(
        string requestId, string nonce, EmailStartSecrets secrets, string licenseKey,
        ReadOnlySpan<byte> receiptEnvelope, string computerName)
    {
        RequireSecrets(secrets);
        RequireKey(licenseKey);
        RequireComputerName(computerName);
        // The size and the exact five-key envelope shape are checked before the bytes are copied
        // or written.
        if (!IsReceiptEnvelope(receiptEnvelope))
        {
            throw new ArgumentException(
                "Expected an activation receipt envelope of at most the profile's size.", nameof(receiptEnvelope));
        }

        // The span is copied to an array because a ReadOnlySpan is a ref struct, and the content
        // lambda cannot capture it.
        var receipt = receiptEnvelope.ToArray();

        // The larger MaxStartBytes cap is used because the receipt alone may reach
        // MaxReceiptBytes.
        return Build(StartRoute, requestId, nonce, MaxStartBytes, content: c =>
        {
            WriteStart(c, EmailProcedureMode.ReceiptRecovery, secrets);
            c.WriteString("license_key", licenseKey);
            c.WritePropertyName("receipt");
            // The envelope bytes are written as they are, not rebuilt from the parsed values. With
            // validation left on, the writer still rejects bytes that are not one valid JSON
            // value.
            c.WriteRawValue(receipt, skipInputValidation: false);
            WriteEnvironment(c, computerName);
        });
    }

    /// <summary>
    /// Ready proves control with the status secret and sends the successor marker. ReadyRoute is
    /// one of MarkerBindingRoutes, so a marker_binding conflict is a valid answer to it.
    /// </summary>
    public static WireRequest Ready(
        string requestId, string nonce, string procedureId, string statusSecret, string successorMarker)
    {
        RequireId(procedureId, nameof(procedureId));
        RequireSecret(statusSecret, nameof(statusSecret));
        RequireSecret(successorMarker, nameof(successorMarker));

        return Build(ReadyRoute, requestId, nonce, MaxRequestBytes, content: c =>
        {
            c.WriteString("procedure_id", procedureId);
            c.WriteString("status_secret", statusSecret);
            c.WriteString("successor_marker", successorMarker);
        });
    }

    /// <summary>
    /// Status, Resend and Cancel send the same procedure_id and status_secret body through Proved.
    /// Only the route differs, so their replies are told apart by the Routes table.
    /// </summary>
    public static WireRequest Status(string requestId, string nonce, string procedureId, string statusSecret) =>
        Proved(StatusRoute, requestId, nonce, procedureId, statusSecret);

    public static WireRequest Resend(string requestId, string nonce, string procedureId, string statusSecret) =>
        Proved(ResendRoute, requestId, nonce, procedureId, statusSecret);

    public static WireRequest Cancel(string requestId, string nonce, string procedureId, string statusSecret) =>
        Proved(CancelRoute, requestId, nonce, procedureId, statusSecret);

    /// <summary>
    /// The result request proves control with an EmailProof, which is either the delivery secret
    /// with a marker or the license key with a marker, rather than with the status secret.
    /// </summary>
    public static WireRequest Result(string requestId, string nonce, string procedureId, EmailProof proof)
    {
        RequireId(procedureId, nameof(procedureId));
        RequireProof(proof);

        return Build(ResultRoute, requestId, nonce, MaxRequestBytes, content: c =>
        {
            c.WriteString("procedure_id", procedureId);
            WriteProof(c, proof);
        });
    }

    /// <summary>
    /// The ack names the activation being acknowledged. A result_acknowledged reply must carry the
    /// same procedure id, and Interpret checks that id when one is given to it.
    /// </summary>
    public static WireRequest ResultAck(
        string requestId, string nonce, string procedureId, string activationId, EmailProof proof)
    {
        RequireId(procedureId, nameof(procedureId));
        RequireId(activationId, nameof(activationId));
        RequireProof(proof);

        return Build(ResultAckRoute, requestId, nonce, MaxRequestBytes, content: c =>
        {
            c.WriteString("procedure_id", procedureId);
            c.WriteString("activation_id", activationId);
            WriteProof(c, proof);
        });
    }

    /// <summary>
    /// This is the only mapping between modes and wire words. TryParseMode inverts it by calling it
    /// for each enum value, so an enum value with no case here makes both methods throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ModeName(EmailProcedureMode mode) => mode switch
    {
        EmailProcedureMode.FullSlots => "full_slots",
        EmailProcedureMode.NewDevice => "new_device",
        EmailProcedureMode.KnownBurned => "known_burned",
        EmailProcedureMode.KnownMismatch => "known_mismatch",
        EmailProcedureMode.KnownThreshold => "known_threshold",
        EmailProcedureMode.ReceiptRecovery => "receipt_recovery",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };

    /// <summary>
    /// The match is ordinal and case-sensitive, so "Full_Slots" fails. On a failure, mode is set to
    /// the enum default and must not be used.
    /// </summary>
    public static bool TryParseMode(string name, out EmailProcedureMode mode)
    {
        foreach (EmailProcedureMode candidate in Enum.GetValues<EmailProcedureMode>())
        {
            if (string.Equals(ModeName(candidate), name, StringComparison.Ordinal))
            {
                mode = candidate;
                return true;
            }
        }

        mode = default;
        return false;
    }

    /// <summary>Interprets one reply in phase order.</summary>
    public static EmailReply Interpret(
        int httpStatus,
        ReadOnlySpan<byte> body,
        OutstandingRequest expected,
        LicensingTrust trust,
        string? handshakeId = null,
        string? procedureId = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(trust);

        // Read receives both size caps, the outstanding request and the trust. Its Kind decides
        // whether the reply goes any further.
        SignedReply.Reading read = SignedReply.Read(body, MaxResponseBytes, MaxPayloadBytes, expected, trust);

        switch (read.Kind)
        {
            case SignedReply.Kind.Infrastructure:
                // An infrastructure failure keeps the HTTP status, because it was never checked
                // against a signed status.
                return new EmailReply.Infrastructure(read.Error!.Value, httpStatus);

            case SignedReply.Kind.Invalid:
                return new EmailReply.Invalid(read.Rejection);
        }

        // Any kind other than the two above is taken to carry a bound payload. Bound is assumed to
        // be non-null here.
        BoundPayload bound = read.Bound!;

        // This profile has no session to match.
        if (bound.SessionId is not null)
        {
            return new EmailReply.Invalid(WireRejection.Session);
        }

        // An unknown status is rejected before the route check, so a status missing from the table
        // is UnknownStatus and never RouteStatus.
        if (!Routes.TryGetValue(bound.Status, out string[] allowedRoutes))
        {
            return new EmailReply.Invalid(WireRejection.UnknownStatus);
        }

        // For example, resend_queued arriving for a Status request is rejected as RouteStatus,
        // because only ResendRoute lists it.
        if (!allowedRoutes.Contains(expected.Route, StringComparer.Ordinal))
        {
            return new EmailReply.Invalid(WireRejection.RouteStatus);
        }

        // For example, resend_too_soon with HTTP 200 is rejected as HttpStatus, because it has to
        // arrive with 429.
        if (httpStatus != ExpectedHttpStatus(bound.Status))
        {
            return new EmailReply.Invalid(WireRejection.HttpStatus);
        }

        (EmailWireResult? result, WireRejection rejection) = Parse(bound, expected.Route, trust, handshakeId, procedureId);

        // A null result carries the rejection chosen by Parse: Fields for a wrong shape, or
        // Receipt from the result_ready path.
        if (result is null)
        {
            return new EmailReply.Invalid(rejection);
        }

        // The verified reply carries the server time from the signed payload, not from the
        // transport.
        return new EmailReply.Verified(bound.ServerTime, result);
    }

    /// <summary>Transport mapping: the HTTP status each reply status has to arrive with.</summary>
    public static int ExpectedHttpStatus(string status) => status switch
    {
        "resend_queued" => 202,
        "resend_too_soon" => 429,
        "service_unavailable" => 503,
        "invalid_procedure" or "no_longer_current" or "ground_unavailable"
            or "result_unavailable" or "conflict" or "grant_closed" or "revoked" => 409,
        _ => 200,
    };

    /// <summary>
    /// result_ready is handled on its own path, because it needs the raw payload bytes and can fail
    /// with Receipt. Every other status becomes either a result or Fields.
    /// </summary>
    static (EmailWireResult? Result, WireRejection Rejection) Parse(
        BoundPayload bound,
        string route,
        LicensingTrust trust,
        string? handshakeId,
        string? procedureId)
    {
        StrictJsonObject r = bound.Result;

        if (bound.Status == "result_ready")
        {
            return ParseResultReady(bound, trust, procedureId);
        }

        // When a when-guard fails, the arm falls through to the discard and yields null, so a
        // known status with wrong or extra fields is rejected as Fields. time_ready needs a
        // handshakeId; without one, every time_ready reply is rejected. result_unavailable accepts
        // only the completed, cancelled or expired state. A marker_binding conflict counts only on
        // the three routes that prove control, while request_binding is accepted on any route that
        // allows conflict.
        EmailWireResult? parsed = bound.Status switch
        {
            "time_ready" when handshakeId is not null
                && r.HasExactKeys("status", "handshake_id")
                && r.TryGetId("handshake_id", out string got)
                && string.Equals(got, handshakeId, StringComparison.Ordinal)
                => new EmailWireResult.TimeReady(),

            "procedure_prepared" when
                r.HasExactKeys([.. ViewKeys, "successor_marker"])
                && TryReadView(r, procedureId, out EmailProcedureView prepared)
                && r.TryGetSecret("successor_marker", out string marker)
                => new EmailWireResult.ProcedurePrepared(prepared, marker),

            "procedure_state" => ViewOnly(r, procedureId, v => new EmailWireResult.ProcedureState(v)),
            "resend_queued" => ViewOnly(r, procedureId, v => new EmailWireResult.ResendQueued(v)),
            "resend_too_soon" => ViewOnly(r, procedureId, v => new EmailWireResult.ResendTooSoon(v)),
            "result_pending" => ViewOnly(r, procedureId, v => new EmailWireResult.ResultPending(v)),

            "result_acknowledged"
                when r.HasExactKeys("status", "procedure_id", "activation_id")
                && TryReadProcedureId(r, procedureId, out string ackedId)
                && r.TryGetId("activation_id", out string acked)
                => new EmailWireResult.ResultAcknowledged(ackedId, acked),

            "result_unavailable" when
                r.HasExactKeys("status", "procedure_id", "state")
                && TryReadProcedureId(r, procedureId, out string unavailableId)
                && r.TryGetString("state", out string state) && TryParseState(state, out EmailServerState unavailableState)
                && unavailableState is EmailServerState.Completed or EmailServerState.Cancelled or EmailServerState.Expired
                => new EmailWireResult.ResultUnavailable(unavailableId, unavailableState),

            "grant_closed"
                when r.HasExactKeys("status", "procedure_id")
                && TryReadProcedureId(r, procedureId, out string closedId)
                => new EmailWireResult.GrantClosed(closedId),

            "no_longer_current"
                when r.HasExactKeys("status", "procedure_id")
                && TryReadProcedureId(r, procedureId, out string superseded)
                => new EmailWireResult.NoLongerCurrent(superseded),

            "revoked"
                when r.HasExactKeys("status", "license_id") && r.TryGetId("license_id", out string revokedIn)
                => new EmailWireResult.Revoked(revokedIn),

            "invalid_procedure" when r.HasExactKeys("status")
                => new EmailWireResult.InvalidProcedure(),

            "ground_unavailable" when r.HasExactKeys("status")
                => new EmailWireResult.GroundUnavailable(),

            "service_unavailable" when r.HasExactKeys("status")
                => new EmailWireResult.ServiceUnavailable(),

            "conflict"
                when r.HasExactKeys("status", "reason")
                && r.TryGetString("reason", out string reason)
                && (string.Equals(reason, "request_binding", StringComparison.Ordinal)
                    || (string.Equals(reason, "marker_binding", StringComparison.Ordinal)
                        && MarkerBindingRoutes.Contains(route, StringComparer.Ordinal)))
                => new EmailWireResult.Conflict(reason),

            _ => null,
        };

        // Every non-result_ready failure collapses to Fields, so a caller cannot tell a missing
        // key from a bad value.
        return parsed is not null
            ? (parsed, WireRejection.None)
            : (null, WireRejection.Fields);
    }

    /// <summary>
    /// This serves every status whose result is only the view. The exact key set is checked before
    /// any value is read, so an extra key rejects the reply even when the view itself would parse.
    /// </summary>
    static EmailWireResult? ViewOnly(
        StrictJsonObject r, string? procedureId, Func<EmailProcedureView, EmailWireResult> make) =>
        r.HasExactKeys(ViewKeys) && TryReadView(r, procedureId, out EmailProcedureView view)
            ? make(view)
            : null;

    /// <summary>
    /// The inner receipt is verified in place over the received bytes, and the reply's
    /// identifying fields are checked against the verified receipt.
    /// </summary>
    static (EmailWireResult? Result, WireRejection Rejection) ParseResultReady(
        BoundPayload bound, LicensingTrust trust, string? procedureId)
    {
        StrictJsonObject r = bound.Result;

        // All eight keys must be present and no others, and each must have its type, before the
        // receipt is verified. The procedure id must also match the expected id when one is given.
        if (!r.HasExactKeys(
                "status", "procedure_id", "license_id", "activation_id", "activation_code",
                "activated_at", "successor_marker", "receipt")
            || !TryReadProcedureId(r, procedureId, out string id)
            || !r.TryGetId("license_id", out string license)
            || !r.TryGetId("activation_id", out string activation)
            || !r.TryGetString("activation_code", out string code)
            || !r.TryGetTime("activated_at", out DateTimeOffset activatedAt)
            || !r.TryGetSecret("successor_marker", out string marker)
            || !r.TryGetObject("receipt", out StrictJsonObject receipt))
        {
            return (null, WireRejection.Fields);
        }

        // The inner span stays valid: it points into bound.Payload, which the returned result does not retain.
        ReceiptCheck check = ActivationReceipt.Verify(
            bound.Payload.AsSpan(receipt.Start, receipt.Length), trust);

        // A receipt that fails ActivationReceipt.Verify rejects the whole reply as Receipt.
        if (!check.IsValid)
        {
            return (null, WireRejection.Receipt);
        }

        // The receipt is non-null whenever IsValid holds, and later checks rely on that.
        VerifiedReceipt verified = check.Receipt!;

        // The four identifying fields are checked against the verified object.
        if (!string.Equals(verified.LicenseId, license, StringComparison.Ordinal)
            || !string.Equals(verified.ActivationId, activation, StringComparison.Ordinal)
            || !string.Equals(verified.ActivationCode, code, StringComparison.Ordinal)
            || verified.ActivatedAt != activatedAt)
        {
            // For example, an activation_id in the reply that differs from the receipt's
            // ActivationId fails here with Receipt, even though both were signed.
            return (null, WireRejection.Receipt);
        }

        // The verified receipt travels with the result, so later code can use its checked fields.
        return (new EmailWireResult.ResultReady(id, license, activation, code, activatedAt, marker, verified), WireRejection.None);
    }

    /// <summary>Reads the procedure view: closed words, instants and a bounded masked address.</summary>
    static bool TryReadView(StrictJsonObject r, string? procedureId, out EmailProcedureView view)
    {
        // An out parameter must be assigned on every path. Callers only use the view when the
        // method returns true.
        view = null!;

        // This method does not check for keys that are missing or extra; its callers do that with
        // HasExactKeys first. Each enum word has to be one of the closed set in its parser.
        if (!TryReadProcedureId(r, procedureId, out string id)
            || !r.TryGetString("mode", out string modeText) || !TryParseMode(modeText, out EmailProcedureMode mode)
            || !r.TryGetString("state", out string stateText) || !TryParseState(stateText, out EmailServerState state)
            || !r.TryGetString("target_kind", out string targetText) || !TryParseTarget(targetText, out EmailTargetKind target)
            || !r.TryGetTime("created_at", out DateTimeOffset createdAt)
            || !r.TryGetTime("expires_at", out DateTimeOffset expiresAt)
            || !r.TryGetString("mail_state", out string mailText) || !TryParseMail(mailText, out EmailMailState mail)
            || !r.TryGetBool("completed_available", out bool completedAvailable))
        {
            return false;
        }

        // The masked address must be a string within both the scalar limit and the byte limit.
        if (!r.TryGetString("masked_email", out string masked)
            || !WirePrimitives.IsBoundedText(masked, MaxMaskedEmailScalars, MaxMaskedEmailBytes))
        {
            return false;
        }

        // next_send_at may be JSON null, which becomes a null nextSend. Any other value has to
        // parse as a time, or the view is rejected.
        DateTimeOffset? nextSend = null;

        if (!r.IsNull("next_send_at"))
        {
            if (!r.TryGetTime("next_send_at", out DateTimeOffset parsed))
            {
                return false;
            }

            nextSend = parsed;
        }

        // expires_at is not compared with created_at here, so their order is left to whoever uses
        // the view.
        view = new EmailProcedureView(
            id, mode, state, target, createdAt, expiresAt, mail, nextSend, completedAvailable, masked);

        return true;
    }

    /// <summary>Reads the procedure id and matches it against the expected one when there is one.</summary>
    static bool TryReadProcedureId(StrictJsonObject r, string? expected, out string id) =>
        r.TryGetId("procedure_id", out id)
        && (expected is null || string.Equals(id, expected, StringComparison.Ordinal));

    /// <summary>
    /// On an unknown word the fallback Prepared is returned together with false, so callers must
    /// check the result. "superseded" parses here even though result_unavailable then refuses it.
    /// </summary>
    static bool TryParseState(string text, out EmailServerState state)
    {
        (bool ok, state) = text switch
        {
            "prepared" => (true, EmailServerState.Prepared),
            "pending" => (true, EmailServerState.Pending),
            "completed" => (true, EmailServerState.Completed),
            "cancelled" => (true, EmailServerState.Cancelled),
            "expired" => (true, EmailServerState.Expired),
            "superseded" => (true, EmailServerState.Superseded),
            _ => (false, EmailServerState.Prepared),
        };

        return ok;
    }

    /// <summary>
    /// The same pattern applies: the fallback Confirm means nothing when the method returns false.
    /// </summary>
    static bool TryParseTarget(string text, out EmailTargetKind target)
    {
        (bool ok, target) = text switch
        {
            "confirm" => (true, EmailTargetKind.Confirm),
            "choice" => (true, EmailTargetKind.Choice),
            "one" => (true, EmailTargetKind.One),
            _ => (false, EmailTargetKind.Confirm),
        };

        return ok;
    }

    /// <summary>
    /// The fallback NotQueued has to be ignored when the method returns false.
    /// </summary>
    static bool TryParseMail(string text, out EmailMailState mail)
    {
        (bool ok, mail) = text switch
        {
            "not_queued" => (true, EmailMailState.NotQueued),
            "queued" => (true, EmailMailState.Queued),
            "sending" => (true, EmailMailState.Sending),
            "accepted" => (true, EmailMailState.Accepted),
            "failed" => (true, EmailMailState.Failed),
            "unknown" => (true, EmailMailState.Unknown),
            "cancelled" => (true, EmailMailState.Cancelled),
            _ => (false, EmailMailState.NotQueued),
        };

        return ok;
    }

    /// <summary>
    /// Every request of this profile is built with no session, the way a handshake is. This
    /// matches Interpret, which rejects any reply bound to a session.
    /// </summary>
    static WireRequest Build(
        string route, string requestId, string nonce, int maxBytes, Action<Utf8JsonWriter> content) =>
        WireRequestWriter.Build(Profile, route, requestId, nonce, sessionId: null, isHandshake: true, maxBytes, content);

    /// <summary>
    /// This is the shared body for routes that prove control only with the status secret. Both
    /// values are checked before any bytes are written.
    /// </summary>
    static WireRequest Proved(
        string route, string requestId, string nonce, string procedureId, string statusSecret)
    {
        RequireId(procedureId, nameof(procedureId));
        RequireSecret(statusSecret, nameof(statusSecret));

        return Build(route, requestId, nonce, MaxRequestBytes, content: c =>
        {
            c.WriteString("procedure_id", procedureId);
            c.WriteString("status_secret", statusSecret);
        });
    }

    /// <summary>
    /// The procedure id and both secrets come from the client's EmailStartSecrets. Later requests
    /// must reuse that id and status secret.
    /// </summary>
    static void WriteStart(Utf8JsonWriter c, EmailProcedureMode mode, EmailStartSecrets secrets)
    {
        c.WriteString("mode", ModeName(mode));
        c.WriteString("procedure_id", secrets.ProcedureId);
        c.WriteString("status_secret", secrets.StatusSecret);
        c.WriteString("delivery_secret", secrets.DeliverySecret);
    }

    /// <summary>
    /// The computer name has already been checked by RequireComputerName, and os_kind is always
    /// written as "windows".
    /// </summary>
    static void WriteEnvironment(Utf8JsonWriter c, string computerName)
    {
        c.WritePropertyName("environment");
        c.WriteStartObject();
        c.WriteString("computer_name", computerName);
        c.WriteString("os_kind", "windows");
        c.WriteEndObject();
    }

    /// <summary>
    /// The kind field tells the reader which pair follows. A delivery proof sends the delivery
    /// secret, and a key proof sends the license key; both send a marker.
    /// </summary>
    static void WriteProof(Utf8JsonWriter c, EmailProof proof)
    {
        c.WritePropertyName("proof");
        c.WriteStartObject();

        switch (proof)
        {
            case EmailProof.Delivery delivery:
                c.WriteString("kind", "delivery");
                c.WriteString("delivery_secret", delivery.DeliverySecret);
                c.WriteString("marker", delivery.Marker);
                break;

            case EmailProof.Key key:
                c.WriteString("kind", "key");
                c.WriteString("license_key", key.LicenseKey);
                c.WriteString("marker", key.Marker);
                break;
        }

        c.WriteEndObject();
    }

    /// <summary>
    /// This client places such a value inline, so its shape is checked before the request is built.
    /// </summary>
    static bool IsReceiptEnvelope(ReadOnlySpan<byte> envelope) =>
        envelope.Length <= MaxReceiptBytes
        && StrictJson.TryParseObject(envelope, MaxReceiptBytes, out StrictJsonObject parsed)
        && parsed.HasExactKeys("v", "type", "key_id", "payload_b64url", "sig_b64url")
        && parsed.TryGetUint("v", out long version) && version == 1
        && parsed.TryGetString("type", out string type)
        && string.Equals(type, "activation_receipt", StringComparison.Ordinal)
        && parsed.TryGetString("key_id", out _)
        && parsed.TryGetString("payload_b64url", out _)
        && parsed.TryGetString("sig_b64url", out _);

    /// <summary>
    /// Every failure reports the parameter name "secrets". The status and delivery secrets must
    /// differ, so the two proofs never share a value.
    /// </summary>
    static void RequireSecrets(EmailStartSecrets secrets)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        RequireId(secrets.ProcedureId, nameof(secrets));
        RequireSecret(secrets.StatusSecret, nameof(secrets));
        RequireSecret(secrets.DeliverySecret, nameof(secrets));

        if (string.Equals(secrets.StatusSecret, secrets.DeliverySecret, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The status and delivery secrets have to differ.", nameof(secrets));
        }
    }

    /// <summary>
    /// Each proof kind is checked with the same rules its fields have elsewhere: secrets and
    /// markers with RequireSecret, and the key with RequireKey.
    /// </summary>
    static void RequireProof(EmailProof proof)
    {
        ArgumentNullException.ThrowIfNull(proof);

        switch (proof)
        {
            case EmailProof.Delivery delivery:
                RequireSecret(delivery.DeliverySecret, nameof(proof));
                RequireSecret(delivery.Marker, nameof(proof));
                break;

            case EmailProof.Key key:
                RequireKey(key.LicenseKey);
                RequireSecret(key.Marker, nameof(proof));
                break;
        }
    }

    /// <summary>
    /// The rule comes from ActivationProfile.IsComputerName, so this profile accepts the same names
    /// that the activation profile does.
    /// </summary>
    static void RequireComputerName(string computerName)
    {
        if (!ActivationProfile.IsComputerName(computerName))
        {
            throw new ArgumentException(
                "A computer name is 1 to 1024 scalars and bytes.",
                nameof(computerName));
        }
    }

    /// <summary>
    /// The key's shape is decided by WirePrimitives.IsLicenseKey and is used for the key in both
    /// StartWithKey and StartWithReceipt.
    /// </summary>
    static void RequireKey(string licenseKey)
    {
        if (!WirePrimitives.IsLicenseKey(licenseKey))
        {
            throw new ArgumentException("The key does not have this profile's shape.", nameof(licenseKey));
        }
    }

    /// <summary>
    /// Procedure, handshake, license and activation ids all pass through this one check. The
    /// message tells the caller that a lowercase UUID v4 is expected.
    /// </summary>
    static void RequireId(string value, string name)
    {
        if (!WirePrimitives.IsId(value))
        {
            throw new ArgumentException("Expected a lowercase UUID v4.", name);
        }
    }

    /// <summary>
    /// Status secrets, delivery secrets and markers are all checked as secrets by
    /// WirePrimitives.IsSecret.
    /// </summary>
    static void RequireSecret(string value, string name)
    {
        if (!WirePrimitives.IsSecret(value))
        {
            throw new ArgumentException("Expected a 32-byte secret.", name);
        }
    }
}
