using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing;

/// <summary>Result of resending the account-device approval email.</summary>
/// <param name="Outcome">Whether the approval email was sent, throttled, or refused.</param>
internal sealed record DeviceResendResult(
    DeviceResendOutcome Outcome)
{
    /// <summary>The approval code used by the resent email, null when refused.</summary>
    public DeviceConfirmationMail? Mail { get; init; }

    /// <summary>The next server-authorized send time, null when not throttled.</summary>
    public DateTimeOffset? NextSendAt { get; init; }

    /// <summary>The request time the service wrote onto the updated approval record.</summary>
    public DateTimeOffset? ServerTime { get; init; }
}
