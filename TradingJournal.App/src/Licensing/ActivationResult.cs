namespace TradingJournal.App.Licensing;

/// <summary>Outcome of activating a license key on this device.</summary>
/// <param name="Outcome">Whether the license was activated, or why it was not.</param>
internal sealed record ActivationResult(
    ActivationOutcome Outcome)
{
    /// <summary>The Full Name the license is issued to, null when refused.</summary>
    public string? LicensedTo { get; init; }

    /// <summary>The stored license email, null when refused.</summary>
    public string? Email { get; init; }

    /// <summary>The issued activation code, null when refused.</summary>
    public string? ActivationCode { get; init; }

    /// <summary>Whether the account email matched the license email, null unknown.</summary>
    public ActivationEmailCase? EmailCase { get; init; }

    /// <summary>The account device approval request, null when not required.</summary>
    public DeviceConfirmation? DeviceConfirmation { get; init; }

    /// <summary>Whether the license was activated on this device.</summary>
    public bool IsActivated => Outcome == ActivationOutcome.Activated;
}
