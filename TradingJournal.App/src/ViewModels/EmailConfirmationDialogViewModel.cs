/*
 * Drives the e-mail confirmation dialog from one EmailConfirmationStatus snapshot. Every visible
 * line, flag and button state is a computed property read from _status, so nothing is cached and a
 * new snapshot passed to Update re-derives them all. The buttons only forward to
 * IEmailConfirmationActions or raise CloseRequested, and the view model never changes the status
 * itself. A one-second DispatcherTimer re-raises just the pause-related properties, so the resend
 * countdown ticks between snapshots. The countdown runs from the server time in the snapshot plus
 * a monotonic elapsed-milliseconds source, not from the local wall clock.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing.Email;
using TradingJournal.App.Resources;
using static TradingJournal.App.Views.ExternalLink;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.ViewModels;
//
// The e-mail-confirmation dialog (docs/email-confirmation-flow.md): the mail outside, and the
// uncertainty that never ends. The window below is a freeze frame of the wait; it speaks after
// the window already answered, acts on nothing but its own buttons, and never discharges the
// licence. The window shows only text — no key, no token, no hashkey, no address outside the
// working address.
//
public sealed partial class EmailConfirmationDialogViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Receives the resend, status-check and cancel requests; the commands pass them through and do
    /// not look at any result.
    /// </summary>
    private readonly IEmailConfirmationActions _actions;
    /// <summary>
    /// Called every time AccessText is read, so the access line shows the trial state at the moment
    /// of the binding refresh, not when the snapshot arrived.
    /// </summary>
    private readonly Func<bool> _trialRunning;
    /// <summary>
    /// A millisecond counter on the same scale as ServerTimeAtMs; only the difference between the
    /// two is used, so its zero point does not matter.
    /// </summary>
    private readonly Func<long> _monotonic;

    /// <summary>
    /// Created by FollowPause on the first pause and reused afterwards; null means no pause has
    /// started yet or the dialog was disposed.
    /// </summary>
    private DispatcherTimer? _countdown;

    private EmailConfirmationStatus _status;

    internal EmailConfirmationDialogViewModel(
        EmailConfirmationStatus status,
        IEmailConfirmationActions actions,
        Func<bool> trialRunning,
        Func<long> monotonic)
    {
        _status = status;
        _actions = actions;
        _trialRunning = trialRunning;
        _monotonic = monotonic;

        // Runs last because PauseSeconds reads both _status and _monotonic; a snapshot that
        // arrives already in a pause starts the countdown at once.
        FollowPause();
    }

    internal void Update(EmailConfirmationStatus status)
    {
        _status = status;

        // An empty property name tells bindings that every property changed, which is needed
        // because all display properties derive from _status.
        OnPropertyChanged(string.Empty);
        // A new snapshot can start, extend or end the pause, so the timer is brought back in line
        // after every update.
        FollowPause();
    }

    public string Title => Strings.EmailConfirmationTitle;

    //
    // Why the word is needed — the sentence in front of the mail note. The window was opened by
    // the licence process (StartFromSeedAsync / StartForReauthorizationAsync, or blockade.app),
    // so the reason is already known here: the confirmation is not a question about the device
    // alone but permission to discharge the licence first. The sentence shows until the wait
    // ends; the OUTCOME line then carries the finished state on its own.
    //
    public string? ReasonText =>
        _status is { Origin: EmailBlockOrigin.Activation, Mode: EmailProcedureMode.FullSlots }
            ? Strings.EmailReasonReplacement
            : _status is { Origin: EmailBlockOrigin.Activation }
                ? Strings.EmailReasonNewDevice
                : Strings.EmailReasonAuthorization;

    public bool HasReasonText => !Finished;

    /// <summary>
    /// Either the snapshot flag or an Unavailable outcome is enough; both hide the mail, expiry and
    /// action lines.
    /// </summary>
    private bool Unavailable => _status.EmailUnavailable || _status.Outcome is EmailOutcome.Unavailable;

    //
    // The wait ended with an outcome of its own — Confirmed or Revoked. The window is rebuilt
    // from then on: the countdown, the request buttons and the mail line are all procedure
    // machinery of a procedure that no longer poses a question.
    //
    private bool Finished => _status.Outcome is EmailOutcome.Confirmed or EmailOutcome.Revoked;

    //
    // The mail sentence (email-confirmation-flow.md §5.4) — only while the procedure is still
    // live. Null when the line must not be shown.
    //
    //   email unavailable    → null (conclusion below)
    //   not sent/queued/sending/sent/failed/unknown → a sentence of its own
    //   once closed / done   → null, nothing
    //
    public string? MailText
    {
        get
        {
            if (Unavailable || Finished || !_status.HasLiveProcedure) return null;

            // Example: MailState Accepted with DisplayAddress null fills the sentence with the generic
            // owner-address wording instead of an address.
            var address = _status.DisplayAddress ?? Strings.EmailOwnerAddress;
            // NotQueued, Queued and Sending share one sentence; a state not listed here yields null
            // and hides the line.
            return _status.MailState switch
            {
                EmailMailState.NotQueued
                    or EmailMailState.Queued
                    or EmailMailState.Sending => Strings.Format(Strings.EmailMailQueued, address),
                EmailMailState.Accepted => Strings.Format(Strings.EmailMailSent, address),
                EmailMailState.Failed => Strings.Format(Strings.EmailMailFailed, address),
                EmailMailState.Unknown => Strings.Format(Strings.EmailMailUnknown, address),
                _ => null,
            };
        }
    }

    public bool HasMailText => MailText is not null;

    //
    // The line about checking the spam folder (email-confirmation-flow.md §5.4): shown together
    // with the mail sentence, never alone. On "failed" the mail will never come; on "unknown"
    // there is no mail at all — the line must not imply either.
    //
    public bool ShowsSpamHint => HasMailText && _status.MailState is
        EmailMailState.Queued or EmailMailState.Sending or EmailMailState.Accepted;

    public string SpamText => Strings.EmailSpamHint;

    //
    // The expiry line (docs/email-confirmation-flow.md §5.6) — status, next to the mail note,
    // because that is where it was watched from. No autonomous conclusion: at expiry the
    // window changes nothing; only the next poll names the state, and the wording arrives with
    // that poll. Stops with the end of a procedure — once closed, only what the answer says.
    //
    public string? ExpiryText
    {
        get
        {
            // Any of these turns the line off, including a live procedure that carries no
            // ExpiresAt.
            if (Unavailable || Finished || !_status.HasLiveProcedure || _status.ExpiresAt is not { } expiresAt)
                return null;

            return Strings.Format(Strings.EmailLinkValidUntil, TimeText(expiresAt));
        }
    }

    public bool HasExpiryText => ExpiryText is not null;

    //
    // PAUSE line (docs/email-confirmation-flow.md §5.8): a pause is not an expiry and stays
    // visibly different — the countdown says what the pause costs.
    //
    public string? PauseText
    {
        get
        {
            // Read once so that the test and the text use the same value; two reads could fall on
            // either side of a second boundary.
            var seconds = PauseSeconds;
            return seconds > 0
                ? Strings.Format(Strings.EmailResendIn, seconds.ToString(System.Globalization.CultureInfo.CurrentCulture))
                : null;
        }
    }

    public bool HasPauseText => PauseText is not null;

    //
    // OUTCOME line (docs/email-confirmation-flow.md §5.6 / §5.7) — one statement per outcome;
    // a state without a line of its own shows nothing here.
    //
    public string? OutcomeText
    {
        get
        {
            // Outcomes not listed fall to the last arm, which still shows the unavailable message
            // when only the snapshot flag says so.
            return _status.Outcome switch
            {
                // The trip of the wait carried no conclusion of its own.
                EmailOutcome.NotYet => Strings.EmailNotConfirmedYet,
                EmailOutcome.NoAnswer => Strings.EmailNoConnection,

                EmailOutcome.ServerBusy => Strings.EmailServerBusy,

                // CANCEL's answer. Cancelled names the outcome and leaves state, access and
                // plan untouched (§7).
                EmailOutcome.Cancelled => Strings.EmailCancelled,
                EmailOutcome.NotCancelled => Strings.Format(Strings.EmailNotCancelled, _status.ExpiresAt is { } expiresAt ? TimeText(expiresAt) : string.Empty),

                // Server-side expiry: two facts, two names.
                EmailOutcome.ExpiredActivation => Strings.EmailExpiredActivation,
                EmailOutcome.ExpiredAuthorization => Strings.EmailExpiredAuthorization,

                // The procedure is gone (cancelled on the server or already concluded) — names
                // the outcome, decides nothing.
                EmailOutcome.NoLongerValid => Strings.EmailNoLongerValid,

                EmailOutcome.Confirmed => Strings.EmailConfirmed,

                EmailOutcome.KeyNotAccepted => Strings.EmailKeyNotAccepted,

                EmailOutcome.KeyNeeded => Strings.EmailKeyNeeded,

                EmailOutcome.Revoked => Strings.MessageLicenceRevoked,
                EmailOutcome.Unavailable => Strings.MessageEmailConfirmationUnavailable,

                _ => Unavailable ? Strings.MessageEmailConfirmationUnavailable : null,
            };
        }
    }

    public bool HasOutcomeText => OutcomeText is not null;

    //
    // The support path (docs/email-confirmation-flow.md §5.7): the support address is named
    // only when revoked.
    //
    public bool NamesSupport => _status.Outcome == EmailOutcome.Revoked;

    public string SupportAddress => "support@vendor.example";

    //
    // ACCESS line (§5.7) — only once the wait itself has ended. Whether the trial may still run
    // is the current-state question the window asks itself AFTER the answer.
    //
    public string? AccessText
    {
        get
        {
            // Example: a Confirmed or Revoked outcome, or an Unavailable outcome, gives no access
            // line, while an authorization window without a live procedure still gets one.
            if (!Waited) return null;

            return _trialRunning()
                ? Strings.EmailAccessTrial
                : Strings.EmailAccessReadOnly;
        }
    }

    // The original question per state (§5.7): confirmed, revoked and unavailable end outside
    // the access question — the plan decides (or already has) for them.
    private bool Waited => !Finished && _status.Outcome is not EmailOutcome.Unavailable
        && (_status.HasLiveProcedure || _status.Outcome is EmailOutcome.ExpiredActivation
            || _status.Origin is EmailBlockOrigin.Authorization);

    public bool HasAccessText => AccessText is not null;

    //
    // Actions: sendable while a live procedure exists, or for an authorization window whose
    // link has expired.
    //
    public bool ShowsSendAgain => !Unavailable && !Finished && (_status.HasLiveProcedure
        || (_status.Origin == EmailBlockOrigin.Authorization && _status.Outcome == EmailOutcome.ExpiredAuthorization));

    /// <summary>
    /// The button stays visible during a pause but is disabled until PauseSeconds reaches zero; the
    /// timer tick re-raises this property, so the button enables without a new snapshot.
    /// </summary>
    public bool CanSendAgain => ShowsSendAgain && !_status.Busy && PauseSeconds <= 0;

    //
    // The manual status request (§2.3/§5.8): shown only while the procedure is live and
    // answerable.
    //
    public bool ShowsRequestConfirmed => !Unavailable && !Finished && _status.HasLiveProcedure;

    //
    // CANCEL (§5.8): reachable exactly where the status request is.
    //
    public bool ShowsCancel => ShowsRequestConfirmed;

    //
    // A background wait suspends neither the window nor the request — here only the visual
    // dimming while busy.
    //
    public bool CanAct => !_status.Busy;

    // Labels are localized strings (Resources/Strings.resx) — §5/§8 of
    // docs/email-confirmation-flow.md.
    public string SendAgainLabel => Strings.ActionEmailSendAgain;
    public string RequestConfirmedLabel => Strings.ActionEmailRequestConfirmed;
    public string CancelLabel => Strings.ActionEmailCancel;
    public string CloseLabel => Strings.ActionEmailCloseWindow;
    public string NoAccessLabel => Strings.ActionEmailNoAccess;

    /// <summary>
    /// The toolkit generates SendAgainCommand from this method as an async command that awaits the
    /// returned task; the other two request commands work the same way.
    /// </summary>
    [RelayCommand]
    private Task SendAgain() => _actions?.SendAgainAsync() ?? Task.CompletedTask;

    [RelayCommand]
    private Task RequestConfirmed() => _actions?.CheckConfirmedAsync() ?? Task.CompletedTask;

    [RelayCommand]
    private Task Cancel() => _actions?.CancelAsync() ?? Task.CompletedTask;

    // The close path is always there (§5.1)
    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenNoAccess()
    {
        // docs/email-confirmation-flow.md §5.7: a mailto link to support — no account in
        // the app; the service is reachable by e-mail. A launch problem is the support path's
        // normal case — the address stays on the line (COPY), nothing breaks.
        try { Launcher.Invoke("mailto:support@vendor.example"); }
        catch (Exception) { }
    }

    /// <summary>
    /// Raised only by the Close command; the view model closes nothing itself, so a subscriber has
    /// to act on it.
    /// </summary>
    public event EventHandler? CloseRequested;

    public void Dispose()
    {
        // Stopping ends the ticks; clearing the field means a later Update would build a fresh
        // timer with a fresh handler.
        _countdown?.Stop();
        _countdown = null;
    }

    // ------------------------------------------------------------ timing

    //
    // The pause counts down on ServerTime + monotonic elapsed (§5.8) — the local clock does not
    // set the countdown; the server rhythm does. Null origin/anchor = no pause.
    //
    private int PauseSeconds
    {
        get
        {
            // No pause unless the procedure is live and the snapshot has both a next-send time and
            // a server time.
            if (_status is not { HasLiveProcedure: true, NextSendAt: { } nextSendAt, ServerTime: { } serverTime })
                return 0;

            // Example: ServerTime 12:00:00, ServerTimeAtMs 1000 and a monotonic reading of 31500
            // give an estimated server time of 12:00:30.5.
            var now = serverTime + TimeSpan.FromMilliseconds(_monotonic() - _status.ServerTimeAtMs);
            var remaining = nextSendAt - now;
            // Continuing the example, NextSendAt 12:01:00 leaves 29.5 s, shown as 30; rounding up
            // keeps the label from reading 0 while the pause still holds, and 0 comes back only
            // once the remaining time is zero or negative.
            return remaining > TimeSpan.Zero ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
        }
    }

    private void FollowPause()
    {
        // Stops the timer but keeps it, so the next pause can reuse it.
        if (PauseSeconds <= 0)
        {
            _countdown?.Stop();
            return;
        }

        if (_countdown is not null)
        {
            // The existing timer already has its one Tick handler, so restarting it avoids
            // attaching a second one.
            _countdown.Start();
            return;
        }

        // DispatcherTimer ticks on the UI thread, so the property notifications below reach the
        // bindings on that thread.
        _countdown = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) =>
        {
            // Only the clock-dependent properties are raised each second; everything else changes
            // only through Update.
            OnPropertyChanged(nameof(PauseText));
            OnPropertyChanged(nameof(HasPauseText));
            OnPropertyChanged(nameof(CanSendAgain));

            // The tick that first sees the pause at zero has already raised CanSendAgain with its
            // enabled value, then stops the timer.
            if (PauseSeconds <= 0) _countdown?.Stop();
        };
        _countdown.Start();
    }

    internal static string TimeText(DateTimeOffset utc)
    {
        var local = utc.ToLocalTime();
        var offset = local.Offset;
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        // Example: 10:30 UTC on a machine at UTC-5 gives "05:30 (UTC-05:00)"; Duration drops the
        // offset's sign for the hh:mm format, so the sign is chosen on its own, and a zero offset
        // prints plus.
        return $"{local:HH:mm} (UTC{sign}{offset.Duration():hh\\:mm})";
    }
}
