namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// Server mail life projection for the poll response. Masked email and
/// timestamps only; the raw confirmation token is never carried.
/// </summary>
public sealed record DeviceConfirmationMail(
    EmailMailState State,
    string MaskedEmail,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? NextSendAt);
