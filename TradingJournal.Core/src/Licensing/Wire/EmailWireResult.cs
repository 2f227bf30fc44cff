/*
 * Defines the closed set of outcomes a code-redemption exchange can produce, each a nested record
 * deriving from EmailWireResult. Callers branch on the concrete record type and read the data it
 * carries, such as a procedure view, identifiers or the verified receipt.
 */
using System.Net.Http;
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// Interpreted result of a code-redemption wire attempt.
/// </summary>
public abstract record EmailWireResult
{
    /// <summary>
    /// Because this constructor is private, only the nested records can derive, so no outside type
    /// can add an outcome.
    /// </summary>
    private EmailWireResult()
    {
    }

    /// <summary>
    /// Records without parameters compare by value, so any two TimeReady instances are equal; the
    /// same holds for InvalidProcedure, GroundUnavailable and ServiceUnavailable.
    /// </summary>
    public sealed record TimeReady : EmailWireResult;

    public sealed record ProcedurePrepared(EmailProcedureView Procedure, string SuccessorMarker)
        : EmailWireResult;

    public sealed record ProcedureState(EmailProcedureView Procedure) : EmailWireResult;

    public sealed record ResendQueued(EmailProcedureView Procedure) : EmailWireResult;

    public sealed record ResendTooSoon(EmailProcedureView Procedure) : EmailWireResult;

    public sealed record ResultPending(EmailProcedureView Procedure) : EmailWireResult;

    public sealed record ResultReady(
        string ProcedureId,
        string LicenseId,
        string ActivationId,
        string ActivationCode,
        DateTimeOffset ActivatedAt,
        string SuccessorMarker,
        VerifiedReceipt Receipt) : EmailWireResult;

    public sealed record ResultAcknowledged(string ProcedureId, string ActivationId) : EmailWireResult;

    public sealed record ResultUnavailable(string ProcedureId, EmailServerState State) : EmailWireResult;

    public sealed record GrantClosed(string ProcedureId) : EmailWireResult;

    public sealed record NoLongerCurrent(string ProcedureId) : EmailWireResult;

    public sealed record Revoked(string LicenseId) : EmailWireResult;

    public sealed record InvalidProcedure : EmailWireResult;

    public sealed record GroundUnavailable : EmailWireResult;

    public sealed record Conflict(string Reason) : EmailWireResult;

    public sealed record ServiceUnavailable : EmailWireResult;
}
