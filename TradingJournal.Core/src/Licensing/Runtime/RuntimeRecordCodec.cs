/*
 * Turns the three licensing records (marker, receipt and state) into compact UTF-8 JSON and back.
 * Each Encode method first runs the matching Problem check. It then writes fixed keys in a fixed
 * order through Written, which enforces the size bound. When given the previous record's bytes, it
 * parses them into a Before and copies every key it does not recognise back verbatim, but only
 * into sub-objects that still describe the same id or value. Each Decode method parses under the
 * same bound, reads every known key through the TryRead helpers and then reruns Problem, so a
 * decoded record obeys the same rules an encoded one must.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
/// The wire format of the three records the store holds: marker, receipt and state.
///
/// One reader and one writer, so that the format is one thing. Keys this version does not know
/// are written back from the bytes of the previous record, unchanged.
/// </summary>
public static class RuntimeRecordCodec
{
    /// <summary>The largest record the codec writes or reads, in bytes.</summary>
    public const int MaxPlaintextBytes = 65536;

    /// <summary>The largest ciphertext of a record, in bytes.</summary>
    public const int MaxCiphertextBytes = 131072;

    /// <summary>The bound on short texts and on the retired markers a record holds.</summary>
    private const int MaxShortText = 256;

    private static readonly JsonWriterOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false
    };

    /// <summary>Writes a marker record in the store's own order and language.</summary>
    /// <returns>The UTF-8 bytes; at most MaxPlaintextBytes of them.</returns>
    /// <exception cref="ArgumentException">The record is not a valid marker record.</exception>
    /// <exception cref="RuntimeRecordTooLargeException">The written record came out past MaxPlaintextBytes.</exception>
    public static byte[] EncodeMarker(MarkerRecord record, ReadOnlySpan<byte> previous = default)
    {
        // Validation runs before anything is written, so an invalid record throws
        // ArgumentException naming the first failing field and never reaches the writer or the
        // size check.
        ArgumentNullException.ThrowIfNull(record);
        var problem = Problem(record);
        if (problem is not null)
        {
            throw new ArgumentException($"Not a valid marker record: {problem}.", nameof(record));
        }

        // The previous bytes arrive as a span, which a lambda cannot capture, so Before.Of copies
        // them into an array here; empty or unparseable previous bytes give null, and then every
        // Carry below does nothing.
        var before = Before.Of(previous);

        // Written owns the buffer and the size check; the lambda only emits JSON into the writer
        // it is handed.
        return Written(w => WriteMarkerRecord(w, record, before));
    }

    /// <summary>Writes a receipt record in the store's own order and language.</summary>
    /// <returns>The UTF-8 bytes; at most MaxPlaintextBytes of them.</returns>
    /// <exception cref="ArgumentException">The record is not a valid receipt record.</exception>
    /// <exception cref="RuntimeRecordTooLargeException">The written record is past MaxPlaintextBytes.</exception>
    public static byte[] EncodeReceipt(ReceiptRecord record, ReadOnlySpan<byte> previous = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        var problem = Problem(record);
        if (problem is not null)
        {
            throw new ArgumentException($"Not a valid receipt record: {problem}.", nameof(record));
        }

        // A previous receipt contributes keys only when its envelope text equals the new one;
        // WriteReceiptRecord decides this once for the whole record.
        var before = Before.Of(previous);

        return Written(w => WriteReceiptRecord(w, record, before));
    }

    /// <summary>Writes a state record in the store's own order and language.</summary>
    /// <returns>The UTF-8 bytes; at most MaxPlaintextBytes of them.</returns>
    /// <exception cref="ArgumentException">The record is not a valid state record.</exception>
    /// <exception cref="RuntimeRecordTooLargeException">The written record is past MaxPlaintextBytes.</exception>
    public static byte[] EncodeState(StateRecord record, ReadOnlySpan<byte> previous = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        var problem = Problem(record);
        if (problem is not null)
        {
            throw new ArgumentException($"Not a valid state record: {problem}.", nameof(record));
        }

        // For state records the previous root is consulted piece by piece, and each sub-object is
        // matched on its own identifying fields.
        var before = Before.Of(previous);

        return Written(w => WriteStateRecord(w, record, before));
    }

    /// <summary>Runs an encoder into a buffer and checks the bound, so it cannot forget.</summary>
    /// <exception cref="RuntimeRecordTooLargeException">The record came out past MaxPlaintextBytes.</exception>
    private static byte[] Written(Action<Utf8JsonWriter> write)
    {
        // A fresh growable buffer per call, so no bytes are shared between encodes.
        var buffer = new ArrayBufferWriter<byte>();
        // Disposing the writer flushes its pending bytes into the buffer, so WrittenSpan is read
        // only after this block ends; reading it inside could miss the tail of the record.
        using (var writer = new Utf8JsonWriter(buffer, Options))
        {
            write(writer);
        }

        var written = buffer.WrittenSpan.ToArray();
        // The bound is checked on the finished bytes, not while writing, so an oversized record is
        // fully built and then rejected; exactly 65536 bytes still passes.
        if (written.Length > MaxPlaintextBytes)
        {
            throw new RuntimeRecordTooLargeException();
        }

        return written;
    }

    private static void WriteMarkerRecord(Utf8JsonWriter w, MarkerRecord record, Before? before)
    {
        // oldRoot is null when there is no usable previous record; ObjectOf and SameText then
        // yield null or false, so every carry below becomes a no-op.
        var oldRoot = before?.Root;

        w.WriteStartObject();
        w.WriteNumber("generation", record.Generation);
        w.WriteString("transaction_id", record.TransactionId);
        WriteText(w, "previous_transaction_id", record.PreviousTransactionId);
        w.WriteStartArray("ancestor_transaction_ids");
        foreach (var id in record.AncestorTransactionIds)
        {
            w.WriteStringValue(id);
        }
        w.WriteEndArray();

        // An empty list is left out rather than written as []; the reader treats a missing key as
        // an empty list. Since retired_markers is in MarkerRecordKeys, an old list is never
        // carried back when the new one is empty.
        if (record.RetiredMarkers.Count > 0)
        {
            w.WriteStartArray("retired_markers");
            foreach (var digest in record.RetiredMarkers)
            {
                w.WriteStringValue(digest);
            }
            w.WriteEndArray();
        }

        // Looked up before writing so the carry at the end of this object can compare the old
        // marker value against the new one.
        var oldMarker = ObjectOf(oldRoot, "marker");
        w.WriteStartObject("marker");
        WriteText(w, "current_b64url", record.Marker.Current);
        w.WriteBoolean("unconfirmed", record.Marker.Unconfirmed);
        WriteText(w, "rotation_id", record.Marker.RotationId);
        WriteNumber(w, "generation", record.Marker.Generation);
        // Marker extras survive only while current_b64url is unchanged; when the new value is
        // null, SameText matches only if the old key held an explicit null. Any new marker value
        // drops them.
        before?.Carry(w, SameText(oldMarker, "current_b64url", record.Marker.Current) ? oldMarker : null, MarkerKeys);
        w.WriteEndObject();

        var oldIntent = ObjectOf(oldRoot, "intent");
        // The intent is matched on intent_id. On a change, unknown keys in both the intent and its
        // frozen_environment are dropped, since the environment is looked up under matchingIntent.
        var matchingIntent = SameText(oldIntent, "intent_id", record.Intent.IntentId) ? oldIntent : null;
        w.WriteStartObject("intent");
        WriteText(w, "intent_id", record.Intent.IntentId);
        var environment = record.Intent.Environment;
        if (environment is not null)
        {
            w.WriteStartObject("frozen_environment");
            w.WriteString("computer_name", environment.ComputerName);
            // os_kind is always written as windows, and both environment readers reject any other
            // value, so this field round-trips only as that constant.
            w.WriteString("os_kind", "windows");
            before?.Carry(w, ObjectOf(matchingIntent, "frozen_environment"), EnvironmentKeys);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("frozen_environment");
        }
        w.WriteString("state", Name(record.Intent.State));
        before?.Carry(w, matchingIntent, IntentKeys);
        w.WriteEndObject();

        WriteText(w, "receipt_transaction_id", record.ReceiptTransactionId);
        WriteText(w, "state_transaction_id", record.StateTransactionId);

        var proof = record.Proof;
        var oldProof = ObjectOf(oldRoot, "proof");
        w.WriteStartObject("proof");
        WriteTime(w, "server_time", proof.ServerTime);
        WriteTime(w, "high_water", proof.HighWater);
        WriteTime(w, "last_success_at", proof.LastSuccessAt);
        WriteText(w, "last_success_attempt_id", proof.LastSuccessAttemptId);
        var attempt = proof.Attempt;
        if (attempt is not null)
        {
            var oldAttempt = ObjectOf(oldProof, "attempt");
            w.WriteStartObject("attempt");
            w.WriteString("attempt_id", attempt.AttemptId);
            WriteOutcome(w, attempt.Outcome);
            WriteTime(w, "completed_at", attempt.CompletedAt);
            // Attempt extras survive only under the same attempt_id; a new attempt starts with
            // none, while the enclosing proof object keeps its own extras regardless.
            before?.Carry(w, SameText(oldAttempt, "attempt_id", attempt.AttemptId) ? oldAttempt : null, ProofAttemptKeys);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("attempt");
        }
        // The proof object is carried from the old root unconditionally, unlike the marker and
        // intent, which need a matching value.
        before?.Carry(w, oldProof, ProofKeys);
        w.WriteEndObject();

        // Root-level unknown keys are appended last, after every known key, so the known part of
        // every record has the same order whatever the previous bytes held.
        before?.Carry(w, oldRoot, MarkerRecordKeys);
        w.WriteEndObject();
    }

    private static void WriteReceiptRecord(Utf8JsonWriter w, ReceiptRecord record, Before? before)
    {
        // The envelope is compared in the base64url text form it is stored in, so the match is
        // decided on the exact string.
        var envelopeText = WirePrimitives.EncodeBase64Url((ReadOnlySpan<byte>)record.Receipt.Envelope);
        var oldRoot = before?.Root;
        // The whole previous root is kept only when it holds the same envelope; otherwise no
        // unknown key at any level is carried, including those in verified_identity. Example:
        // re-encoding with the same envelope keeps the extras, while a different envelope drops
        // them all.
        var oldReceipt = SameText(oldRoot, "envelope_b64url", envelopeText) ? oldRoot : null;

        var identity = record.Receipt.Identity;
        var oldIdentity = ObjectOf(oldReceipt, "verified_identity");
        w.WriteStartObject();
        w.WriteString("transaction_id", record.TransactionId);
        w.WriteString("envelope_b64url", envelopeText);
        w.WriteStartObject("verified_identity");
        w.WriteString("profile", identity.Profile);
        w.WriteString("key_id", identity.KeyId);
        w.WriteString("license_id", identity.LicenseId);
        w.WriteString("activation_id", identity.ActivationId);
        w.WriteString("activation_code", identity.ActivationCode);
        // ReceiptProblem has already required both times to be UTC at whole milliseconds before
        // FormatTime sees them.
        w.WriteString("activated_at", WirePrimitives.FormatTime(identity.ActivatedAt));
        w.WriteString("issued_at", WirePrimitives.FormatTime(identity.IssuedAt));
        w.WriteString("buyer_name", identity.BuyerName);
        w.WriteString("buyer_email", identity.BuyerEmail);
        before?.Carry(w, oldIdentity, IdentityKeys);
        w.WriteEndObject();
        before?.Carry(w, oldReceipt, ReceiptRecordKeys);
        w.WriteEndObject();
    }

    private static void WriteStateRecord(Utf8JsonWriter w, StateRecord record, Before? before)
    {
        var oldRoot = before?.Root;

        w.WriteStartObject();
        w.WriteString("transaction_id", record.TransactionId);

        var subject = record.Subject;
        var oldSubject = ObjectOf(oldRoot, "subject");
        w.WriteStartObject("subject");
        WriteText(w, "license_id", subject.LicenseId);
        WriteText(w, "activation_id", subject.ActivationId);
        // Subject extras survive only while both ids are unchanged; a null id matches only an
        // explicit null in the old subject.
        before?.Carry(w, SameText(oldSubject, "license_id", subject.LicenseId) && SameText(oldSubject, "activation_id", subject.ActivationId) ? oldSubject : null, SubjectKeys);
        w.WriteEndObject();

        // Authorization and time receive their old objects unconditionally; each matches its inner
        // attempt, events or anchor itself.
        WriteAuthorization(w, record.Authorization, ObjectOf(oldRoot, "authorization"), before);
        WriteTimeObject(w, record.Time, ObjectOf(oldRoot, "time"), before);

        if (record.EmailGate is { } gate)
        {
            var oldGate = ObjectOf(oldRoot, "email_gate");
            // The names are computed once because the same strings are both written and compared
            // against the old gate below.
            var reason = Name(gate.Reason);
            var subjectKind = Name(gate.SubjectKind);
            var capability = gate.Capability is { } c ? Name(c) : null;
            w.WriteStartObject("email_gate");
            w.WriteString("reason", reason);
            w.WriteString("subject_kind", subjectKind);
            w.WriteString("subject_id", gate.SubjectId);
            // capability is omitted, not written as null, when the gate has none; TryReadEmailGate
            // reads a missing key as no capability.
            if (capability is not null)
            {
                w.WriteString("capability", capability);
            }
            // The old gate's extras are carried only when all four fields agree; SameOptionalText
            // makes a gate without capability match only an old gate that also lacked the key.
            before?.Carry(w, SameText(oldGate, "reason", reason)
                && SameText(oldGate, "subject_kind", subjectKind)
                && SameText(oldGate, "subject_id", gate.SubjectId)
                && SameOptionalText(oldGate, "capability", capability)
                ? oldGate : null, GateKeys);
            w.WriteEndObject();
        }
        else
        {
            // An absent gate is written as explicit null, unlike email_procedure below, which is
            // left out entirely when absent.
            w.WriteNull("email_gate");
        }

        // Written only when present; TryReadEmailProcedure reads a missing key as no block.
        if (record.EmailProcedure is { } block)
        {
            WriteEmailProcedure(w, block, ObjectOf(oldRoot, "email_procedure"), before);
        }

        before?.Carry(w, oldRoot, StateRecordKeys);
        w.WriteEndObject();
    }

    private static void WriteEmailProcedure(Utf8JsonWriter w, EmailProcedureBlock block, StrictJsonObject? old, Before? before)
    {
        // The block's extras, including those under environment, are carried only when
        // procedure_id matches; a null procedure id matches only an old explicit null.
        var oldBlock = SameText(old, "procedure_id", block.ProcedureId) ? old : null;
        w.WriteStartObject("email_procedure");
        w.WriteString("origin", Name(block.Origin));
        w.WriteString("phase", Name(block.Phase));
        WriteText(w, "procedure_id", block.ProcedureId);
        WriteText(w, "status_secret", block.StatusSecret);
        WriteText(w, "successor_marker", block.SuccessorMarker);
        // The mode text comes from EmailProcedureProfile.ModeName, the same profile whose
        // TryParseMode reads it back in TryModeOrNull.
        WriteText(w, "mode", block.Mode is { } mode ? EmailProcedureProfile.ModeName(mode) : null);
        WriteText(w, "intent_id", block.IntentId);
        WriteText(w, "license_id", block.LicenseId);
        WriteText(w, "activation_id", block.ActivationId);
        if (block.Environment is not null)
        {
            w.WriteStartObject("environment");
            w.WriteString("computer_name", block.Environment.ComputerName);
            w.WriteString("os_kind", "windows");
            before?.Carry(w, ObjectOf(oldBlock, "environment"), EnvironmentKeys);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("environment");
        }
        WriteTime(w, "created_at", block.CreatedAt);
        WriteTime(w, "expires_at", block.ExpiresAt);
        WriteText(w, "masked_email", block.MaskedEmail);
        before?.Carry(w, oldBlock, EmailProcedureKeys);
        w.WriteEndObject();
    }

    private static void WriteAuthorization(Utf8JsonWriter w, RuntimeAuthorization authorization, StrictJsonObject? old, Before? before)
    {
        w.WriteStartObject("authorization");
        w.WriteString("mode", Name(authorization.Mode));
        WriteTime(w, "last_counted_start", authorization.LastCountedStart);
        WriteTime(w, "next_allowed_at", authorization.NextAllowedAt);
        // Written as a plain number; TryRecoveryStep accepts only 0 to 5 on the way back.
        w.WriteNumber("recovery_step", authorization.RecoveryStep);

        var attempt = authorization.Attempt;
        if (attempt is not null)
        {
            var oldAttempt = ObjectOf(old, "attempt");
            // The owner's extras are tied to the same match, so a new attempt id drops both the
            // attempt's and the owner's unknown keys.
            var matchingOldAttempt = SameText(oldAttempt, "attempt_id", attempt.AttemptId) ? oldAttempt : null;
            w.WriteStartObject("attempt");
            w.WriteString("attempt_id", attempt.AttemptId);
            w.WriteString("kind", Name(attempt.Kind));
            w.WriteString("started_at", WirePrimitives.FormatTime(attempt.StartedAt));
            // operation is fixed; TryReadAttempt rejects any attempt whose operation is not auth.
            w.WriteString("operation", "auth");
            w.WriteStartObject("owner");
            w.WriteNumber("pid", attempt.Owner.Pid);
            w.WriteString("process_started_at", WirePrimitives.FormatTime(attempt.Owner.ProcessStartedAt));
            before?.Carry(w, ObjectOf(matchingOldAttempt, "owner"), OwnerKeys);
            w.WriteEndObject();
            WriteOutcome(w, attempt.Outcome);
            WriteTime(w, "completed_at", attempt.CompletedAt);
            w.WriteBoolean("failure_applied", attempt.FailureApplied);
            before?.Carry(w, matchingOldAttempt, AttemptKeys);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("attempt");
        }

        // The old array is kept whole so each new event can find its own predecessor by
        // attempt_id; a missing or non-array value leaves every event without extras.
        var oldEvents = old is not null && old.TryGetArray("failure_events", out var oldEventsArray)
            ? oldEventsArray : null;
        w.WriteStartArray("failure_events");
        foreach (var failure in authorization.FailureEvents)
        {
            w.WriteStartObject();
            w.WriteString("attempt_id", failure.AttemptId);
            w.WriteString("at", WirePrimitives.FormatTime(failure.At));
            // EventOf returns the first old event with this attempt_id; an event with no
            // counterpart gets nothing carried.
            before?.Carry(w, EventOf(oldEvents, failure.AttemptId), FailureEventKeys);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        // On read, failure_count must equal the number of events just written, and
        // first_failure_at must equal the first event's time, or the state record will not decode.
        w.WriteNumber("failure_count", authorization.FailureCount);
        WriteTime(w, "first_failure_at", authorization.FirstFailureAt);
        WriteTime(w, "last_success_at", authorization.LastSuccessAt);
        WriteText(w, "last_success_attempt_id", authorization.LastSuccessAttemptId);
        before?.Carry(w, old, AuthorizationKeys);
        w.WriteEndObject();
    }

    private static void WriteTimeObject(Utf8JsonWriter w, RuntimeTime time, StrictJsonObject? old, Before? before)
    {
        w.WriteStartObject("time");
        if (time.ServerAnchor is { } anchor)
        {
            var oldAnchor = ObjectOf(old, "server_anchor");
            // Both times are formatted before comparing, so the anchor is matched on the exact
            // wire strings.
            var serverTime = WirePrimitives.FormatTime(anchor.ServerTime);
            var localEffectiveAt = WirePrimitives.FormatTime(anchor.LocalEffectiveAt);
            w.WriteStartObject("server_anchor");
            w.WriteString("server_time", serverTime);
            w.WriteString("local_effective_at", localEffectiveAt);
            // Anchor extras survive only when both timestamps are unchanged.
            before?.Carry(w, SameText(oldAnchor, "server_time", serverTime) && SameText(oldAnchor, "local_effective_at", localEffectiveAt) ? oldAnchor : null, AnchorKeys);
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("server_anchor");
        }

        WriteTime(w, "high_water", time.HighWater);
        // Time-level extras are carried whatever happened to the anchor.
        before?.Carry(w, old, TimeKeys);
        w.WriteEndObject();
    }

    /// <summary>Reads a marker record, or returns null when the buffer is not a valid one.</summary>
    public static MarkerRecord? DecodeMarker(ReadOnlySpan<byte> plaintext)
    {
        // Parsing stops at MaxPlaintextBytes, the read takes only known keys, and Problem then
        // reruns the encoder's checks, so rules the readers skip, such as duplicate retired
        // markers or chain order, are still enforced.
        return StrictJson.TryParseObject(plaintext, MaxPlaintextBytes, out var root)
            && TryReadMarkerRecord(root, out var record)
            && Problem(record) is null
            ? record
            : null;
    }

    /// <summary>Reads a receipt record, or returns null when the buffer is not a valid one.</summary>
    public static ReceiptRecord? DecodeReceipt(ReadOnlySpan<byte> plaintext)
    {
        return StrictJson.TryParseObject(plaintext, MaxPlaintextBytes, out var root)
            && TryReadReceiptRecord(root, out var record)
            && Problem(record) is null
            ? record
            : null;
    }

    /// <summary>
    /// Reads a state record, or returns null when the buffer is not a valid one.
    /// </summary>
    public static StateRecord? DecodeState(ReadOnlySpan<byte> plaintext)
    {
        // A state root that has a marker or receipt key is refused outright, even though other
        // unknown keys are tolerated on read and carried on the next write.
        return StrictJson.TryParseObject(plaintext, MaxPlaintextBytes, out var root)
            && root["marker"] is null
            && root["receipt"] is null
            && TryReadStateRecord(root, out var record)
            && Problem(record) is null
            ? record
            : null;
    }

    private static bool TryReadMarkerRecord(StrictJsonObject root, out MarkerRecord? record)
    {
        record = null;
        // The chain of conditions stops at the first failing field and leaves record null. These
        // steps check shape and type only; cross-field rules such as generation against ancestors
        // are left to Problem.
        if (!root.TryGetUint("generation", out var generation)
            || !root.TryGetId("transaction_id", out var transactionId)
            || !TryIdOrNull(root, "previous_transaction_id", out var previous)
            || !TryIds(root, "ancestor_transaction_ids", 64, out var ancestors)
            || !TryRetiredMarkers(root, out var retired)
            || !root.TryGetObject("marker", out var markerObject)
            || !TryReadMarker(markerObject, out var marker)
            || !root.TryGetObject("intent", out var intentObject)
            || !TryReadIntent(intentObject, out var intent)
            || !TryIdOrNull(root, "receipt_transaction_id", out var receiptTransactionId)
            || !TryIdOrNull(root, "state_transaction_id", out var stateTransactionId)
            || !root.TryGetObject("proof", out var proofObject)
            || !TryReadProof(proofObject, out var proof))
        {
            return false;
        }

        record = new MarkerRecord
        {
            Generation = generation,
            TransactionId = transactionId,
            PreviousTransactionId = previous,
            AncestorTransactionIds = ancestors,
            RetiredMarkers = retired,
            Marker = marker,
            Intent = intent,
            ReceiptTransactionId = receiptTransactionId,
            StateTransactionId = stateTransactionId,
            Proof = proof
        };
        return true;
    }

    private static bool TryReadReceiptRecord(StrictJsonObject root, out ReceiptRecord? record)
    {
        record = null;
        // Identity strings are read with plain TryGetString; their length limits are applied
        // afterwards by ReceiptProblem inside DecodeReceipt.
        if (!root.TryGetId("transaction_id", out var transactionId)
            || !TryReadEnvelope(root, out var envelope)
            || !root.TryGetObject("verified_identity", out var identity)
            || !identity.TryGetString("profile", out var profile)
            || !identity.TryGetString("key_id", out var keyId)
            || !identity.TryGetId("license_id", out var licenseId)
            || !identity.TryGetId("activation_id", out var activationId)
            || !identity.TryGetString("activation_code", out var activationCode)
            || !identity.TryGetTime("activated_at", out var activatedAt)
            || !identity.TryGetTime("issued_at", out var issuedAt)
            || !identity.TryGetString("buyer_name", out var buyerName)
            || !identity.TryGetString("buyer_email", out var buyerEmail))
        {
            return false;
        }

        record = new ReceiptRecord
        {
            TransactionId = transactionId,
            Receipt = new RuntimeReceipt
            {
                Envelope = envelope,
                Identity = new RuntimeVerifiedIdentity
                {
                    Profile = profile,
                    KeyId = keyId,
                    LicenseId = licenseId,
                    ActivationId = activationId,
                    ActivationCode = activationCode,
                    ActivatedAt = activatedAt,
                    IssuedAt = issuedAt,
                    BuyerName = buyerName,
                    BuyerEmail = buyerEmail
                }
            }
        };
        return true;
    }

    private static bool TryReadStateRecord(StrictJsonObject root, out StateRecord? record)
    {
        record = null;
        // subject, authorization and time must be objects; email_gate may be null, and
        // email_procedure may be absent.
        if (!root.TryGetId("transaction_id", out var transactionId)
            || !root.TryGetObject("subject", out var subjectObject)
            || !TryReadSubject(subjectObject, out var subject)
            || !root.TryGetObject("authorization", out var authorizationObject)
            || !TryReadAuthorization(authorizationObject, out var authorization)
            || !root.TryGetObject("time", out var timeObject)
            || !TryReadTime(timeObject, out var time)
            || !TryReadEmailGate(root, out var gate)
            || !TryReadEmailProcedure(root, out var block))
        {
            return false;
        }

        record = new StateRecord
        {
            TransactionId = transactionId,
            Subject = subject,
            Authorization = authorization,
            Time = time,
            EmailGate = gate,
            EmailProcedure = block
        };
        return true;
    }

    private static bool TryReadEmailProcedure(StrictJsonObject root, out EmailProcedureBlock? block)
    {
        block = null;
        // When the indexer yields nothing for email_procedure, the record simply has no block.
        if (root["email_procedure"] is null)
        {
            return true;
        }

        // Each field is either a valid value or explicit null; origin and phase texts go through
        // BlockOrigins and BlockPhases, so an unknown name fails the whole state record.
        if (!root.TryGetObject("email_procedure", out var o)
            || !o.TryGetString("origin", out var origin) || !TryParse(origin, BlockOrigins, out EmailBlockOrigin blockOrigin)
            || !o.TryGetString("phase", out var phase) || !TryParse(phase, BlockPhases, out EmailBlockPhase blockPhase)
            || !TryIdOrNull(o, "procedure_id", out var procedureId)
            || !TrySecretOrNull(o, "status_secret", out var secret)
            || !TrySecretOrNull(o, "successor_marker", out var successorMarker)
            || !TryModeOrNull(o, out var mode)
            || !TryIdOrNull(o, "intent_id", out var intentId)
            || !TryIdOrNull(o, "license_id", out var licenseId)
            || !TryIdOrNull(o, "activation_id", out var activationId)
            || !TryEnvironmentOrNull(o, out var environment)
            || !TryTimeOrNull(o, "created_at", out var createdAt)
            || !TryTimeOrNull(o, "expires_at", out var expiresAt)
            || !TryTextOrNull(o, "masked_email", out var maskedEmail))
        {
            return false;
        }

        block = new EmailProcedureBlock
        {
            Origin = blockOrigin,
            Phase = blockPhase,
            ProcedureId = procedureId,
            StatusSecret = secret,
            SuccessorMarker = successorMarker,
            Mode = mode,
            IntentId = intentId,
            LicenseId = licenseId,
            ActivationId = activationId,
            Environment = environment,
            CreatedAt = createdAt,
            ExpiresAt = expiresAt,
            MaskedEmail = maskedEmail
        };
        return true;
    }

    private static bool TryModeOrNull(StrictJsonObject o, out EmailProcedureMode? mode)
    {
        mode = null;
        if (o.IsNull("mode"))
        {
            return true;
        }

        // Mode text that EmailProcedureProfile does not recognise fails the read rather than
        // becoming null.
        if (!o.TryGetString("mode", out var text)
            || !EmailProcedureProfile.TryParseMode(text, out var parsed))
        {
            return false;
        }

        mode = parsed;
        return true;
    }

    private static bool TryEnvironmentOrNull(StrictJsonObject o, out FrozenEnvironment? environment)
    {
        environment = null;
        if (o.IsNull("environment"))
        {
            return true;
        }

        // The environment must be an object whose os_kind is exactly windows, compared ordinally.
        if (!o.TryGetObject("environment", out var obj)
            || !obj.TryGetString("computer_name", out var name)
            || !obj.TryGetString("os_kind", out var os)
            || !string.Equals(os, "windows", StringComparison.Ordinal))
        {
            return false;
        }

        environment = new FrozenEnvironment(name);
        return true;
    }

    private static bool TryTextOrNull(StrictJsonObject o, string name, out string? value)
    {
        value = null;
        if (o.IsNull(name))
        {
            return true;
        }

        if (!o.TryGetString(name, out var text))
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// Either subject id may be null; a present value must pass TryGetId.
    /// </summary>
    private static bool TryReadSubject(StrictJsonObject o, out RuntimeSubject? subject)
    {
        subject = null;
        if (!TryIdOrNull(o, "license_id", out var licenseId)
            || !TryIdOrNull(o, "activation_id", out var activationId))
        {
            return false;
        }

        subject = new RuntimeSubject { LicenseId = licenseId, ActivationId = activationId };
        return true;
    }

    private static bool TryReadEnvelope(StrictJsonObject receipt, out byte[] envelope)
    {
        // Starts as an empty array so the out value is set even when the key is absent or not a
        // string.
        envelope = Array.Empty<byte>();
        return receipt.TryGetString("envelope_b64url", out var text)
            && WirePrimitives.TryDecodeBase64Url(text, 24576, out envelope);
    }

    private static bool TryReadMarker(StrictJsonObject o, out RuntimeMarker marker)
    {
        // default! only satisfies the out rule; callers use marker solely when true is returned.
        marker = default!;
        // The marker's generation is nullable here, unlike the record's; MarkerProblem later
        // requires it exactly when rotation_id is present.
        if (!TrySecretOrNull(o, "current_b64url", out var current)
            || !o.TryGetBool("unconfirmed", out var unconfirmed)
            || !TryIdOrNull(o, "rotation_id", out var rotationId)
            || !TryUintOrNull(o, "generation", out var generation))
        {
            return false;
        }

        marker = new RuntimeMarker { Current = current, Unconfirmed = unconfirmed, RotationId = rotationId, Generation = generation };
        return true;
    }

    private static bool TryReadIntent(StrictJsonObject o, out RuntimeIntent intent)
    {
        intent = default!;
        // state must be one of none, pending or committed, read through IntentStates.
        if (!TryIdOrNull(o, "intent_id", out var intentId)
            || !o.TryGetString("state", out var stateText) || !TryParse(stateText, IntentStates, out IntentState state))
        {
            return false;
        }

        FrozenEnvironment? environment = null;
        // frozen_environment may be null; IntentProblem later ties its presence to the intent
        // state.
        if (!o.IsNull("frozen_environment"))
        {
            if (!o.TryGetObject("frozen_environment", out var obj)
                || !obj.TryGetString("computer_name", out var name)
                || !obj.TryGetString("os_kind", out var os) || os != "windows")
            {
                return false;
            }
            environment = new FrozenEnvironment(name);
        }

        intent = new RuntimeIntent { IntentId = intentId, Environment = environment, State = state };
        return true;
    }

    private static bool TryReadProof(StrictJsonObject o, out RuntimeProof proof)
    {
        proof = default!;
        if (!TryTimeOrNull(o, "server_time", out var serverTime)
            || !TryTimeOrNull(o, "high_water", out var highWater)
            || !TryTimeOrNull(o, "last_success_at", out var lastSuccessAt)
            || !TryIdOrNull(o, "last_success_attempt_id", out var lastSuccessAttemptId))
        {
            return false;
        }

        ProofAttempt? attempt = null;
        // A proof attempt holds only an id, an optional outcome and an optional completion time;
        // ProofProblem requires outcome and completed_at to be both set or both null.
        if (!o.IsNull("attempt"))
        {
            if (!o.TryGetObject("attempt", out var obj)
                || !obj.TryGetId("attempt_id", out var attemptId)
                || !TryOutcome(obj, out var outcome)
                || !TryTimeOrNull(obj, "completed_at", out var completedAt))
            {
                return false;
            }
            attempt = new ProofAttempt(attemptId, outcome, completedAt);
        }

        proof = new RuntimeProof
        {
            ServerTime = serverTime,
            HighWater = highWater,
            LastSuccessAt = lastSuccessAt,
            LastSuccessAttemptId = lastSuccessAttemptId,
            Attempt = attempt
        };
        return true;
    }

    private static bool TryReadAuthorization(StrictJsonObject o, out RuntimeAuthorization authorization)
    {
        authorization = default!;
        // Each helper adds its own rule: the recovery step bound, the attempt's fixed operation,
        // and the failure list's count and first time.
        if (!o.TryGetString("mode", out var modeText) || !TryParse(modeText, Modes, out AuthorizationMode mode)
            || !TryTimeOrNull(o, "last_counted_start", out var lastCountedStart)
            || !TryTimeOrNull(o, "next_allowed_at", out var nextAllowedAt)
            || !TryRecoveryStep(o, out var recoveryStep)
            || !TryReadAttempt(o, out var attempt)
            || !TryReadFailureEvents(o, out var failureEvents)
            || !TryTimeOrNull(o, "last_success_at", out var lastSuccessAt)
            || !TryIdOrNull(o, "last_success_attempt_id", out var lastSuccessAttemptId))
        {
            return false;
        }

        authorization = new RuntimeAuthorization
        {
            Mode = mode,
            LastCountedStart = lastCountedStart,
            NextAllowedAt = nextAllowedAt,
            RecoveryStep = recoveryStep,
            Attempt = attempt,
            FailureEvents = failureEvents,
            LastSuccessAt = lastSuccessAt,
            LastSuccessAttemptId = lastSuccessAttemptId
        };
        return true;
    }

    private static bool TryRecoveryStep(StrictJsonObject o, out int step)
    {
        step = 0;
        // Values above 5 fail here, so the cast to int below stays in range. Example: 5 reads as
        // 5, while 6 fails the whole state record.
        if (!o.TryGetUint("recovery_step", out var value) || value > 5)
        {
            return false;
        }

        step = (int)value;
        return true;
    }

    private static bool TryReadAttempt(StrictJsonObject authorization, out RuntimeAttempt? attempt)
    {
        attempt = null;
        if (authorization.IsNull("attempt"))
        {
            return true;
        }

        // An attempt needs a started_at time and an owner object with a pid and a process start
        // time; a missing owner fails the read.
        if (!authorization.TryGetObject("attempt", out var o)
            || !o.TryGetId("attempt_id", out var attemptId)
            || !o.TryGetString("kind", out var kindText) || !TryParse(kindText, Kinds, out AttemptKind kind)
            || !o.TryGetTime("started_at", out var startedAt)
            || !o.TryGetString("operation", out var operationText) || operationText != "auth"
            || !o.TryGetObject("owner", out var owner)
            || !owner.TryGetUint("pid", out var pid)
            || !owner.TryGetTime("process_started_at", out var processStartedAt)
            || !TryOutcome(o, out var outcome)
            || !TryTimeOrNull(o, "completed_at", out var completedAt)
            || !o.TryGetBool("failure_applied", out var failureApplied))
        {
            return false;
        }

        attempt = new RuntimeAttempt
        {
            AttemptId = attemptId,
            Kind = kind,
            StartedAt = startedAt,
            Owner = new AttemptOwner(pid, processStartedAt),
            Outcome = outcome,
            CompletedAt = completedAt,
            FailureApplied = failureApplied
        };
        return true;
    }

    private static bool TryOutcome(StrictJsonObject attempt, out AttemptOutcome? outcome)
    {
        outcome = null;
        // A null outcome means the attempt has not completed; non-null text must be one of the
        // four Outcomes names.
        if (attempt.IsNull("outcome"))
        {
            return true;
        }

        if (!attempt.TryGetString("outcome", out var text)
            || !TryParse(text, Outcomes, out AttemptOutcome value))
        {
            return false;
        }

        outcome = value;
        return true;
    }

    private static bool TryReadFailureEvents(StrictJsonObject authorization, out IReadOnlyList<FailureEvent> events)
    {
        events = Array.Empty<FailureEvent>();
        // More than 14 events fail before any item is read.
        if (!authorization.TryGetArray("failure_events", out var array) || array.Items.Count > 14)
        {
            return false;
        }

        var list = new List<FailureEvent>(array.Items.Count);
        foreach (var item in array.Items)
        {
            // Every item must be an object with an id and a time; order, uniqueness and the
            // last-success floor are checked later by FailureEventsProblem.
            if (item is not StrictJsonObject o
                || !o.TryGetId("attempt_id", out var attemptId)
                || !o.TryGetTime("at", out var at))
            {
                return false;
            }
            list.Add(new FailureEvent(attemptId, at));
        }

        // failure_count duplicates the array length and must equal it exactly.
        if (!authorization.TryGetUint("failure_count", out var failureCount) || failureCount != (uint)list.Count)
        {
            return false;
        }

        // first_failure_at must be null for an empty list and otherwise equal the first event's
        // time. Example: events at 10:00 and 10:05 need failure_count 2 and first_failure_at
        // 10:00; first_failure_at 10:05 fails the read.
        if (!TryTimeOrNull(authorization, "first_failure_at", out var firstFailureAt)
            || firstFailureAt != (list.Count == 0 ? null : (DateTimeOffset?)list[0].At))
        {
            return false;
        }

        events = list;
        return true;
    }

    private static bool TryReadTime(StrictJsonObject o, out RuntimeTime time)
    {
        time = default!;
        if (!TryTimeOrNull(o, "high_water", out var highWater))
        {
            return false;
        }

        ServerAnchor? anchor = null;
        // A present server_anchor needs both times; an anchor with only one fails.
        if (!o.IsNull("server_anchor"))
        {
            if (!o.TryGetObject("server_anchor", out var obj)
                || !obj.TryGetTime("server_time", out var serverTime)
                || !obj.TryGetTime("local_effective_at", out var localEffectiveAt))
            {
                return false;
            }
            anchor = new ServerAnchor(serverTime, localEffectiveAt);
        }

        time = new RuntimeTime { ServerAnchor = anchor, HighWater = highWater };
        return true;
    }

    private static bool TryReadEmailGate(StrictJsonObject root, out RuntimeEmailGate? gate)
    {
        gate = null;
        if (root.IsNull("email_gate"))
        {
            return true;
        }

        if (!root.TryGetObject("email_gate", out var o)
            || !o.TryGetString("reason", out var reasonText) || !TryParse(reasonText, GateReasons, out EmailGateReason reason)
            || !o.TryGetString("subject_kind", out var kindText) || !TryParse(kindText, GateSubjects, out EmailGateSubject kind)
            || !o.TryGetId("subject_id", out var subjectId))
        {
            return false;
        }

        EmailCapability? capability = null;
        // capability is optional by absence rather than by null, matching the writer, which omits
        // the key.
        if (o["capability"] is not null)
        {
            if (!o.TryGetString("capability", out var text)
                || !TryParse(text, GateCapabilities, out EmailCapability value))
            {
                return false;
            }
            capability = value;
        }

        gate = new RuntimeEmailGate(reason, kind, subjectId) { Capability = capability };
        return true;
    }

    /// <summary>The problem a record has, named, or null when it is valid.</summary>
    public static string? Problem(RuntimeRecord? record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Parts are checked in a fixed order and the first problem found is returned; the receipt
        // is checked only when one is present, and no proof check runs for this combined record.
        return ChainProblem(record.Generation, record.TransactionId, record.PreviousTransactionId, record.AncestorTransactionIds)
            ?? RetiredMarkersProblem(record.RetiredMarkers)
            ?? (record.Receipt is { } r ? ReceiptProblem(r) : null)
            ?? MarkerPartsProblem(record.Marker, record.Intent)
            ?? StatePartsProblem(record.Subject, record.Authorization, record.Time, record.EmailGate)
            ?? EmailProcedureProblem(record.EmailProcedure);
    }

    /// <summary>The problem a marker record has, named, or null when it is valid.</summary>
    public static string? Problem(MarkerRecord? record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The two cross-record ids are checked before the chain, so their names are reported first
        // when several fields are bad; each may be null.
        return !IsIdOrNull(record.ReceiptTransactionId)
            ? "receipt_transaction_id"
            : !IsIdOrNull(record.StateTransactionId)
                ? "state_transaction_id"
                : ChainProblem(record.Generation, record.TransactionId, record.PreviousTransactionId, record.AncestorTransactionIds)
                    ?? RetiredMarkersProblem(record.RetiredMarkers)
                    ?? MarkerPartsProblem(record.Marker, record.Intent)
                    ?? ProofProblem(record.Proof);
    }

    /// <summary>The problem a receipt record has, named, or null when it is valid.</summary>
    public static string? Problem(ReceiptRecord? record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return !WirePrimitives.IsId(record.TransactionId) ? "transaction_id" : ReceiptProblem(record.Receipt);
    }

    /// <summary>The problem a state record has, named, or null when it is valid.</summary>
    public static string? Problem(StateRecord? record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return !WirePrimitives.IsId(record.TransactionId) ? "transaction_id" : (StatePartsProblem(record.Subject, record.Authorization, record.Time, record.EmailGate) ?? EmailProcedureProblem(record.EmailProcedure));
    }

    private static string? EmailProcedureProblem(EmailProcedureBlock? block)
    {
        // The block runs its own Problem; any text it returns is prefixed with email_procedure:
        // and null stays null.
        var problem = block?.Problem();
        return problem is null ? null : $"email_procedure: {problem}";
    }

    private static string? ChainProblem(long generation, string? transactionId, string? previousTransactionId, IReadOnlyList<string> ancestors)
    {
        // generation must lie in 0 to 9007199254740991, which is 2^53 − 1, the largest integer a
        // double holds exactly. Ancestors: at most 64, all ids, no duplicates, not the record's
        // own id. Generation 0 is exactly the record with no previous id and no ancestors, and
        // ancestors[0] must be the previous id. Example: generation 2, transaction c, previous b,
        // ancestors [b, a] passes; [a, b] fails the first-ancestor rule; generation 0 with
        // previous b fails the generation-0 rule.
        return generation is < 0 or > 9007199254740991
            ? "generation"
            : !WirePrimitives.IsId(transactionId)
                ? "transaction_id"
                : previousTransactionId is not null && !WirePrimitives.IsId(previousTransactionId)
                    ? "previous_transaction_id"
                    : ancestors.Count > 64
                        || ancestors.Any(id => !WirePrimitives.IsId(id))
                        || ancestors.Distinct(StringComparer.Ordinal).Count() != ancestors.Count
                        || ancestors.Contains(transactionId, StringComparer.Ordinal)
                            ? "ancestor_transaction_ids"
                            : (generation == 0) != (previousTransactionId is null) || (generation == 0) != (ancestors.Count == 0)
                                ? "generation 0 has no previous transaction and no ancestors, and only it"
                                : ancestors.Count > 0 && !string.Equals(ancestors[0], previousTransactionId, StringComparison.Ordinal)
                                    ? "ancestor_transaction_ids[0] is the previous transaction"
                                    : null;
    }

    private static string? RetiredMarkersProblem(IReadOnlyList<string> digests)
    {
        // At most 256 entries, each a hash as WirePrimitives.IsHash judges it, with no ordinal
        // duplicates.
        return digests.Count > MaxShortText
            || digests.Any(digest => !WirePrimitives.IsHash(digest))
            || digests.Distinct(StringComparer.Ordinal).Count() != digests.Count
                ? "retired_markers"
                : null;
    }

    private static string? MarkerPartsProblem(RuntimeMarker? marker, RuntimeIntent intent)
    {
        var markerProblem = MarkerProblem(marker);
        if (markerProblem is not null)
        {
            return markerProblem;
        }

        var intentProblem = IntentProblem(intent);
        if (intentProblem is not null)
        {
            return intentProblem;
        }

        // An unconfirmed marker with no rotation must sit beside a pending intent; an unconfirmed
        // marker that has a rotation_id is not bound to the intent state.
        return marker is not null && marker.Unconfirmed && marker.RotationId is null && intent.State != IntentState.Pending
            ? "an activation's unconfirmed marker belongs to a pending intent"
            : null;
    }

    private static string? StatePartsProblem(RuntimeSubject subject, RuntimeAuthorization authorization, RuntimeTime time, RuntimeEmailGate? gate)
    {
        // Either subject id may be null; each present one must be an id.
        if (!IsIdOrNull(subject.LicenseId) || !IsIdOrNull(subject.ActivationId))
        {
            return "subject";
        }

        var authorizationProblem = AuthorizationProblem(authorization);
        if (authorizationProblem is not null)
        {
            return authorizationProblem;
        }

        // A present anchor needs both times in wire form, UTC at whole milliseconds.
        if (time.ServerAnchor is { } anchor && (!IsWireTime(anchor.ServerTime) || !IsWireTime(anchor.LocalEffectiveAt)))
        {
            return "time.server_anchor";
        }

        if (!IsWireTimeOrNull(time.HighWater))
        {
            return "time.high_water";
        }

        // Enum.IsDefined rejects numeric casts outside each enum before the writer's NameOf would
        // meet them and throw.
        return gate is not null
            && (!Enum.IsDefined(gate.Reason) || !Enum.IsDefined(gate.SubjectKind) || !WirePrimitives.IsId(gate.SubjectId)
                || (gate.Capability is { } c && !Enum.IsDefined(c)))
            ? "email_gate"
            : null;
    }

    private static string? ProofProblem(RuntimeProof proof)
    {
        // last_success_at and last_success_attempt_id are set together or not at all, and a proof
        // attempt is completed exactly when it has an outcome.
        return !IsWireTimeOrNull(proof.ServerTime) || !IsWireTimeOrNull(proof.HighWater)
            ? "proof times"
            : (proof.LastSuccessAt is null) != (proof.LastSuccessAttemptId is null)
                || !IsWireTimeOrNull(proof.LastSuccessAt)
                || !IsIdOrNull(proof.LastSuccessAttemptId)
                    ? "proof.last_success"
                    : proof.Attempt is { } attempt
                        && (!WirePrimitives.IsId(attempt.AttemptId)
                            || (attempt.Outcome is { } proofOutcome && !Enum.IsDefined(proofOutcome))
                            || !IsWireTimeOrNull(attempt.CompletedAt)
                            || (attempt.Outcome is null) != (attempt.CompletedAt is null))
                            ? "proof.attempt"
                            : null;
    }

    private static string? MarkerProblem(RuntimeMarker marker)
    {
        // rotation_id and generation travel together, a rotation needs an unconfirmed marker, and
        // an unconfirmed marker needs a current value. Example: Current set, Unconfirmed true,
        // RotationId r, Generation 4 passes; the same with Unconfirmed false gives the rotation
        // rule; Unconfirmed true with Current null gives the last rule.
        return !IsSecretOrNull(marker.Current)
            || !IsIdOrNull(marker.RotationId)
            || marker.Generation is < 0 or > 9007199254740991
            || (marker.RotationId is null) != (marker.Generation is null)
                ? "marker"
                : marker.RotationId is not null && !marker.Unconfirmed
                    ? "a rotation belongs to an unconfirmed marker"
                : marker.Unconfirmed && marker.Current is null
                    ? "only a marker that is there can be unconfirmed"
                    : null;
    }

    private static string? IntentProblem(RuntimeIntent intent)
    {
        // State none goes with neither id nor environment, and pending or committed with both.
        // Example: pending with an id but a null environment fails, and so does none with an id. A
        // present environment's name must pass ActivationProfile.IsComputerName.
        return !Enum.IsDefined(intent.State) || !IsIdOrNull(intent.IntentId)
            ? "intent"
            : intent.Environment is { } env && !ActivationProfile.IsComputerName(env.ComputerName)
                ? "intent.frozen_environment"
                : (intent.State != IntentState.None) != (intent.IntentId is not null && intent.Environment is not null)
                    ? "an intent is pending or committed exactly when it has an id and an environment"
            : null;
    }

    private static string? ReceiptProblem(RuntimeReceipt receipt)
    {
        // The envelope must be non-empty and at most 24576 bytes.
        if (receipt.Envelope is not { Length: > 0 and <= 24576 })
        {
            return "receipt.envelope_b64url";
        }

        var identity = receipt.Identity;
        // Profile, key id and activation code are capped by MaxShortText; buyer name and email use
        // IsBoundedText with their own pairs of limits; both ids must be ids and both times wire
        // times.
        return !IsShortText(identity.Profile) || !IsShortText(identity.KeyId)
            || !WirePrimitives.IsId(identity.LicenseId) || !WirePrimitives.IsId(identity.ActivationId)
            || !IsShortText(identity.ActivationCode)
            || !IsWireTime(identity.ActivatedAt) || !IsWireTime(identity.IssuedAt)
            || !WirePrimitives.IsBoundedText(identity.BuyerName, MaxShortText, 1024)
            || !WirePrimitives.IsBoundedText(identity.BuyerEmail, 320, 1280)
                ? "receipt.verified_identity"
                : null;
    }

    private static string? AuthorizationProblem(RuntimeAuthorization authorization)
    {
        // Checks stop at the first problem, in order: mode, times, recovery step, attempt, last
        // success, then failure events.
        if (!Enum.IsDefined(authorization.Mode))
        {
            return "authorization.mode";
        }

        if (!IsWireTimeOrNull(authorization.LastCountedStart) || !IsWireTimeOrNull(authorization.NextAllowedAt))
        {
            return "authorization times";
        }

        if (authorization.RecoveryStep is < 0 or > 5)
        {
            return "authorization.recovery_step";
        }

        if (authorization.Attempt is { } attempt)
        {
            if (AttemptProblem(attempt) is { } problem)
            {
                return problem;
            }
        }

        // Last success time and attempt id come as a pair; the time then becomes the floor every
        // failure event must lie above.
        if ((authorization.LastSuccessAt is null) != (authorization.LastSuccessAttemptId is null)
            || !IsWireTimeOrNull(authorization.LastSuccessAt)
            || !IsIdOrNull(authorization.LastSuccessAttemptId))
        {
            return "authorization.last_success";
        }

        return FailureEventsProblem(authorization.FailureEvents, authorization.LastSuccessAt);
    }

    private static string? AttemptProblem(RuntimeAttempt attempt)
    {
        // An attempt has an outcome exactly when it has completed_at, and failure_applied is true
        // exactly for a counted attempt whose outcome is failure. Example: a counted failure with
        // failure_applied false fails the last rule; a failed recovery attempt and an unfinished
        // attempt must both have it false.
        return !WirePrimitives.IsId(attempt.AttemptId) || !Enum.IsDefined(attempt.Kind)
            || !IsWireTime(attempt.StartedAt) || attempt.Owner is null || attempt.Owner.Pid is < 0 or > 9007199254740991
            || !IsWireTime(attempt.Owner.ProcessStartedAt)
            || (attempt.Outcome is { } attemptOutcome && !Enum.IsDefined(attemptOutcome))
            || !IsWireTimeOrNull(attempt.CompletedAt)
                ? "authorization.attempt"
                : (attempt.Outcome is null) != (attempt.CompletedAt is null)
                  ? "an attempt is completed exactly when it has an outcome"
                  : attempt.FailureApplied != (attempt.Kind == AttemptKind.Counted && attempt.Outcome == AttemptOutcome.Failure)
                    ? "only a counted attempt that failed has spent a failure"
                    : null;
    }

    private static string? FailureEventsProblem(IReadOnlyList<FailureEvent> events, DateTimeOffset? lastSuccessAt)
    {
        if (events.Count > 14)
        {
            return "authorization.failure_events";
        }

        // Ids must be distinct, times strictly increasing and all after the last success. Example:
        // last success 09:00 with events at 10:00 and 10:05 passes; a second event at 10:00 fails
        // the order rule; an event at 09:00 fails the last-success rule, since an equal time
        // counts as not after.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        DateTimeOffset? previous = null;
        foreach (var failure in events)
        {
            if (failure is null || !WirePrimitives.IsId(failure.AttemptId) || !IsWireTime(failure.At))
            {
                return "authorization.failure_events";
            }

            if (!seen.Add(failure.AttemptId))
            {
                return "one failure event per attempt";
            }

            if (previous is { } p && failure.At <= p)
            {
                return "failure events in order";
            }

            if (lastSuccessAt is { } s && failure.At <= s)
            {
                return "failure events after the last success";
            }

            previous = failure.At;
        }

        return null;
    }

    private static StrictJsonObject? ObjectOf(StrictJsonObject? o, string name)
    {
        // Null when the parent is null or the name does not hold an object, so lookups chain
        // through absent levels without checks at each step.
        return o is not null && o.TryGetObject(name, out var obj)
            ? obj
            : null;
    }

    private static bool SameText(StrictJsonObject? o, string name, string? value)
    {
        // With a value, the old string must equal it ordinally; with null, the old key must hold
        // explicit null. A null old object never matches, so without a previous record nothing is
        // carried.
        return o is not null && value is not null
            ? o.TryGetString(name, out var stored) && string.Equals(stored, value, StringComparison.Ordinal)
            : o is not null && o.IsNull(name);
    }

    private static bool SameOptionalText(StrictJsonObject? o, string name, string? value)
    {
        // Differs from SameText only for a null value: then the old object must have no value
        // under the name at all, matching a key the writer omits rather than writes as null.
        return o is not null && value is not null
            ? SameText(o, name, value)
            : o is not null && o[name] is null;
    }

    private static StrictJsonObject? EventOf(StrictJsonArray? events, string attemptId)
    {
        // The first matching object wins; non-object items are skipped.
        if (events is not null)
        {
            foreach (var v in events.Items)
            {
                if (v is StrictJsonObject failureEvent && SameText(failureEvent, "attempt_id", attemptId))
                {
                    return failureEvent;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The known keys of each object. Carry copies every old key not listed here, so a key added to
    /// a writer must be added to its list too, or its old value is written again after the new one.
    /// </summary>
    private static readonly string[] MarkerRecordKeys = ["generation", "transaction_id", "previous_transaction_id", "ancestor_transaction_ids", "retired_markers", "marker", "intent", "receipt_transaction_id", "state_transaction_id", "proof"];
    private static readonly string[] MarkerKeys = ["current_b64url", "unconfirmed", "rotation_id", "generation"];
    private static readonly string[] IntentKeys = ["intent_id", "frozen_environment", "state"];
    private static readonly string[] EnvironmentKeys = ["computer_name", "os_kind"];
    private static readonly string[] ProofKeys = ["server_time", "high_water", "last_success_at", "last_success_attempt_id", "attempt"];
    private static readonly string[] ProofAttemptKeys = ["attempt_id", "outcome", "completed_at"];
    private static readonly string[] ReceiptRecordKeys = ["transaction_id", "envelope_b64url", "verified_identity"];
    private static readonly string[] IdentityKeys = ["profile", "key_id", "license_id", "activation_id", "activation_code", "activated_at", "issued_at", "buyer_name", "buyer_email"];
    private static readonly string[] StateRecordKeys = ["transaction_id", "subject", "authorization", "time", "email_gate", "email_procedure"];
    private static readonly string[] EmailProcedureKeys =
    [
        "origin", "phase", "procedure_id", "status_secret", "successor_marker", "mode", "intent_id",
        "license_id", "activation_id", "environment", "created_at", "expires_at", "masked_email"
    ];
    private static readonly string[] SubjectKeys = ["license_id", "activation_id"];
    private static readonly string[] AuthorizationKeys = ["mode", "last_counted_start", "next_allowed_at", "recovery_step", "attempt", "failure_events", "failure_count", "first_failure_at", "last_success_at", "last_success_attempt_id"];
    private static readonly string[] AttemptKeys = ["attempt_id", "kind", "started_at", "operation", "owner", "outcome", "completed_at", "failure_applied"];
    private static readonly string[] OwnerKeys = ["pid", "process_started_at"];
    private static readonly string[] FailureEventKeys = ["attempt_id", "at"];
    private static readonly string[] TimeKeys = ["server_anchor", "high_water"];
    private static readonly string[] AnchorKeys = ["server_time", "local_effective_at"];
    private static readonly string[] GateKeys = ["reason", "subject_kind", "subject_id", "capability"];

    /// <summary>
    /// Two-way tables between enum values and wire names; NameOf and TryParse scan them, and the
    /// first matching entry wins in either direction.
    /// </summary>
    private static readonly (string Name, IntentState Value)[] IntentStates =
    [
        ("none", IntentState.None), ("pending", IntentState.Pending), ("committed", IntentState.Committed)
    ];

    /// <summary>
    /// A mode value absent from this table cannot be encoded, since NameOf throws for it.
    /// </summary>
    private static readonly (string Name, AuthorizationMode Value)[] Modes =
    [
        ("inactive", AuthorizationMode.Inactive), ("scheduled", AuthorizationMode.Scheduled),
        ("recovery", AuthorizationMode.Recovery), ("revoked", AuthorizationMode.Revoked),
        ("activation_absent", AuthorizationMode.ActivationAbsent), ("email_gate", AuthorizationMode.EmailGate)
    ];

    private static readonly (string Name, AttemptKind Value)[] Kinds =
    [
        ("counted", AttemptKind.Counted), ("recovery", AttemptKind.Recovery)
    ];

    private static readonly (string Name, AttemptOutcome Value)[] Outcomes =
    [
        ("success", AttemptOutcome.Success), ("failure", AttemptOutcome.Failure),
        ("terminal", AttemptOutcome.Terminal), ("no_failure", AttemptOutcome.NoFailure)
    ];

    private static readonly (string Name, EmailGateReason Value)[] GateReasons =
    [
        ("burned_marker", EmailGateReason.BurnedMarker), ("rotation_threshold", EmailGateReason.RotationThreshold),
        ("replacement_required", EmailGateReason.ReplacementRequired), ("recovery_required", EmailGateReason.RecoveryRequired),
        ("marker_mismatch", EmailGateReason.MarkerMismatch), ("new_device_confirmation_required", EmailGateReason.NewDeviceConfirmationRequired)
    ];

    private static readonly (string Name, EmailGateSubject Value)[] GateSubjects =
    [
        ("activation", EmailGateSubject.Activation), ("activation_intent", EmailGateSubject.ActivationIntent),
        ("license", EmailGateSubject.License)
    ];

    private static readonly (string Name, EmailCapability Value)[] GateCapabilities =
    [
        ("email_workflow_available", EmailCapability.Available),
        ("email_workflow_unavailable", EmailCapability.Unavailable)
    ];

    private static readonly (string Name, EmailBlockOrigin Value)[] BlockOrigins =
    [
        ("activation", EmailBlockOrigin.Activation),
        ("authorization", EmailBlockOrigin.Authorization),
        ("key_recovery", EmailBlockOrigin.KeyRecovery)
    ];

    private static readonly (string Name, EmailBlockPhase Value)[] BlockPhases =
    [
        ("before_start", EmailBlockPhase.BeforeStart),
        ("prepared", EmailBlockPhase.Prepared),
        ("pending", EmailBlockPhase.Pending),
        ("completed_awaiting_key", EmailBlockPhase.CompletedAwaitingKey),
        ("cancelled_by_user", EmailBlockPhase.CancelledByUser)
    ];

    /// <summary>
    /// The overloads pick the table by enum type, so a call site cannot pair a value with the wrong
    /// table.
    /// </summary>
    private static string Name(IntentState value)
    {
        return NameOf(IntentStates, value);
    }

    private static string Name(AuthorizationMode value)
    {
        return NameOf(Modes, value);
    }

    private static string Name(AttemptKind value)
    {
        return NameOf(Kinds, value);
    }

    private static string Name(AttemptOutcome value)
    {
        return NameOf(Outcomes, value);
    }

    private static string Name(EmailGateReason value)
    {
        return NameOf(GateReasons, value);
    }

    private static string Name(EmailGateSubject value)
    {
        return NameOf(GateSubjects, value);
    }

    private static string Name(EmailCapability value)
    {
        return NameOf(GateCapabilities, value);
    }

    private static string Name(EmailBlockOrigin value)
    {
        return NameOf(BlockOrigins, value);
    }

    private static string Name(EmailBlockPhase value)
    {
        return NameOf(BlockPhases, value);
    }

    /// <summary>The record's name for a value.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The value has no name in the table.</exception>
    private static string NameOf<T>((string Name, T Value)[] table, T value) where T : struct, Enum
    {
        // Linear scan using the enum's default equality comparer; a value not in the table falls
        // through to the throw.
        foreach (var (name, candidate) in table)
        {
            if (EqualityComparer<T>.Default.Equals(candidate, value))
            {
                return name;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(value), value, "Not a value the record can hold.");
    }

    private static bool TryParse<T>(string text, (string Name, T Value)[] table, out T value) where T : struct, Enum
    {
        foreach (var (name, candidate) in table)
        {
            // Ordinal and case-sensitive: pending passes, while Pending or PENDING fail.
            if (string.Equals(name, text, StringComparison.Ordinal))
            {
                value = candidate;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static void WriteText(Utf8JsonWriter w, string name, string? value)
    {
        // null becomes explicit JSON null rather than an omitted key, which the readers' IsNull
        // checks and SameText's null matching depend on.
        if (value is null)
        {
            w.WriteNull(name);
            return;
        }

        w.WriteString(name, value);
    }

    private static void WriteTime(Utf8JsonWriter w, string name, DateTimeOffset? value)
    {
        if (value is { } t)
        {
            w.WriteString(name, WirePrimitives.FormatTime(t));
            return;
        }

        w.WriteNull(name);
    }

    private static void WriteNumber(Utf8JsonWriter w, string name, long? value)
    {
        // Writes the number or explicit null; used for the marker's nullable generation.
        if (value is { } n)
        {
            w.WriteNumber(name, n);
            return;
        }

        w.WriteNull(name);
    }

    private static void WriteOutcome(Utf8JsonWriter w, AttemptOutcome? outcome)
    {
        // The outcome key is always present, as a name from Outcomes or as null.
        if (outcome is { } o)
        {
            w.WriteString("outcome", Name(o));
            return;
        }

        w.WriteNull("outcome");
    }

    private static bool TryIdOrNull(StrictJsonObject o, string name, out string? value)
    {
        value = null;
        // Explicit null reads as no value; anything else must pass TryGetId, and a failure fails
        // the enclosing read. The secret, time and number variants below follow the same shape.
        if (o.IsNull(name))
        {
            return true;
        }

        if (!o.TryGetId(name, out var text))
        {
            return false;
        }

        value = text;
        return true;
    }

    private static bool TrySecretOrNull(StrictJsonObject o, string name, out string? value)
    {
        value = null;
        if (o.IsNull(name))
        {
            return true;
        }

        if (!o.TryGetSecret(name, out var text))
        {
            return false;
        }

        value = text;
        return true;
    }

    private static bool TryTimeOrNull(StrictJsonObject o, string name, out DateTimeOffset? value)
    {
        value = null;
        if (o.IsNull(name))
        {
            return true;
        }

        if (!o.TryGetTime(name, out var t))
        {
            return false;
        }

        value = t;
        return true;
    }

    private static bool TryUintOrNull(StrictJsonObject o, string name, out long? value)
    {
        value = null;
        if (o.IsNull(name))
        {
            return true;
        }

        if (!o.TryGetUint(name, out var n))
        {
            return false;
        }

        value = n;
        return true;
    }

    private static bool TryRetiredMarkers(StrictJsonObject root, out IReadOnlyList<string> digests)
    {
        digests = Array.Empty<string>();
        // A missing key means an empty list, matching the writer, which omits it when empty;
        // duplicates are left to RetiredMarkersProblem.
        if (root["retired_markers"] is null)
        {
            return true;
        }

        if (!root.TryGetArray("retired_markers", out var array) || array.Items.Count > MaxShortText)
        {
            return false;
        }

        var list = new List<string>(array.Items.Count);
        foreach (var item in array.Items)
        {
            if (item is not StrictJsonString { Value: var digest } || !WirePrimitives.IsHash(digest))
            {
                return false;
            }

            list.Add(digest);
        }

        digests = list;
        return true;
    }

    private static bool TryIds(StrictJsonObject o, string name, int max, out IReadOnlyList<string> ids)
    {
        ids = Array.Empty<string>();
        // Unlike retired_markers this array is required; more than max entries fails before any
        // item is read.
        if (!o.TryGetArray(name, out var array) || array.Items.Count > max)
        {
            return false;
        }

        var list = new List<string>(array.Items.Count);
        foreach (var item in array.Items)
        {
            if (item is not StrictJsonString { Value: var text } || !WirePrimitives.IsId(text))
            {
                return false;
            }

            list.Add(text);
        }

        ids = list;
        return true;
    }

    private static bool IsIdOrNull(string? value)
    {
        return value is null || WirePrimitives.IsId(value);
    }

    private static bool IsSecretOrNull(string? value)
    {
        return value is null || WirePrimitives.IsSecret(value);
    }

    private static bool IsShortText(string? value)
    {
        // MaxShortText serves as both limits that IsBoundedText takes.
        return WirePrimitives.IsBoundedText(value, MaxShortText, MaxShortText);
    }

    private static bool IsWireTime(DateTimeOffset value)
    {
        // UTC with nothing below a millisecond. Example: 12:00:00.1234 +00:00 truncates to
        // 12:00:00.123 and differs, so it fails; 12:00:00.123 +02:00 fails on the offset.
        return value.Offset == TimeSpan.Zero && value == WirePrimitives.TruncateToMilliseconds(value);
    }

    private static bool IsWireTimeOrNull(DateTimeOffset? value)
    {
        return value is null || IsWireTime(value.Value);
    }

    /// <summary>The bytes of the previous record and its parsed root, so the keys this version does not know are written back as the bytes they held.</summary>
    private sealed class Before
    {
        /// <summary>
        /// A private copy of the previous bytes; the Start and Length of Root's values are offsets
        /// into this same layout, so it must live as long as Root.
        /// </summary>
        private readonly byte[] _source;

        private Before(byte[] source, StrictJsonObject root)
        {
            _source = source;
            Root = root;
        }

        public StrictJsonObject Root { get; }

        /// <returns>null unless the bytes read as one record's root.</returns>
        public static Before? Of(ReadOnlySpan<byte> plaintext)
        {
            // Empty input, the default of the Encode methods, gives null without parsing; so does
            // anything StrictJson will not take as an object within MaxPlaintextBytes.
            return plaintext.Length > 0
                && StrictJson.TryParseObject(plaintext, MaxPlaintextBytes, out var root)
                    ? new Before(plaintext.ToArray(), root)
                    : null;
        }

        /// <summary>Writes every key of the old object that is not among the known keys, with its raw bytes from the previous record.</summary>
        public void Carry(Utf8JsonWriter w, StrictJsonObject? from, string[] known)
        {
            if (from is null)
            {
                return;
            }

            // Unknown keys follow the order from.Names gives; known names are skipped even when
            // the new record left that key out.
            foreach (var name in from.Names)
            {
                if (Array.IndexOf(known, name) < 0)
                {
                    var value = from[name]!;
                    w.WritePropertyName(name);
                    // The value's bytes are copied verbatim from the source slice, so nested
                    // objects, whitespace and escapes inside it are reproduced exactly as they
                    // were read.
                    w.WriteRawValue(_source.AsSpan(value.Start, value.Length), skipInputValidation: true);
                }
            }
        }
    }
}
