/*
 * Each broker reply is one nested record, so callers can switch on the variant with type patterns
 * and read only that outcome's fields, and record equality compares those fields by value.
 */
using System;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// Typed broker outcomes. The hierarchy is closed: only the variants
/// nested below can derive from it.
/// </summary>
public abstract record ActivationWireResult
{
    /// <summary>
    /// Outside code cannot call this private constructor, which is what stops variants being
    /// declared anywhere else.
    /// </summary>
    private ActivationWireResult() { }

    public sealed record HandshakeReady(string LicenseId) : ActivationWireResult;
    public sealed record RotationPending(
        string LicenseId, string IntentId, string SuccessorMarker) : ActivationWireResult;
    public sealed record ReceiptReady(
        string LicenseId, string ActivationId,
        string IntentId, VerifiedReceipt Receipt) : ActivationWireResult;
    public sealed record ReceiptAcknowledged(
        string LicenseId, string ActivationId) : ActivationWireResult;
    /// <summary>
    /// If Capability is omitted, it takes the email_workflow_unavailable value.
    /// </summary>
    public sealed record ActivationBlocked(
        string Reason, string SubjectKind, string SubjectId,
        string Capability = "email_workflow_unavailable") : ActivationWireResult;
    public sealed record NewDeviceConfirmationRequired(
        string LicenseId, DeviceConfirmationMail Mail) : ActivationWireResult;
    public sealed record ResendQueued(DeviceConfirmationMail Mail) : ActivationWireResult;
    public sealed record ResendTooSoon(DateTimeOffset NextSendAt) : ActivationWireResult;
    /// <summary>
    /// This record and the other field-less variants carry no data, so any two instances of the
    /// same variant compare equal.
    /// </summary>
    public sealed record InvalidCredentials : ActivationWireResult;
    public sealed record Revoked(string LicenseId) : ActivationWireResult;
    public sealed record SessionUnavailable : ActivationWireResult;
    public sealed record Conflict(string Reason) : ActivationWireResult;
    public sealed record ServiceUnavailable : ActivationWireResult;
}
