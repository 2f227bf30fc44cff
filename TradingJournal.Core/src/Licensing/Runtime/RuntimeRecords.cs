/*
 * Immutable records carry runtime licensing state between checks: time readings, email-gate
 * details, authorization proof, and marker and receipt lineage. RuntimeProof.Of flattens a
 * RuntimeTime and a RuntimeAuthorization, whether passed directly or taken from a RuntimeRecord,
 * into a proof snapshot that a MarkerRecord can carry. Unset parts default to the shared None
 * instances.
 */
using System;
using System.Collections.Generic;

namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
/// Runtime's own time reading: the server anchor and the high-water mark.
/// </summary>
public sealed record RuntimeTime
{
    /// <summary>
    /// Shared instance with no anchor and no high-water mark, so RuntimeProof.Of reads both as
    /// null.
    /// </summary>
    public static RuntimeTime None { get; } = new();

    public ServerAnchor? ServerAnchor { get; init; }
    public DateTimeOffset? HighWater { get; init; }
}

public sealed record RuntimeEmailGate
{
    /// <summary>
    /// Capability is not a constructor parameter, so it can only be set through an init initializer
    /// and is null otherwise.
    /// </summary>
    public RuntimeEmailGate(
        EmailGateReason Reason,
        EmailGateSubject SubjectKind,
        string? SubjectId)
    {
        this.Reason = Reason;
        this.SubjectKind = SubjectKind;
        this.SubjectId = SubjectId;
    }

    public EmailGateReason Reason { get; init; }
    public EmailGateSubject SubjectKind { get; init; }
    public string? SubjectId { get; init; }
    public EmailCapability? Capability { get; init; }

    /// <summary>
    /// Yields only the three constructor values, so positional patterns never see Capability.
    /// </summary>
    public void Deconstruct(
        out EmailGateReason Reason,
        out EmailGateSubject SubjectKind,
        out string? SubjectId)
    {
        Reason = this.Reason;
        SubjectKind = this.SubjectKind;
        SubjectId = this.SubjectId;
    }
}

public sealed record RuntimeProof
{
    public static RuntimeProof None { get; } = new();

    public DateTimeOffset? ServerTime { get; init; }
    public DateTimeOffset? HighWater { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public string? LastSuccessAttemptId { get; init; }
    public ProofAttempt? Attempt { get; init; }

    /// <summary>
    /// Throws ArgumentNullException when either argument is null. A missing ServerAnchor gives a
    /// null ServerTime. A present Attempt has its id, outcome and completion time copied into a new
    /// ProofAttempt.
    /// </summary>
    public static RuntimeProof Of(RuntimeTime time, RuntimeAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(authorization);

        var attempt = authorization.Attempt;
        return new RuntimeProof
        {
            ServerTime = time.ServerAnchor?.ServerTime,
            HighWater = time.HighWater,
            LastSuccessAt = authorization.LastSuccessAt,
            LastSuccessAttemptId = authorization.LastSuccessAttemptId,
            Attempt = attempt is null
                ? null
                : new ProofAttempt(attempt.AttemptId, attempt.Outcome, attempt.CompletedAt)
        };
    }

    /// <summary>
    /// Passes the record's Time and Authorization to the overload above, which throws if either is
    /// null.
    /// </summary>
    public static RuntimeProof Of(RuntimeRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Of(record.Time, record.Authorization);
    }
}

public sealed record ProofAttempt(
    string? AttemptId,
    AttemptOutcome? Outcome,
    DateTimeOffset? CompletedAt);

/// <summary>
/// A marker reference together with its lineage metadata: the marker's
/// <c>TransactionId</c>, its linked receipt or runtime-state transaction,
/// its <c>PreviousTransactionId</c>, its retained ancestors, and its
/// retired references.
/// </summary>
public sealed record MarkerRecord
{
    /// <summary>
    /// Object initializers must set Generation, TransactionId and Marker. Record equality compares
    /// the two list properties by reference, so markers holding equal ids in separate lists are
    /// unequal.
    /// </summary>
    public required long Generation { get; init; }
    public required string TransactionId { get; init; }
    public string? PreviousTransactionId { get; init; }

    /// <summary>
    /// The transaction ids this marker retains as its own lineage.
    /// Empty by default.
    /// </summary>
    public IReadOnlyList<string> AncestorTransactionIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Records this marker retires, named by their marker <c>TransactionId</c>.
    /// Distinct from <see cref="AncestorTransactionIds"/>. Empty by default.
    /// </summary>
    public IReadOnlyList<string> RetiredMarkers { get; init; } = Array.Empty<string>();

    public required RuntimeMarker Marker { get; init; }
    /// <summary>
    /// With these defaults, a marker built from only its required members still has a non-null
    /// Intent and Proof.
    /// </summary>
    public RuntimeIntent Intent { get; init; } = RuntimeIntent.None;

    /// <summary>Set when this marker is linked to a receipt transaction.</summary>
    public string? ReceiptTransactionId { get; init; }

    /// <summary>Set when this marker is linked to a runtime-state transaction.</summary>
    public string? StateTransactionId { get; init; }

    public RuntimeProof Proof { get; init; } = RuntimeProof.None;
}

/// <summary>
/// One Receipt transaction's record.
/// </summary>
public sealed record ReceiptRecord
{
    public required string TransactionId { get; init; }
    public required RuntimeReceipt Receipt { get; init; }
}
