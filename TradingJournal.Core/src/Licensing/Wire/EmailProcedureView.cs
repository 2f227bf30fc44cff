/*
 * Holds a status snapshot of one email confirmation procedure, compared by value as a record.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// NextSendAt is nullable, so a view can carry no next send time.
/// </summary>
public sealed record EmailProcedureView(
    string ProcedureId,
    EmailProcedureMode Mode,
    EmailServerState State,
    EmailTargetKind TargetKind,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    EmailMailState MailState,
    DateTimeOffset? NextSendAt,
    bool CompletedAvailable,
    string MaskedEmail);
