/*
 * Holds the display state of a device-confirmation dialog as pairs of bindable text and a boolean
 * that decides whether the view shows that block, plus a label, an optional async command and a
 * visibility flag for each action. The constructor fixes the confirmation kind, the support
 * address and the close command. Every other property has a private setter, so only members of
 * this partial class can change it. Each change goes through SetProperty, which raises
 * PropertyChanged only when the new value differs from the stored one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Confirmation d'un appareil : mêmes blocs que <see cref="EmailConfirmationDialogViewModel"/>,
/// avec son propre type (<see cref="Kind"/>).
/// </summary>
public partial class DeviceConfirmationDialogViewModel : ObservableObject
{
    public DeviceConfirmationDialogViewModel(DeviceConfirmationKind kind, string supportAddress)
    {
        Kind = kind;
        SupportAddress = supportAddress;
        // NamesSupport is true for any non-empty address and false for null or an empty string,
        // which lets a view hide the support line rather than show a blank address.
        NamesSupport = !string.IsNullOrEmpty(supportAddress);
        // The lambda defers the RaiseClosed call until the command runs. The command is built
        // without a CanExecute predicate, so it is always enabled.
        CloseCommand = new RelayCommand(() => RaiseClosed());
    }

    public DeviceConfirmationKind Kind { get; }
    public string SupportAddress { get; }
    public bool NamesSupport { get; }

    /// <summary>
    /// Text fields start as empty strings rather than null, so bindings read empty text until a
    /// setter assigns something else.
    /// </summary>
    private string title = "";
    public string Title { get => title; private set => SetProperty(ref title, value); }
    private string reasonText = "";
    public string ReasonText { get => reasonText; private set => SetProperty(ref reasonText, value); }
    /// <summary>
    /// Setting a text never updates its Has or Shows flag, so a block appears only when both its
    /// text and its flag are set.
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
    /// Each action follows the same shape: a label, an async command held in a nullable property
    /// and a flag that shows or hides the button.
    /// </summary>
    public IAsyncRelayCommand? SendAgainCommand { get; private set; }
    private bool showsSendAgain;
    public bool ShowsSendAgain { get => showsSendAgain; private set => SetProperty(ref showsSendAgain, value); }
    /// <summary>
    /// CanSendAgain is separate from ShowsSendAgain, so the resend button can stay visible while
    /// disabled.
    /// </summary>
    private bool canSendAgain;
    public bool CanSendAgain { get => canSendAgain; private set => SetProperty(ref canSendAgain, value); }
    private string requestConfirmedLabel = "";
    public string RequestConfirmedLabel { get => requestConfirmedLabel; private set => SetProperty(ref requestConfirmedLabel, value); }
    public IAsyncRelayCommand? RequestConfirmedCommand { get; private set; }
    /// <summary>
    /// canAct starts true while every other flag defaults to false, so controls bound to CanAct
    /// stay enabled until a setter turns them off.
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
    /// <summary>
    /// CloseCommand is the only command assigned in the constructor and has no setter, so it can
    /// never be replaced.
    /// </summary>
    public IRelayCommand CloseCommand { get; }
}
