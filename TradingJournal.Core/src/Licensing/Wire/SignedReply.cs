/*
 * Routes a transport 2xx licensing reply to one of three outcomes. The body is bounded by size,
 * parsed as a strict JSON object, probed for the infrastructure-error shape, and only then
 * verified as a signed envelope and bound to the pending request. Each step returns on its first
 * failure, so a later step only sees input that passed every earlier one.
 */

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// The activation-endpoint routing decision: how a transport 2xx body gets verified and
/// bound to the request it answers.
///
/// The sequence is a strict body bound, an infrastructure-envelope probe, then the
/// signed envelope. This composition is the one place the sequence lives.
/// </summary>
internal static class SignedReply
{
    internal enum Kind
    {
        /// <summary>A response envelope that verifies AND binds to the request.</summary>
        Bound,

        /// <summary>
        /// A 2xx body that carries the closed <c>application/infrastructure-error</c> shape.
        /// </summary>
        Infrastructure,

        /// <summary>
        /// Everything else: oversized, not JSON, an envelope that fails verification, or
        /// one that fails binding. The caller maps this to its own invalid final.
        /// </summary>
        Invalid,
    }

    /// <summary>
    /// Kind decides which field is meaningful: Bound for Kind.Bound, Error for Infrastructure,
    /// Rejection for Invalid. The other fields keep their defaults.
    /// </summary>
    internal readonly record struct Reading(
        Kind Kind,
        BoundPayload? Bound = null,
        InfrastructureError? Error = null,
        WireRejection Rejection = WireRejection.None);

    internal static Reading Read(
        ReadOnlySpan<byte> body,
        int maxBodyBytes,
        int maxPayloadBytes,
        OutstandingRequest expected,
        LicensingTrust trust)
    {
        // Checked before any parsing, so an oversized body is refused without being read.
        if (body.Length > maxBodyBytes)
        {
            return new Reading(Kind.Invalid, Rejection: WireRejection.TooLarge);
        }

        if (!StrictJson.TryParseObject(body, maxBodyBytes, out var envelope))
        {
            return new Reading(Kind.Invalid, Rejection: WireRejection.NotJson);
        }

        // The probe runs before verification, so an infrastructure-error reply is recognised
        // without going through the signature check.
        var infrastructure = ResponseBinding.TryReadInfrastructure(envelope);
        if (infrastructure is { } error)
        {
            return new Reading(Kind.Infrastructure, Error: error);
        }

        var verified = SignedEnvelope.Verify(envelope, EnvelopeRole.LicensingResponse, trust, maxPayloadBytes);
        if (!verified.IsValid)
        {
            return new Reading(Kind.Invalid, Rejection: WireRejection.Envelope);
        }

        // A verified payload must still match the expected outstanding request. A mismatch carries
        // the binding's own rejection reason instead of a generic one.
        var bound = ResponseBinding.Bind(verified.Payload, expected);
        return bound.IsValid
            ? new Reading(Kind.Bound, Bound: bound.Bound)
            : new Reading(Kind.Invalid, Rejection: bound.Rejection);
    }
}
