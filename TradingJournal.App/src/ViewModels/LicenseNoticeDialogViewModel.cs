/*
 * Describes a licensing notice window that only reports what was found, with no key entry or
 * activation. Each static factory fixes the message and whether support is named, a trial sentence
 * appears and the do-not-show-again choice is offered; these stay read-only afterwards. The view
 * reads them, binds the check box to DoNotShowAgain, and the Close command only raises
 * CloseRequested, leaving the caller to read the choice and set Acknowledged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// A notice about the programme's own licensing state, shown when a licence reading found other than a live licence.
/// </summary>
/// <remarks>
/// Deliberately not <see cref="LicenseKeyDialogViewModel"/> under another name: that one takes a key and asks for
/// activation, while this one only says what was found.
/// </remarks>
public sealed partial class LicenseNoticeDialogViewModel : ObservableObject
{
    /// <summary>
    /// Private, so only the four factories decide which combinations exist; for example Revoked
    /// names support and offers do-not-show-again, while Unreadable names support but never offers
    /// it.
    /// </summary>
    private LicenseNoticeDialogViewModel(string message, bool namesSupport, bool trialRuns, bool offersDoNotShowAgain)
    {
        Message = message;
        // NamesSupport is derived from this, so the view shows the support line exactly when the
        // factory asked for it.
        SupportAddress = namesSupport ? "support@vendor.example" : null;
        // Null when no trial runs, which turns HasTrialSentence off rather than showing an empty
        // line.
        TrialSentence = trialRuns ? Strings.MessageTrialStillFull : null;
        // Fixed here, while DoNotShowAgain itself stays false until the user ticks the box.
        OffersDoNotShowAgain = offersDoNotShowAgain;
    }

    /// <summary>The licence has been revoked.</summary>
    public static LicenseNoticeDialogViewModel Revoked(bool trialRuns) =>
        new(Strings.MessageLicenceRevoked, namesSupport: true, trialRuns, offersDoNotShowAgain: true);

    /// <summary>No activation has been recognised.</summary>
    public static LicenseNoticeDialogViewModel ActivationAbsent(bool trialRuns) =>
        new(Strings.MessageActivationAbsent, namesSupport: false, trialRuns, offersDoNotShowAgain: false);

    /// <summary>The licence record could not be read or trusted.</summary>
    public static LicenseNoticeDialogViewModel Unreadable() =>
        new(Strings.MessageLicenceUnreadable, namesSupport: true, trialRuns: false, offersDoNotShowAgain: false);

    /// <summary>The installation is incomplete; re-entering a key cannot fix it.</summary>
    public static LicenseNoticeDialogViewModel InstallationIncomplete() =>
        new(Strings.Format(Strings.MessageInstallationIncomplete, AppInfo.ProductName), namesSupport: false,
            trialRuns: false, offersDoNotShowAgain: false);

    /// <summary>The window's title — always the programme's own name.</summary>
    public string Title => AppInfo.ProductName;

    /// <summary>What has happened, in the programme's terms.</summary>
    public string Message { get; }

    /// <summary>Shown only where support is who to ask.</summary>
    public string? SupportAddress { get; }

    /// <summary>Whether there is an address to name.</summary>
    public bool NamesSupport => SupportAddress is not null;

    /// <summary>Says that a trial still runs after this window, where it does.</summary>
    public string? TrialSentence { get; }

    /// <summary>Whether <see cref="TrialSentence"/> is shown at all.</summary>
    public bool HasTrialSentence => TrialSentence is not null;

    /// <summary>Whether the choice not to show this notice again is offered.</summary>
    public bool OffersDoNotShowAgain { get; }

    /// <summary>The check box's label.</summary>
    public string DoNotShowAgainLabel => Strings.ActionDoNotShowWindowAgain;

    /// <summary>The closing button's label.</summary>
    public string CloseLabel => Strings.ActionClose;

    /// <summary>
    /// Set by the caller once the notice has been taken through to its close.
    /// </summary>
    public bool Acknowledged { get; set; }

    /// <summary>
    /// The user's choice not to show this notice again.
    /// </summary>
    [ObservableProperty]
    private bool _doNotShowAgain;

    /// <summary>
    /// Raised when the window should close.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Only raises the event; the window closing, reading DoNotShowAgain and setting Acknowledged
    /// are left to whoever handles it.
    /// </summary>
    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
