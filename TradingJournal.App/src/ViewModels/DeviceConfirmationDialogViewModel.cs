/*
 * Backs the dialog that asks the user to confirm a new device by e-mail before the licence
 * activates. The constructor applies the first confirmation, which stores the mail and the resend
 * pace. RequestConfirmed retries activation, and SendAgain asks for a new mail. The resend pause
 * is worked out from the server's clock plus the time elapsed on a local monotonic counter. While
 * a pause runs, a one-second DispatcherTimer raises the pause-related properties again, and
 * Dispose stops that timer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.ViewModels;

internal sealed partial class DeviceConfirmationDialogViewModel : ObservableObject, IDisposable
{
    private readonly ILicenseActivation activation;
    private readonly IDeviceConfirmationResend? resend;
    /// <summary>
    /// Must count milliseconds, because PauseSeconds adds its difference as milliseconds; it
    /// defaults to Environment.TickCount64.
    /// </summary>
    private readonly Func<long> monotonic;
    private readonly string key;
    private DispatcherTimer? countdown;
    private DeviceConfirmationMail? mail;
    private DateTimeOffset? nextSendAt;
    /// <summary>
    /// Together with serverTimeAtMs this anchors the server's clock to a monotonic reading, so the
    /// current server time can be estimated without the local wall clock.
    /// </summary>
    private DateTimeOffset serverTime;
    private long serverTimeAtMs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOutcomeText))]
    private string? _outcomeText;

    [ObservableProperty]
    private bool _namesSupport;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    [NotifyPropertyChangedFor(nameof(CanSendAgain))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsActions))]
    [NotifyPropertyChangedFor(nameof(ShowsSendAgain))]
    [NotifyPropertyChangedFor(nameof(CanSendAgain))]
    [NotifyPropertyChangedFor(nameof(HasMailText))]
    [NotifyPropertyChangedFor(nameof(MailText))]
    [NotifyPropertyChangedFor(nameof(ShowsSpamHint))]
    [NotifyPropertyChangedFor(nameof(HasExpiryText))]
    [NotifyPropertyChangedFor(nameof(ExpiryText))]
    [NotifyPropertyChangedFor(nameof(PauseText))]
    [NotifyPropertyChangedFor(nameof(HasPauseText))]
    [NotifyPropertyChangedFor(nameof(HasReasonText))]
    private bool _isActivated;

    public DeviceConfirmationDialogViewModel(ILicenseActivation activation, string key,
        DeviceConfirmation confirmation, IDeviceConfirmationResend? resend = null, Func<long>? monotonic = null)
    {
        this.activation = activation;
        this.key = key;
        this.resend = resend;
        this.monotonic = monotonic ?? (() => Environment.TickCount64);
        Apply(confirmation);
        // Apply leaves mail null when the confirmation carries no mail; actions are then hidden
        // and only this text explains why.
        if (mail is null)
        {
            OutcomeText = Strings.DeviceEmailUnavailable;
        }
    }

    public event EventHandler? CloseRequested;

    public string Title => Strings.EmailConfirmationTitle;

    public string ReasonText => Strings.EmailReasonNewDevice;

    public bool HasReasonText => !IsActivated;

    public string? MailText
    {
        get
        {
            // Reads the field once into a local, so the null check and the switch see the same
            // mail.
            var mail = this.mail;
            if (mail is null || IsActivated)
            {
                return null;
            }
            return mail.State switch
            {
                EmailMailState.Queued or EmailMailState.Sending => Strings.Format(Strings.DeviceMailQueued, Address(mail)),
                EmailMailState.Accepted => Strings.Format(Strings.DeviceMailSent, Address(mail)),
                EmailMailState.Failed => Strings.Format(Strings.DeviceMailFailed, Address(mail)),
                EmailMailState.Unknown => Strings.Format(Strings.DeviceMailUnknown, Address(mail)),
                _ => null,
            };
        }
    }

    private static string Address(DeviceConfirmationMail mail)
    {
        // Falls back to a generic owner-address text when DisplayAddress returns null.
        return EmailProcedureBlock.DisplayAddress(mail.MaskedEmail) ?? Strings.EmailOwnerAddress;
    }

    public bool HasMailText => MailText is not null;

    public bool ShowsSpamHint
    {
        get
        {
            // The hint appears only for states where a mail may still arrive; Failed and Unknown
            // never show it.
            return HasMailText && mail?.State is EmailMailState.Queued or EmailMailState.Sending or EmailMailState.Accepted;
        }
    }

    public string SpamText => Strings.DeviceSpamHint;

    public string? ExpiryText
    {
        get
        {
            var mail = this.mail;
            if (mail is null || IsActivated)
            {
                return null;
            }
            return Strings.Format(Strings.EmailLinkValidUntil, EmailConfirmationDialogViewModel.TimeText(mail.ExpiresAt));
        }
    }

    public bool HasExpiryText => ExpiryText is not null;

    public string? PauseText
    {
        get
        {
            if (!ShowsSendAgain || PauseSeconds <= 0)
            {
                return null;
            }
            return Strings.Format(Strings.EmailResendIn, PauseSeconds.ToString(CultureInfo.CurrentCulture));
        }
    }

    public bool HasPauseText => PauseText is not null;

    public bool HasOutcomeText => OutcomeText is not null;

    public string SupportAddress => "support@journal-vendor.example";

    public bool ShowsActions => mail is not null && !IsActivated;

    public bool ShowsSendAgain => ShowsActions && resend is not null;

    /// <summary>
    /// Depends on PauseSeconds, which changes with time alone, so the countdown tick must raise
    /// this property itself.
    /// </summary>
    public bool CanSendAgain => ShowsSendAgain && !IsBusy && PauseSeconds <= 0;

    public bool CanAct => !IsBusy;

    public string SendAgainLabel => Strings.ActionEmailSendAgain;

    public string RequestConfirmedLabel => Strings.ActionDeviceConfirmed;

    public string CloseLabel => Strings.ActionEmailCloseWindow;

    public void Dispose()
    {
        // Stopping the timer ends the ticks that would otherwise keep raising property changes on
        // this instance.
        countdown?.Stop();
        countdown = null;
    }

    [RelayCommand]
    private async Task RequestConfirmed()
    {
        // Stops a second activation from starting while one is still awaited.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        // Clears the support flag from an earlier attempt, so only this result decides it.
        NamesSupport = false;
        try
        {
            var result = await activation.ActivateAsync(key);
            switch (result.Outcome)
            {
                case ActivationOutcome.Activated:
                    IsActivated = true;
                    OutcomeText = Strings.EmailConfirmed;
                    break;
                // A fresh confirmation from the server replaces the mail and the pace. Without
                // one, this case does not match and the default branch handles it.
                case ActivationOutcome.DeviceConfirmationRequired
                    when result.DeviceConfirmation is { } confirmation:
                    Apply(confirmation);
                    OutcomeText = mail is null ? Strings.DeviceEmailUnavailable : Strings.DeviceNotConfirmedYet;
                    break;
                default:
                    NamesSupport = result.Outcome == ActivationOutcome.NeedsSupport;
                    OutcomeText = LicenseKeyDialogViewModel.Sentence(result);
                    break;
            }
        }
        catch (Exception)
        {
            // Every exception, whatever its cause, is shown as a connection problem.
            OutcomeText = Strings.DeviceNoConnection;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendAgain()
    {
        // CanSendAgain is false while busy or paused, so a command fired early does nothing.
        if (this.resend is not { } resend || !CanSendAgain)
        {
            return;
        }
        IsBusy = true;
        NamesSupport = false;
        try
        {
            var result = await resend.ResendAsync(key);
            switch (result.Outcome)
            {
                // Needs both the mail and the server time. A Queued result that lacks either falls
                // through to the no-connection text.
                case DeviceResendOutcome.Queued when result.Mail is { } queued
                    && result.ServerTime is { } time:
                    mail = queued;
                    Pace(queued.NextSendAt, time);
                    // Clears any earlier message, because the new mail state is now shown through
                    // MailText.
                    OutcomeText = null;
                    break;
                // The server's next allowed time restarts the local pause, so the countdown
                // matches the server's limit.
                case DeviceResendOutcome.TooSoon when result.NextSendAt is { } next && result.ServerTime is { } now:
                    Pace(next, now);
                    OutcomeText = Strings.Format(Strings.DeviceResendTooSoon, EmailConfirmationDialogViewModel.TimeText(next));
                    break;
                default:
                    OutcomeText = Strings.DeviceNoConnection;
                    break;
            }
        }
        catch (Exception)
        {
            OutcomeText = Strings.DeviceNoConnection;
        }
        finally
        {
            IsBusy = false;
            // Runs on every path, because mail or pace may have changed. It re-raises every
            // binding and starts or stops the countdown.
            Refresh();
        }
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Apply(DeviceConfirmation confirmation)
    {
        mail = confirmation.Mail;
        // A null mail gives a null next-send time, which means there is no pause.
        Pace(confirmation.Mail?.NextSendAt, confirmation.ServerTime);
        Refresh();
    }

    private void Pace(DateTimeOffset? nextSendAt, DateTimeOffset serverTime)
    {
        this.nextSendAt = nextSendAt;
        this.serverTime = serverTime;
        // Taken right after the server time is stored, so the elapsed time is measured from this
        // call.
        serverTimeAtMs = monotonic();
    }

    private void Refresh()
    {
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
        FollowPause();
    }

    private int PauseSeconds
    {
        get
        {
            if (nextSendAt is not { } next)
            {
                return 0;
            }
            // Example: serverTime 12:00:00 recorded at tick 5000, read at tick 8500, gives
            // 12:00:03.5. With next at 12:00:10, 6.5 s remain.
            var now = serverTime + TimeSpan.FromMilliseconds(monotonic() - serverTimeAtMs);
            var remaining = next - now;
            // Rounds up, so 6.5 s shows 7 and 0.2 s shows 1. It never shows 0 while any wait
            // remains, and a past time gives 0.
            return remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
        }
    }

    private void FollowPause()
    {
        if (PauseSeconds <= 0)
        {
            countdown?.Stop();
            return;
        }
        // Reuses the existing timer, so its Tick handler is attached only once.
        if (countdown is not null)
        {
            countdown.Start();
            return;
        }
        countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        countdown.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(PauseText));
            OnPropertyChanged(nameof(HasPauseText));
            OnPropertyChanged(nameof(CanSendAgain));
            // The tick that sees the pause end has already raised CanSendAgain, so the button
            // re-enables before the timer stops.
            if (PauseSeconds <= 0)
            {
                countdown?.Stop();
            }
        };
        countdown.Start();
    }
}
