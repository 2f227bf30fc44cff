/*
 * How activating a key, or resending the device approval mail, came out, and the two interfaces
 * the key and device windows ask through. The activation coordinator implements both, and so does
 * the sunset gate placed in front of it.
 */
namespace TradingJournal.App.Licensing;

/// <summary>Whether a key was activated on this device, or why not.</summary>
internal enum ActivationOutcome
{
    Activated,
    KeyNotRecognised,
    LimitReached,
    Revoked,
    DeviceConfirmationRequired,
    EmailRequired,
    NeedsSupport,
    Incomplete,
    InstallationIncomplete,
    TemporarilyUnavailable,
    NoConnection,
}

/// <summary>Whether the device approval mail was sent again, held back, or not sent.</summary>
internal enum DeviceResendOutcome
{
    NotSent,
    Queued,
    TooSoon,
}

/// <summary>Activates a licence key on this device.</summary>
internal interface ILicenseActivation
{
    Task<ActivationResult> ActivateAsync(string key, CancellationToken token = default);
}

/// <summary>Asks for the device approval mail again.</summary>
internal interface IDeviceConfirmationResend
{
    Task<DeviceResendResult> ResendAsync(string key, CancellationToken token = default);
}
