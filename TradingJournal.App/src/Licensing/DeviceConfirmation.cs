using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing;

/// <summary>The account-device approval requested for this device.</summary>
/// <param name="Mail">The approval code the service asked the user to confirm.</param>
/// <param name="ServerTime">The request time the service wrote onto the approval record.</param>
internal sealed record DeviceConfirmation(
    DeviceConfirmationMail Mail,
    DateTimeOffset ServerTime);
