/*
 * What the last step of the e-mail confirmation procedure concluded, as the window and the main
 * window's notice show it, and the buttons those windows press.
 */
namespace TradingJournal.App.Licensing.Email;

/// <summary>The conclusion a status shows; <see cref="None"/> until a step concludes anything.</summary>
internal enum EmailOutcome
{
    None,
    NotYet,
    NoAnswer,
    ServerBusy,
    Cancelled,
    NotCancelled,
    ExpiredActivation,
    ExpiredAuthorization,
    NoLongerValid,
    Superseded,
    Confirmed,
    KeyNeeded,
    KeyNotAccepted,
    Revoked,
    Unavailable,
}

/// <summary>The buttons of the e-mail confirmation windows.</summary>
internal interface IEmailConfirmationActions
{
    Task SendAgainAsync();

    Task CheckConfirmedAsync();

    Task CancelAsync();

    Task SendLetterAsync();
}
