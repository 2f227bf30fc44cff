/*
 * Holds what a rejected confirmation or activation mail dialog shows: a title and optional blocks
 * for the cause, the mail, a spam hint, expiry, a pause, the outcome and access, plus the resend,
 * request-confirmed, cancel, no-access and close actions. Only the support address and close
 * command come from the constructor. Every other value is set through private setters that raise
 * change notifications only on a real change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Refus d'un mail de confirmation/activation : la cause, la suite et les actions possibles.
/// Chaque bloc est optionnel et s'affiche selon son indicateur.
/// </summary>
public partial class EmailConfirmationDialogViewModel : ObservableObject
{
    public EmailConfirmationDialogViewModel(string supportAddress)
    {
        SupportAddress = supportAddress;
        // A null or empty support address leaves NamesSupport false, so any line naming support
        // can be hidden rather than shown with no address.
        NamesSupport = !string.IsNullOrEmpty(supportAddress);
        // RaiseClosed is called only when the command runs, and with no CanExecute predicate the
        // command is always executable.
        CloseCommand = new RelayCommand(() => RaiseClosed());
    }

    public string SupportAddress { get; }
    public bool NamesSupport { get; }

    /// <summary>
    /// All text properties begin as empty strings, so no binding ever reads null from them.
    /// </summary>
    private string title = "";
    public string Title { get => title; private set => SetProperty(ref title, value); }
    private string reasonText = "";
    public string ReasonText { get => reasonText; private set => SetProperty(ref reasonText, value); }
    /// <summary>
    /// Visibility flags are stored apart from their text, so setting ReasonText alone does not make
    /// the reason block appear; HasReasonText must be set too.
    /// </summary>
    private bool hasReasonText;
    public bool HasReasonText { get => hasReasonText; private set => SetProperty(ref hasReasonText, value); }
    private string mailText = "";
    public string MailText { get => mailText; private set => SetProperty(ref mailText, value); }
    private bool hasMailText;
    public bool HasMailText { get => hasMailText; private set => SetProperty(ref hasMailText, value); }
    private string spamText = "";
    public string SpamText { get => spamText; private set => SetProperty(ref spamText, value); }
    private bool showsSpamHint;
    public bool ShowsSpamHint { get => showsSpamHint; private set => SetProperty(ref showsSpamHint, value); }
    private string expiryText = "";
    public string ExpiryText { get => expiryText; private set => SetProperty(ref expiryText, value); }
    private bool hasExpiryText;
    public bool HasExpiryText { get => hasExpiryText; private set => SetProperty(ref hasExpiryText, value); }
    private string pauseText = "";
    public string PauseText { get => pauseText; private set => SetProperty(ref pauseText, value); }
    private bool hasPauseText;
    public bool HasPauseText { get => hasPauseText; private set => SetProperty(ref hasPauseText, value); }
    private bool hasOutcomeText;
    public bool HasOutcomeText { get => hasOutcomeText; private set => SetProperty(ref hasOutcomeText, value); }
    private string outcomeText = "";
    public string OutcomeText { get => outcomeText; private set => SetProperty(ref outcomeText, value); }
    private string accessText = "";
    public string AccessText { get => accessText; private set => SetProperty(ref accessText, value); }
    private bool hasAccessText;
    public bool HasAccessText { get => hasAccessText; private set => SetProperty(ref hasAccessText, value); }
    private bool showsRequestConfirmed;
    public bool ShowsRequestConfirmed { get => showsRequestConfirmed; private set => SetProperty(ref showsRequestConfirmed, value); }
    private string sendAgainLabel = "";
    public string SendAgainLabel { get => sendAgainLabel; private set => SetProperty(ref sendAgainLabel, value); }
    /// <summary>
    /// SendAgainCommand, RequestConfirmedCommand and CancelCommand are nullable and replaced only
    /// through their private setters; their labels and Shows flags are separate properties.
    /// </summary>
    public IAsyncRelayCommand? SendAgainCommand { get; private set; }
    private bool showsSendAgain;
    public bool ShowsSendAgain { get => showsSendAgain; private set => SetProperty(ref showsSendAgain, value); }
    /// <summary>
    /// CanSendAgain can disable the resend button while ShowsSendAgain keeps it visible.
    /// </summary>
    private bool canSendAgain;
    public bool CanSendAgain { get => canSendAgain; private set => SetProperty(ref canSendAgain, value); }
    private string requestConfirmedLabel = "";
    public string RequestConfirmedLabel { get => requestConfirmedLabel; private set => SetProperty(ref requestConfirmedLabel, value); }
    public IAsyncRelayCommand? RequestConfirmedCommand { get; private set; }
    /// <summary>
    /// CanAct is the one flag that starts true, so actions bound to it are enabled from the start.
    /// </summary>
    private bool canAct = true;
    public bool CanAct { get => canAct; private set => SetProperty(ref canAct, value); }
    private string cancelLabel = "";
    public string CancelLabel { get => cancelLabel; private set => SetProperty(ref cancelLabel, value); }
    public IAsyncRelayCommand? CancelCommand { get; private set; }
    private bool showsCancel;
    public bool ShowsCancel { get => showsCancel; private set => SetProperty(ref showsCancel, value); }
    private string noAccessLabel = "";
    public string NoAccessLabel { get => noAccessLabel; private set => SetProperty(ref noAccessLabel, value); }
    private bool showsNoAccessLink;
    public bool ShowsNoAccessLink { get => showsNoAccessLink; private set => SetProperty(ref showsNoAccessLink, value); }
    private string closeLabel = "";
    public string CloseLabel { get => closeLabel; private set => SetProperty(ref closeLabel, value); }
    public IRelayCommand CloseCommand { get; }
}
