/*
 * Backs the key-entry window: it holds the typed key, runs one activation request and turns the
 * result into a status sentence, a saved licence, or a hand-off to another window. Three flags,
 * IsBusy, KeyPresented and IsActivated, together decide whether the field can be edited, whether
 * it shows the key or its mask, and which buttons appear, so every property derived from them is
 * re-raised when they change. In canonical mode each change to Key is rewritten into grouped
 * upper-case hex before anything reads it. Outcomes handled outside the window (email, device
 * confirmation) close it through CloseWithoutSentence after the data they need has been taken from
 * Key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// The window the Activate button opens to take the key and report how activation came out.
/// </summary>
/// <remarks>
/// The work of telling the service about the key is handed to an
/// <see cref="TradingJournal.App.Licensing.ILicenseActivation"/> object made elsewhere, so a test can watch what is
/// asked without making a real request.
/// </remarks>
internal sealed partial class LicenseKeyDialogViewModel : ObservableObject
{
    /// <summary>
    /// Null only in the instance built by Unavailable; IsActivationAvailable and therefore
    /// IsEditable and CanActivate all depend on it, and Activate returns at once without it.
    /// </summary>
    private readonly TradingJournal.App.Licensing.ILicenseActivation? _activation;
    private readonly IEmailProcedurePoint _emailProcedure = NoEmailProcedure.Instance;
    /// <summary>
    /// Set only by the first constructor, so in canonical mode a recognised licence is never saved
    /// from here, and a rejected key is cleared instead.
    /// </summary>
    private readonly Action<LicenseState>? _save;
    /// <summary>
    /// Read only when building the saved LicenseState, to stamp when activation succeeded.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Passed on unchanged to the device confirmation window when the service asks for one.
    /// </summary>
    private readonly IDeviceConfirmationResend? _resend;
    /// <summary>Whether the field takes the canonical key's shape, so what is sent is what the service checks.</summary>
    private readonly bool _canonicalKey;

    /// <summary>
    /// Every edit re-evaluates whether ActivateCommand may run and refreshes DisplayKey, so the
    /// button enables as soon as the field holds non-blank text.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand)), NotifyPropertyChangedFor(nameof(DisplayKey))]
    private string _key = string.Empty;

    [ObservableProperty] private string? _status;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NamesSupport))] private string? _supportAddress;
    /// <summary>
    /// Turning busy on disables editing and the command; turning it off in Activate's finally block
    /// re-enables them without any explicit refresh.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand)), NotifyPropertyChangedFor(nameof(IsEditable)),
        NotifyPropertyChangedFor(nameof(DisplayKey))] private bool _isBusy;
    /// <summary>
    /// IsActivated drives most derived state: the Close/Cancel label, the restart button, hiding
    /// Activate and Edit key, and locking the field.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand)), NotifyPropertyChangedFor(nameof(IsEditable)),
        NotifyPropertyChangedFor(nameof(CloseLabel)), NotifyPropertyChangedFor(nameof(DisplayKey)), NotifyPropertyChangedFor(nameof(ShowsRestart)),
        NotifyPropertyChangedFor(nameof(ShowsActivate)), NotifyPropertyChangedFor(nameof(ShowsEditKey))] private bool _isActivated;
    /// <summary>
    /// KeyPresented is set only in canonical mode and masks the field until EditKey or an
    /// unrecognised-key result clears it.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand)), NotifyPropertyChangedFor(nameof(IsEditable)),
        NotifyPropertyChangedFor(nameof(DisplayKey)), NotifyPropertyChangedFor(nameof(ShowsActivate)),
        NotifyPropertyChangedFor(nameof(ShowsEditKey))] private bool _keyPresented;

    /// <summary>The field as it is asked — five groups of eight, separated by hyphens.</summary>
    internal const string KeyTemplate = "XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX";

    /// <summary>For activation that saves the recognised licence itself, with the key taken as typed.</summary>
    public LicenseKeyDialogViewModel(TradingJournal.App.Licensing.ILicenseActivation activation, Action<LicenseState> save,
        Func<DateTimeOffset>? clock = null)
    {
        _activation = activation;
        _save = save;
        // Without an injected clock, UTC now is used; tests can pass a fixed one to make the saved
        // timestamp predictable.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>For activation that takes the key in its canonical form.</summary>
    public LicenseKeyDialogViewModel(TradingJournal.App.Licensing.ILicenseActivation activation,
        IEmailProcedurePoint? emailProcedure = null, IDeviceConfirmationResend? resend = null)
    {
        _activation = activation;
        _clock = () => DateTimeOffset.UtcNow;
        _emailProcedure = emailProcedure ?? NoEmailProcedure.Instance;
        _resend = resend;
        // Only this constructor turns on canonical mode, which reshapes the key, shows the mask
        // and placeholder, and hides the restart button.
        _canonicalKey = true;
    }

    /// <summary>
    /// Leaves _activation null, so the window can only show the unavailable prompt and close.
    /// </summary>
    private LicenseKeyDialogViewModel()
    {
        _clock = () => DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Builds the window for the given configuration, or the unavailable window where there is no configuration.
    /// </summary>
    public static LicenseKeyDialogViewModel ForConfiguration(LicensingConfiguration? configuration,
        Func<LicensingConfiguration, TradingJournal.App.Licensing.ILicenseActivation> activation,
        IEmailProcedurePoint? emailProcedure = null)
    {
        // Checked before the configuration, so a missing factory throws even when the unavailable
        // window would otherwise be returned.
        ArgumentNullException.ThrowIfNull(activation);
        if (configuration is null)
        {
            return Unavailable();
        }

        var contact = activation(configuration);
        // The same object also serves as the resend channel when it implements
        // IDeviceConfirmationResend; otherwise resend stays null.
        return new LicenseKeyDialogViewModel(contact, emailProcedure, contact as IDeviceConfirmationResend);
    }

    /// <summary>
    /// The window where activation cannot be asked at all.
    /// </summary>
    public static LicenseKeyDialogViewModel Unavailable()
    {
        return new LicenseKeyDialogViewModel();
    }

    /// <summary>The window's name.</summary>
    public string Title => Strings.DialogTitleEnterKey;

    /// <summary>
    /// Asks for the key where activation can be asked; otherwise says that activation is unavailable.
    /// </summary>
    public string Prompt => IsActivationAvailable ? Strings.MessageEnterKey : Strings.MessageActivationUnavailable;

    /// <summary>
    /// What the field shows — the key itself while it can be edited, and the masked key once it has been taken
    /// to the service.
    /// </summary>
    /// <remarks>
    /// The field keeps the canonical text — groups of eight, capitals — whatever is pasted or typed into it.
    /// </remarks>
    public string DisplayKey
    {
        // The mask applies only in canonical mode and from the moment the request starts; the
        // legacy form always shows the raw key.
        get => _canonicalKey && (IsBusy || IsActivated || KeyPresented) ? MaskKey(Key) : Key;
        set
        {
            // Writes from the view are ignored while the key is locked, so a late binding update
            // cannot change the key being sent.
            if (IsEditable)
            {
                Key = value ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// The field's placeholder — only where the canonical form applies.
    /// </summary>
    public string? KeyPlaceholder => _canonicalKey ? KeyTemplate : null;

    /// <summary>The activate button's label.</summary>
    public string ActivateLabel => Strings.ActionActivate;

    /// <summary>
    /// The restart button's label.
    /// </summary>
    public string RestartLabel => Strings.ActionRestart;

    /// <summary>
    /// Whether the window offers a restart — once a licence is recognised outside the canonical key form.
    /// </summary>
    public bool ShowsRestart => IsActivated && !_canonicalKey;

    /// <summary>The closing button's label — Close once a licence is recognised, Cancel before.</summary>
    public string CloseLabel => IsActivated ? Strings.ActionClose : Strings.ActionCancel;

    /// <summary>Whether activation can be asked at all.</summary>
    public bool IsActivationAvailable => _activation is not null;

    /// <summary>
    /// Whether the key may still be changed — not while busy, once activated, or once the key has been taken to the service.
    /// </summary>
    public bool IsEditable => IsActivationAvailable && !IsBusy && !IsActivated && !KeyPresented;

    /// <summary>Whether activating is what is offered.</summary>
    public bool ShowsActivate => !IsActivated && !ShowsEditKey;

    /// <summary>The way back to the field once a key has been taken to the service.</summary>
    public bool ShowsEditKey => KeyPresented && !IsActivated;

    /// <summary>The edit key button's label.</summary>
    public string EditKeyLabel => Strings.ActionEnterKey;

    /// <summary>Whether there is a support address to name.</summary>
    public bool NamesSupport => SupportAddress is not null;

    /// <summary>
    /// Raised when the window should close.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised when a restart is asked for.</summary>
    public event EventHandler? RestartRequested;

    /// <summary>The device confirmation the service asked for, or null while there is nothing to confirm.</summary>
    public DeviceConfirmationDialogViewModel? DeviceConfirmation { get; private set; }

    /// <summary>
    /// Requires a non-blank key as well as an editable field; both inputs notify ActivateCommand
    /// when they change.
    /// </summary>
    private bool CanActivate() => IsEditable && !string.IsNullOrWhiteSpace(Key);

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task Activate()
    {
        var activation = _activation;
        if (activation is null)
        {
            return;
        }

        // Busy and presented are set before any await so the field locks and masks immediately,
        // and a second click cannot start another request.
        IsBusy = true;
        if (_canonicalKey)
        {
            KeyPresented = true;
        }

        Status = Strings.StatusActivating;
        SupportAddress = null;
        try
        {
            // If the email procedure takes the key, no request is sent and the window closes
            // silently.
            if (_emailProcedure.TryHandleKey(Key)) { CloseWithoutSentence(); return; }

            var result = await activation.ActivateAsync(Key, CancellationToken.None);
            if (result.Outcome is ActivationOutcome.EmailRequired)
            {
                // Key is copied first because CloseWithoutSentence clears it before the email
                // procedure is told which key needs an email.
                var key = Key;
                CloseWithoutSentence();
                if (result.EmailCase is { } which)
                {
                    _emailProcedure.OnActivationEmailRequired(key, which);
                }

                return;
            }

            if (result.Outcome is ActivationOutcome.DeviceConfirmationRequired &&
                result.DeviceConfirmation is { } confirmation)
            {
                // The confirmation window is built while Key still holds the key;
                // CloseWithoutSentence clears it on the next line.
                DeviceConfirmation = new DeviceConfirmationDialogViewModel(activation, Key, confirmation, _resend, null);
                CloseWithoutSentence();
                return;
            }

            if (result.Outcome is ActivationOutcome.NeedsSupport)
            {
                SupportAddress = "support@vendor.example";
            }

            // Saving happens only through the first constructor's callback; in both modes
            // IsActivated then locks the field and switches the buttons.
            if (result.IsActivated)
            {
                _save?.Invoke(LicenseState.From(_clock(), result.LicensedTo, result.Email, result.ActivationCode));
                IsActivated = true;
            }
            else if (_save is null && result.Outcome == ActivationOutcome.KeyNotRecognised)
            {
                // A key the service does not recognise is cleared and the field is offered again.
                Key = string.Empty;
                KeyPresented = false;
            }

            // Reached for every outcome not handed off above, so the status always ends as the
            // result's sentence, even after support or clearing steps.
            Status = Sentence(result);
        }
        catch (Exception)
        {
            // Any failure of the request, including one thrown by the save callback, reads as a
            // connection problem rather than escaping the command.
            Status = Strings.MessageActivationNoConnection;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The shape the field keeps — five hyphen-separated groups of eight hex digits, capitals — whatever was
    /// pasted into it.</summary>
    internal static string CanonicalKey(string? value)
    {
        // Null and empty both yield an empty key, which CanActivate treats as nothing to send.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var digits = new System.Text.StringBuilder(40);
        foreach (var raw in value)
        {
            var upper = char.ToUpperInvariant(raw);
            // Only hex digits survive; hyphens, spaces and other letters are dropped. For example
            // "ab-12 zz" becomes "AB12".
            if (upper is >= 'A' and <= 'F' or >= '0' and <= '9')
            {
                // Input beyond forty digits is discarded, so a pasted key with trailing text still
                // fits the template.
                if (digits.Length == 40)
                {
                    break;
                }

                digits.Append(upper);
            }
        }

        // Capacity 44 is forty digits plus four hyphens, the full template length.
        var grouped = new System.Text.StringBuilder(44);
        for (var i = 0; i < digits.Length; i++)
        {
            // A hyphen goes before every eighth digit after the first, so ten digits "0123456789"
            // become "01234567-89"; no hyphen is added at the end.
            if (i > 0 && i % 8 == 0)
            {
                grouped.Append('-');
            }

            grouped.Append(digits[i]);
        }

        return grouped.ToString();
    }

    /// <summary>What the field shows once the key is taken: the first group and the last four characters, the middle
    /// masked.</summary>
    internal static string MaskKey(string key) =>
        key.Length == 44
            ? key[..9] + "••••••••-••••••••-••••••••-••••" + key[^4..]
            : new string('•', key.Length);

    /// <summary>
    /// Runs after every assignment to Key, including the one below, which is why the rewrite must
    /// be stable.
    /// </summary>
    partial void OnKeyChanged(string value)
    {
        if (!_canonicalKey)
        {
            return;
        }

        var canonical = CanonicalKey(value);
        // Assigning the canonical value calls this method again, but CanonicalKey of an already
        // canonical key returns it unchanged, so the second pass stops here.
        if (!string.Equals(canonical, value, StringComparison.Ordinal))
        {
            Key = canonical;
        }
    }

    [RelayCommand]
    private void EditKey()
    {
        // Once busy or activated the key stays locked, so this command does nothing then.
        if (IsBusy || IsActivated)
        {
            return;
        }

        // The key in the field is kept, so it can be corrected rather than typed again.
        KeyPresented = false;
    }

    [RelayCommand]
    private void Restart() => RestartRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Closes the window without saying anything, for the outcomes that are reported elsewhere.</summary>
    private void CloseWithoutSentence()
    {
        // Clearing the key also drops what DisplayKey would show; in canonical mode the empty
        // string passes through OnKeyChanged unchanged.
        Key = string.Empty;
        Status = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The sentence the activation result reads as.
    /// </summary>
    internal static string Sentence(TradingJournal.App.Licensing.ActivationResult result) => result.Outcome switch
    {
        ActivationOutcome.Activated => Strings.MessageActivated,
        ActivationOutcome.KeyNotRecognised => Strings.MessageKeyNotRecognised,
        ActivationOutcome.LimitReached => Strings.MessageKeyLimitReached + " support@vendor.example",
        ActivationOutcome.Revoked => Strings.MessageKeyRevoked,
        ActivationOutcome.Incomplete => Strings.MessageActivationIncomplete,
        ActivationOutcome.NeedsSupport => Strings.MessageActivationNeedsSupport,
        ActivationOutcome.TemporarilyUnavailable => Strings.MessageActivationTemporarilyUnavailable,
        ActivationOutcome.InstallationIncomplete => string.Format(Strings.MessageInstallationIncomplete, AppInfo.ProductName),
        _ => Strings.MessageActivationNoConnection
    };
}
