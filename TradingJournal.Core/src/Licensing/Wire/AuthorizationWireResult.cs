/*
 * Models each accepted authorization reply as one case of a closed record hierarchy. The base
 * constructor is private, so only the nested sealed records can derive from it, and a switch over
 * them can cover every case. Session and rotation cases carry licence, activation or rotation
 * identifiers. The bare cases carry no data. Being records, values compare by their field values.
 */
using System;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// Closed result algebra for the private app-side authorization wire. A value is returned only
/// when a verifier already accepted the signed server response. Transport failure, malformed input,
/// unknown kinds, policy denials, overlaps, and state races never construct one of these values.
/// Adding a kind requires every exhaustive consumer in Desktop and Mobile to handle it explicitly.
/// </summary>
public abstract record AuthorizationWireResult
{
    /// <summary>
    /// Only the nested records can reach this constructor, so no type declared outside can add a
    /// case.
    /// </summary>
    private AuthorizationWireResult()
    {
    }

    public sealed record SessionReady(
        string LicenseId,
        string ActivationId) : AuthorizationWireResult;

    /// <summary>
    /// A pending rotation is identified by RotationId and Generation. Unlike Active, it holds no
    /// completion time.
    /// </summary>
    public sealed record RotationPending(
        string LicenseId,
        string ActivationId,
        string RotationId,
        long Generation,
        string SuccessorMarker) : AuthorizationWireResult;

    public sealed record Active(
        string LicenseId,
        string ActivationId,
        DateTimeOffset RotationCompletedAt) : AuthorizationWireResult;

    /// <summary>
    /// Holds only the rotation id and the generation now current, with no licence or activation id.
    /// </summary>
    public sealed record RotationSuperseded(
        string RotationId,
        long CurrentGeneration) : AuthorizationWireResult;

    public sealed record CompletionConfirmedRotationDue(
        string RotationId,
        DateTimeOffset CompletedAt) : AuthorizationWireResult;

    /// <summary>
    /// Has the same fields as Active, so only the record type tells a new-request-due reply apart
    /// from an active one.
    /// </summary>
    public sealed record RotationDueNewRequest(
        string LicenseId,
        string ActivationId,
        DateTimeOffset RotationCompletedAt) : AuthorizationWireResult;

    /// <summary>
    /// Capability defaults to "email_workflow_unavailable" when omitted, and it takes part in
    /// record equality like the other fields.
    /// </summary>
    public sealed record EmailRequired(
        string Reason,
        string ActivationId,
        string Capability = "email_workflow_unavailable") : AuthorizationWireResult;

    public sealed record Revoked(string LicenseId) : AuthorizationWireResult;

    /// <summary>
    /// The activation token was well-formed but does not correspond to the current server-side
    /// activation. Desktop treats this as terminal pairing loss and switches to the same
    /// relink-capable mobile state as other pairing failures.
    /// </summary>
    public sealed record ActivationAbsent(string LicenseId, string ActivationId) : AuthorizationWireResult;

    /// <summary>
    /// The private route was reached, but public envelope validation or signature verification
    /// rejected the response. Desktop treats this as authorization loss for the bounded public
    /// session probe; premium continuity does not retain authority after a rejected verified-route response.
    /// </summary>
    public sealed record InvalidActivation : AuthorizationWireResult;

    /// <summary>
    /// Verified deterministic unavailability for a mutation whose effect the calling lifecycle
    /// can classify. Distinct from ServiceUnavailable so a well-formed payment/state rejection is
    /// not retried or collapsed into an ambiguous after-side-effect branch.
    /// </summary>
    public sealed record SessionUnavailable : AuthorizationWireResult;

    /// <summary>
    /// Carries only a free-text Reason, with no identifiers.
    /// </summary>
    public sealed record Conflict(string Reason) : AuthorizationWireResult;

    /// <summary>
    /// A verified server response maps to an Error authorization route whose public envelope
    /// semantics are not yet modeled by this guard. Fail closed rather than invent a session.
    /// </summary>
    public sealed record ServiceUnavailable : AuthorizationWireResult;
}
