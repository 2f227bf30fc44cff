/*
 * Runs the email confirmation procedure for one licensing transaction with the server and passes
 * every step through a single queue. Entry points such as startup, gates, key entry and window
 * buttons only queue work. Each queued step reads the on-disk procedure block and the host record
 * for the same transaction, makes one or more verified server calls, and reads again to confirm
 * the block has not changed. It then writes the next block phase before it publishes a status.
 * Server replies all go through ApplyAsync, which turns each result into a phase change, a
 * committed result, a removed block or a status outcome. Delivery secrets and the entered key are
 * kept only in memory, so after a restart the result has to be collected with the key.
 */
using System.Security.Cryptography;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Email;

/// <summary>
/// Implements the procedure-point and action interfaces over one shared status. Dispose cancels the
/// closing token, which ends queued and waiting work.
/// </summary>
internal sealed class EmailConfirmationCoordinator : IEmailProcedurePoint, IEmailConfirmationActions, IDisposable
{
    /// <summary>
    /// Raised after every status change, outside the lock, on whichever thread made the change.
    /// Handlers receive the snapshot that was stored.
    /// </summary>
    public event Action<EmailConfirmationStatus>? Changed;
    /// <summary>
    /// Raised when the confirmation window should open. It carries Status as read at that moment.
    /// </summary>
    public event Action<EmailConfirmationStatus>? WindowRequested;

    private readonly LicensingTransport _transport;
    private readonly LicensingTrust _trust;
    private readonly IActiveClock _activeClock;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;
    private readonly Func<EmailBlockReading> _readBlock;
    private readonly Func<string> _computerName;
    private readonly Func<long> _monotonic;

    /// <summary>
    /// Single-slot lane: Run holds it for the whole of one queued step, so only one step at a time
    /// reads, calls the server or writes the block. Steps call each other directly and not through
    /// Run, because Run would wait on the lane they already hold.
    /// </summary>
    private readonly SemaphoreSlim _lane = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose. This stops waits for the lane, server calls and pending restart
    /// delays.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Guards _status, _key and _deliverySecrets. It is held only for short reads and swaps, never
    /// across an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps procedure id to delivery secret, only for procedures started by this process. After a
    /// restart the map is empty, so collecting a result falls back to the key.
    /// </summary>
    private readonly Dictionary<string, string> _deliverySecrets = new(StringComparer.Ordinal);

    /// <summary>
    /// Set by OnStartup. Until then Read returns null and Write reports NotWritten.
    /// </summary>
    private IEmailProcedureHost? _host;
    private EmailConfirmationStatus _status = EmailConfirmationStatus.Empty;
    /// <summary>
    /// The last key handed in by activation or key entry. It is cleared once a result is committed.
    /// </summary>
    private string? _key;
    /// <summary>
    /// Index into the recovery delay schedule. Each failed restart raises it, up to 5, and a status
    /// reply resets it to 0.
    /// </summary>
    private int _restartRetry;

    public EmailConfirmationCoordinator(
        LicensingTransport transport,
        LicensingTrust trust,
        IActiveClock activeClock,
        Func<TimeSpan, CancellationToken, Task> pause,
        Func<EmailBlockReading> readBlock,
        Func<string> computerName,
        Func<long> monotonic)
    {
        _transport = transport;
        _trust = trust;
        _activeClock = activeClock;
        _pause = pause;
        _readBlock = readBlock;
        _computerName = computerName;
        _monotonic = monotonic;
    }

    /// <summary>
    /// Reads under the lock, so callers always get a whole record written by Publish or Observe,
    /// never a half-updated one.
    /// </summary>
    public EmailConfirmationStatus Status
    {
        get { lock (_sync) { return _status; } }
    }

    /// <summary>Runs once per launch and does nothing when no procedure block exists.</summary>
    public void OnStartup(IEmailProcedureHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // Queued rather than run inline: RestartAsync waits for the lane like every other step,
        // and it needs _host to be set first so Read can see the block.
        Enqueue(RestartAsync);
    }

    public void Required(EmailProcedureOrigin origin, RuntimeEmailGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        // Only the owner flow reacts here; gates from other origins are ignored.
        if (origin == EmailProcedureOrigin.Authorization)
            Enqueue(() => GateAtStartAsync(gate));
    }

    public void OnAuthorizationEmailRequired(AuthorizationEmailCase emailCase)
    {
        ArgumentNullException.ThrowIfNull(emailCase);
        Enqueue(() => AuthorizationGateAsync(emailCase));
    }

    public void OnActivationEmailRequired(string key, ActivationEmailCase emailCase)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(emailCase);
        // Stored before the step is queued, so ActivationGateAsync finds it when it reads _key
        // under the lock.
        lock (_sync) _key = key;
        Enqueue(() => ActivationGateAsync(emailCase));
    }

    /// <summary>
    /// Runs on the caller's thread, outside the lane, and uses the current block to decide whether
    /// a typed key can be used; true means a step was queued. Example: a block in CompletedAwaitingKey takes
    /// the result with this key, while any other live block only reopens its window.
    /// </summary>
    public bool TryHandleKey(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var host = _host;
        if (host is null || _readBlock() is not EmailBlockReading.Ready reading)
            return false;
        var block = reading.Block;
        if (block is { Phase: EmailBlockPhase.CompletedAwaitingKey })
        {
            lock (_sync) _key = key;
            Enqueue(() => TakeResultAsync(withKey: true));
            return true;
        }
        if (block is { IsLive: true })
        {
            Enqueue(ShowExistingAsync);
            return true;
        }
        // No live block: a verified receipt from the same transaction lets the key
        // start a recovery procedure.
        var recorded = host.Read();
        // Recovery needs three things: a verified receipt with its license and activation ids, a
        // record from the same transaction as the block reading, and a gate that asks for
        // recovery.
        if (recorded is { HasVerifiedReceipt: true, ReceiptEnvelope: not null, LicenseId: not null, ActivationId: not null }
            && string.Equals(recorded.TransactionId, reading.TransactionId, StringComparison.Ordinal)
            && recorded.Gate?.Reason is EmailGateReason.RecoveryRequired)
        {
            lock (_sync) _key = key;
            Enqueue(() => StartKeyRecoveryAsync(recorded));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Window actions wait for the lane, so a click during another step is handled after that step.
    /// If the lane wait is cancelled, the task completes without doing anything.
    /// </summary>
    public Task SendAgainAsync() => Run(SendAgainCoreAsync);
    public Task CheckConfirmedAsync() => Run(CheckConfirmedCoreAsync);
    public Task CancelAsync() => Run(CancelCoreAsync);
    public Task SendLetterAsync() => Run(() => NewAuthorizationProcedureAsync(showWindow: true));

    public void Dispose()
    {
        // Cancel comes first, so steps waiting on the lane or in a pause stop before the lane and
        // token are disposed. The coordinator also disposes the transport it was given.
        _closing.Cancel();
        _transport.Dispose();
        _lane.Dispose();
        _closing.Dispose();
    }

    // ------------------------------------------------------------------ startup

    private async Task RestartAsync()
    {
        // An unreadable or mismatched snapshot is retried later with a growing delay. A readable
        // snapshot with no block ends startup quietly.
        if (Read() is not { } held)
        {
            ScheduleRestart();
            return;
        }
        var tx = held.TransactionId;
        var block = held.Block;
        if (block is null)
            return;
        // Three phases are settled locally. CancelledByUser only shows the gate, CompletedAwaitingKey asks for
        // the key (opening the window only for the owner flow), and Prepared repeats the
        // ready call. Every other phase asks the server for the procedure status.
        switch (block.Phase)
        {
            case EmailBlockPhase.CancelledByUser:
                Publish(_ => FromBlock(block) with { GateWithoutProcedure = true });
                return;
            case EmailBlockPhase.CompletedAwaitingKey:
                Publish(_ => FromBlock(block) with { Outcome = EmailOutcome.KeyNeeded });
                if (block.Origin == EmailBlockOrigin.Authorization)
                    RequestWindow();
                return;
            case EmailBlockPhase.Prepared:
                await ReadyAsync(tx, block, atRestart: true);
                return;
        }

        var reply = await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.Status(requestId, nonce, block.ProcedureId, block.StatusSecret),
            block.ProcedureId);
        if (reply is null)
        {
            ScheduleRestart();
            return;
        }
        // Any reply ends the retry run, so the next failure starts again from the shortest delay.
        _restartRetry = 0;
        await ApplyAsync(tx, block, reply, "email/procedure/status", atRestart: true);
    }

    private Task GateAtStartAsync(RuntimeEmailGate gate)
    {
        // A live block already has its own window, and without a snapshot there is nothing to
        // gate.
        if (Read() is not { } read || read.Block is { IsLive: true })
            return Task.CompletedTask;
        // With an unknown capability the host is asked to re-evaluate authorization instead of a
        // gate being shown.
        if (gate.Capability is null)
        {
            _host?.ReevaluateAuthorization();
            return Task.CompletedTask;
        }
        // Shows the gate without a procedure, keeping the stored block's display data when there
        // is one. EmailUnavailable is true only for the Unavailable capability.
        Publish(_ => (read.Block is { } b ? FromBlock(b) : EmailConfirmationStatus.Empty) with
        {
            Origin = EmailBlockOrigin.Authorization,
            GateWithoutProcedure = true,
            EmailUnavailable = gate.Capability == EmailCapability.Unavailable
        });
        return Task.CompletedTask;
    }

    // -------------------------------------------------------------- owner gates

    private async Task AuthorizationGateAsync(AuthorizationEmailCase emailCase)
    {
        if (Read() is not { } held)
            return;
        if (held.Block is { IsLive: true })
        {
            await ShowExistingAsync();
            return;
        }
        // A null capability defers to the host. Unavailable shows an unavailable gate and opens
        // the window without any server call. Any other capability starts a new procedure.
        if (emailCase.Capability is null)
        {
            _host?.ReevaluateAuthorization();
            return;
        }
        if (emailCase.Capability == EmailCapability.Unavailable)
        {
            Publish(_ => EmailConfirmationStatus.Empty with
            {
                Origin = EmailBlockOrigin.Authorization,
                Mode = EmailProcedureBlock.ModeFor(emailCase.Reason),
                GateWithoutProcedure = true,
                EmailUnavailable = true,
                Outcome = EmailOutcome.Unavailable
            });
            RequestWindow();
            return;
        }
        await NewAuthorizationProcedureAsync(showWindow: true);
    }

    private async Task ActivationGateAsync(ActivationEmailCase emailCase)
    {
        // ModeFor can give null. Null and every mode other than NewDevice both take the
        // unavailable branch, so only NewDevice goes on to start a procedure.
        var mode = EmailProcedureBlock.ModeFor(emailCase.Reason);
        if (mode is not EmailProcedureMode.NewDevice)
        {
            Publish(_ => EmailConfirmationStatus.Empty with
            {
                Origin = EmailBlockOrigin.Activation,
                Mode = mode,
                EmailUnavailable = true,
                Outcome = EmailOutcome.Unavailable
            });
            RequestWindow();
            return;
        }
        string? key;
        lock (_sync) key = _key;
        // Without a stored key there is nothing to start with, and the case is dropped silently.
        if (key is null)
            return;

        await StartAsync(EmailBlockOrigin.Activation, mode.Value, emailCase.Environment,
            (requestId, nonce, secrets) => EmailProcedureProfile.StartWithKey(requestId, nonce,
                mode.Value, secrets, key, emailCase.Marker, emailCase.IntentId,
                emailCase.Environment.ComputerName),
            intentId: emailCase.IntentId);
    }

    private async Task StartKeyRecoveryAsync(EmailProcedureRecord record)
    {
        string? key;
        lock (_sync) key = _key;
        // The start request carries both the key and the receipt, so if either is missing the step
        // ends.
        if (key is null || record.ReceiptEnvelope is not { } receipt)
            return;

        // The computer name is read once, so the start request and the stored block hold the same
        // value. A repeated start reuses the block's copy.
        var environment = new FrozenEnvironment(_computerName());
        await StartAsync(EmailBlockOrigin.KeyRecovery, EmailProcedureMode.ReceiptRecovery, environment,
            (requestId, nonce, secrets) => EmailProcedureProfile.StartWithReceipt(requestId, nonce,
                secrets, key, receipt, environment.ComputerName),
            licenseId: record.LicenseId, activationId: record.ActivationId);
    }

    private async Task NewAuthorizationProcedureAsync(bool showWindow)
    {
        // Needs a gate, license id, activation id and marker on the host record; if any one is
        // missing, no procedure starts.
        if (_host?.Read() is not { Gate: { } gate, LicenseId: { } licenseId, ActivationId: { } activationId, Marker: { } marker })
            return;
        var mode = EmailProcedureBlock.ModeFor(gate.Reason);
        // Only the three owner-flow modes start a procedure here; any other mode returns without a
        // status change.
        if (mode is not (EmailProcedureMode.KnownBurned or EmailProcedureMode.KnownThreshold or EmailProcedureMode.KnownMismatch))
            return;
        // Any capability other than Available publishes an unavailable gate, and a null capability
        // also asks the host to re-evaluate.
        if (gate.Capability is not EmailCapability.Available)
        {
            Publish(s => s with { Origin = EmailBlockOrigin.Authorization, GateWithoutProcedure = true,
                EmailUnavailable = true, Outcome = EmailOutcome.Unavailable });
            if (gate.Capability is null)
                _host.ReevaluateAuthorization();
            return;
        }
        var environment = new FrozenEnvironment(_computerName());
        await StartAsync(EmailBlockOrigin.Authorization, mode.Value, environment,
            (requestId, nonce, secrets) => EmailProcedureProfile.StartForActivation(requestId, nonce,
                mode.Value, secrets, licenseId, activationId, marker, environment.ComputerName),
            licenseId: licenseId, activationId: activationId, showWindow: showWindow);
    }

    // ------------------------------------------------------------- procedure path

    private async Task StartAsync(
        EmailBlockOrigin origin, EmailProcedureMode mode, FrozenEnvironment environment,
        Func<string, string, EmailStartSecrets, WireRequest> build,
        string? intentId = null, string? licenseId = null, string? activationId = null,
        bool showWindow = true)
    {
        // A null Read means block and record could not be matched, so nothing has been written or
        // sent.
        if (Read() is not { } held)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // An account that already has a live procedure gets that procedure, never a
        // replacement of it.
        if (held.Block is { IsLive: true })
        {
            await ShowExistingAsync();
            return;
        }
        // A fresh procedure id, proof secret and delivery secret. NewSecrets makes sure the two
        // secrets differ.
        var secrets = NewSecrets();
        // The block is written before any network call, so a stop during the call leaves a stored
        // procedure that startup or Send again can pick up with the same identity.
        var started = EmailProcedureBlock.Begin(origin, mode, secrets, environment, intentId,
            licenseId, activationId);
        if (Write(held.TransactionId, started) != EmailProcedureOutcome.Written)
        {
            // Nothing was sent: do not describe a mail as sent.
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // Remembered only after the write succeeds. RepeatStartOf and TakeResultAsync look it up
        // by procedure id.
        lock (_sync) _deliverySecrets[secrets.ProcedureId] = secrets.DeliverySecret;
        Publish(_ => FromBlock(started));
        if (showWindow)
            RequestWindow();
        await StartOrRepeatAsync(started, build, secrets);
    }

    private async Task StartOrRepeatAsync(
        EmailProcedureBlock block, Func<string, string, EmailStartSecrets, WireRequest> build,
        EmailStartSecrets secrets)
    {
        var reply = await CallAsync(
            (requestId, nonce) => build(requestId, nonce, secrets),
            block.ProcedureId);
        // The reply is checked against a fresh snapshot. If the phase, origin or ids changed in
        // the meantime, the reply is dropped and only a missing answer is reported.
        if (Read() is not { } held || !Same(held.Block, block))
        {
            // The block moved while the call was in flight: the reply is not this one's.
            Publish(s => s with { Outcome = reply is null ? EmailOutcome.NoAnswer : s.Outcome });
            return;
        }
        if (reply is null)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // held.Block is not null here because Same returned true.
        await ApplyAsync(held.TransactionId, held.Block!, reply, "email/procedure/start", atRestart: false);
    }

    private async Task ReadyAsync(string tx, EmailProcedureBlock block, bool atRestart)
    {
        // Ready sends the status secret and the successor marker stored in the block.
        var reply = await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.Ready(requestId, nonce, block.ProcedureId,
                block.StatusSecret, block.SuccessorMarker),
            block.ProcedureId);
        if (reply is null)
        {
            // Only a startup call schedules a retry; a ready sent from a button waits for the next
            // click.
            if (atRestart)
                ScheduleRestart();
            Publish(s => FromBlock(block) with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // A reply that arrives after the block has moved is ignored.
        if (Read() is not { } held || !Same(held.Block, block))
            return;
        await ApplyAsync(held.TransactionId, held.Block!, reply, "email/procedure/ready", atRestart);
    }

    private async Task SendAgainCoreAsync()
    {
        if (Read() is not { } held)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        var block = held.Block;
        // Send again means something different for each phase: repeat ready, repeat the start, ask
        // for a resend, or open a new owner-flow procedure. Other phases do nothing.
        switch (block?.Phase)
        {
            case EmailBlockPhase.Prepared:
                await ReadyAsync(held.TransactionId, block!, atRestart: false);
                return;
            // The delivery secret exists only if this process started the procedure. Without it,
            // or without the inputs RepeatStartOf needs, the step falls back to the full startup
            // check.
            case EmailBlockPhase.BeforeStart:
                // The start may or may not have reached the server; repeat it with the
                // same identity and the same delivery secret.
                if (DeliverySecretOf(block!) is { } delivery && RepeatStartOf(block!, delivery) is { } repeat)
                    await StartOrRepeatAsync(block!, repeat.Build, repeat.Secrets);
                else
                    await RestartAsync();
                return;
            // Resend asks the server to mail again. ResendQueued and ResendTooSoon replies both
            // refresh the timing fields through ApplyAsync.
            case EmailBlockPhase.Pending:
            {
                var reply = await CallAsync(
                    (requestId, nonce) => EmailProcedureProfile.Resend(requestId, nonce, block!.ProcedureId, block.StatusSecret),
                    block!.ProcedureId);
                if (reply is null)
                {
                    Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
                    return;
                }
                if (Read() is not { } heldState || !Same(heldState.Block, block))
                    return;
                await ApplyAsync(heldState.TransactionId, heldState.Block!, reply, "email/procedure/resend", atRestart: false);
                return;
            }
            case null:
            case EmailBlockPhase.CancelledByUser:
                // Uses the published origin because no live block remains to say whose gate this
                // is.
                if (Status.Origin == EmailBlockOrigin.Authorization)
                    await NewAuthorizationProcedureAsync(showWindow: false);
                return;
        }
    }

    private async Task CheckConfirmedCoreAsync()
    {
        // Only live blocks are checked; anything else reports no answer.
        if (Read() is not { Block: { IsLive: true } block })
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // CompletedAwaitingKey needs the key, not a status call.
        if (block.Phase == EmailBlockPhase.CompletedAwaitingKey)
        {
            Publish(s => FromBlock(block) with { Outcome = EmailOutcome.KeyNeeded });
            return;
        }
        var reply = await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.Status(requestId, nonce, block.ProcedureId, block.StatusSecret),
            block.ProcedureId);
        if (reply is null)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        if (Read() is not { } held || !Same(held.Block, block))
            return;
        await ApplyAsync(held.TransactionId, held.Block!, reply, "email/procedure/status", atRestart: false);
        // NotYet is added on top of the pending view that ApplyAsync has just published.
        if (reply.Result is EmailWireResult.ProcedureState { Procedure.State: EmailServerState.Pending })
        {
            // Still open.
            Publish(s => s with { Outcome = EmailOutcome.NotYet });
        }
    }

    private async Task CancelCoreAsync()
    {
        if (Read() is not { Block: { IsLive: true } block })
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        var reply = await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.Cancel(requestId, nonce, block.ProcedureId, block.StatusSecret),
            block.ProcedureId);
        if (reply is null)
        {
            // With no answer the server may still hold the procedure, so the outcome is
            // NotCancelled and the block stays as stored.
            Publish(s => s with { Outcome = EmailOutcome.NotCancelled });
            return;
        }
        if (Read() is not { } held || !Same(held.Block, block))
            return;
        await ApplyAsync(held.TransactionId, held.Block!, reply, "email/procedure/cancel", atRestart: false);
    }

    private async Task TakeResultAsync(bool withKey)
    {
        // Requires a live block that already has a successor marker, because every proof is bound
        // to that marker.
        if (Read() is not { Block: { IsLive: true, SuccessorMarker: { } marker } block })
            return;

        EmailProof? proof = null;
        // The delivery proof is preferred when this process holds the secret; otherwise the stored
        // key is used. Example: after an app restart the map is empty, so with no key typed the
        // block moves to CompletedAwaitingKey.
        if (!withKey && DeliverySecretOf(block) is { } delivery)
            proof = new EmailProof.Delivery(delivery, marker);
        else
        {
            string? key;
            lock (_sync) key = _key;
            if (key is not null)
                proof = new EmailProof.Key(key, marker);
        }
        if (proof is null)
        {
            await AwaitKeyAsync(block);
            return;
        }

        // The same proof object goes into both the result request and the acknowledgement sent
        // after commit.
        var shown = proof;
        var reply = await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.Result(requestId, nonce, block.ProcedureId, shown),
            block.ProcedureId);
        if (reply is null)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        if (Read() is not { } held || !Same(held.Block, block))
            return;

        if (reply.Result is EmailWireResult.ResultReady ready)
        {
            await CommitAsync(held.TransactionId, block, ready, shown);
            return;
        }
        // Only a rejected key keeps the block and reports KeyNotAccepted. A rejected delivery
        // proof goes through ApplyAsync like any other reply.
        if (reply.Result is EmailWireResult.InvalidProcedure && shown is EmailProof.Key)
        {
            Publish(_ => FromBlock(block) with { Outcome = EmailOutcome.KeyNotAccepted });
            return;
        }
        await ApplyAsync(held.TransactionId, held.Block!, reply, "email/procedure/result", atRestart: false);
    }

    /// <summary>
    /// Called only with a ResultReady reply for a block that is still current. It writes the
    /// result, clears the in-memory secrets, publishes Confirmed and then sends the
    /// acknowledgement.
    /// </summary>
    private async Task CommitAsync(
        string tx, EmailProcedureBlock block, EmailWireResult.ResultReady ready, EmailProof proof)
    {
        // The result carries the marker and license it confirms; anything else is not committed.
        if (!string.Equals(ready.SuccessorMarker, block.SuccessorMarker, StringComparison.Ordinal)
            || block.LicenseId is { } expected && !string.Equals(ready.LicenseId, expected, StringComparison.Ordinal))
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // The host stores the successor marker and a copy of the receipt bytes under this
        // transaction, and clears the block in the same update. A failed write leaves the block in
        // place and sends no acknowledgement.
        if (_host!.CommitResult(new EmailProcedureResult(
                ready.SuccessorMarker,
                ready.Receipt.EnvelopeBytes.ToArray(),
                tx,
                static current => current with { EmailProcedure = null })) != EmailProcedureOutcome.Written)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        // The in-memory secret and key are removed only after the commit is written.
        lock (_sync)
        {
            _deliverySecrets.Remove(block.ProcedureId);
            _key = null;
        }
        // The confirmed status starts from Empty, so the finished procedure's address and expiry
        // are no longer shown.
        Publish(_ => EmailConfirmationStatus.Empty with { Origin = block.Origin, Mode = block.Mode,
            Outcome = EmailOutcome.Confirmed });

        // Acknowledge the result; nothing here waits on the answer.
        await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.ResultAck(requestId, nonce,
                block.ProcedureId, ready.ActivationId, proof),
            block.ProcedureId);
    }

    // ------------------------------------------------------------- reply handling

    /// <summary>Apply one authenticated reply to the block.</summary>
    private async Task ApplyAsync(
        string tx, EmailProcedureBlock block, EmailReply.Verified reply, string route, bool atRestart)
    {
        // Every verified reply moves the observed server time forward before its result is
        // handled.
        Observe(reply.ServerTime);
        switch (reply.Result)
        {
            case EmailWireResult.ProcedurePrepared prepared:
                await OnPreparedAsync(tx, block, prepared, atRestart);
                return;
            case EmailWireResult.ProcedureState state:
                await OnServerStateAsync(tx, block, state.Procedure, route, atRestart);
                return;
            case EmailWireResult.ResendQueued queued:
                // Resend and pending replies each carry a procedure view; only ResultPending also
                // sets NotYet.
                Publish(_ => FromBlock(block) with { MailState = queued.Procedure.MailState,
                    NextSendAt = queued.Procedure.NextSendAt, ExpiresAt = queued.Procedure.ExpiresAt,
                    DisplayAddress = EmailProcedureBlock.DisplayAddress(queued.Procedure.MaskedEmail) });
                return;
            case EmailWireResult.ResendTooSoon soon:
                Publish(_ => FromBlock(block) with { MailState = soon.Procedure.MailState,
                    NextSendAt = soon.Procedure.NextSendAt, ExpiresAt = soon.Procedure.ExpiresAt,
                    DisplayAddress = EmailProcedureBlock.DisplayAddress(soon.Procedure.MaskedEmail) });
                return;
            case EmailWireResult.ResultPending pending:
                Publish(_ => FromBlock(block) with { MailState = pending.Procedure.MailState,
                    NextSendAt = pending.Procedure.NextSendAt, ExpiresAt = pending.Procedure.ExpiresAt,
                    DisplayAddress = EmailProcedureBlock.DisplayAddress(pending.Procedure.MaskedEmail),
                    Outcome = EmailOutcome.NotYet });
                return;
            // GrantClosed moves the block to waiting for the key.
            case EmailWireResult.GrantClosed:
                await AwaitKeyAsync(block);
                return;
            case EmailWireResult.NoLongerCurrent:
                await GoneAsync(tx, block, EmailOutcome.NoLongerValid, reevaluate: true);
                return;
            case EmailWireResult.ResultUnavailable retained:
                await OnEndedAsync(tx, block, retained.State, atRestart);
                return;
            case EmailWireResult.Revoked revoked:
                await RevokedAsync(tx, block, revoked.LicenseId);
                return;
            case EmailWireResult.InvalidProcedure:
                // The start route is excluded here, so an invalid answer to a start ends the block
                // as no longer valid instead of starting again.
                if (block.Phase == EmailBlockPhase.BeforeStart && route != "email/procedure/start")
                {
                    // There is no procedure to refresh: drop the block and, for the
                    // owner flow, start a new one.
                    if (Write(tx, null) == EmailProcedureOutcome.Written && block.Origin == EmailBlockOrigin.Authorization)
                        await NewAuthorizationProcedureAsync(showWindow: false);
                    return;
                }
                await GoneAsync(tx, block, EmailOutcome.NoLongerValid, reevaluate: true);
                return;
            case EmailWireResult.GroundUnavailable:
                await GoneAsync(tx, block, EmailOutcome.NoLongerValid, reevaluate: true);
                return;
            // A marker-binding conflict on a Prepared block repeats ready. Any other
            // conflict only reports no answer and keeps the block.
            case EmailWireResult.Conflict { Reason: "marker_binding" } when block.Phase == EmailBlockPhase.Prepared:
                await ReadyAsync(tx, block, atRestart);
                return;
            case EmailWireResult.Conflict:
                Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
                return;
            case EmailWireResult.ServiceUnavailable:
                Publish(s => s with { Outcome = EmailOutcome.ServerBusy });
                return;
            case EmailWireResult.ResultReady:
            case EmailWireResult.ResultAcknowledged:
            case EmailWireResult.TimeReady:
                // Not answers to a question like this one.
                return;
        }
    }

    private async Task OnPreparedAsync(
        string tx, EmailProcedureBlock block, EmailWireResult.ProcedurePrepared prepared, bool atRestart)
    {
        // A repeated prepared answer for a block already past preparing is accepted only if its
        // marker matches the stored one. Ready is then sent again.
        if (block.Phase is EmailBlockPhase.Prepared)
        {
            if (!string.Equals(block.SuccessorMarker, prepared.SuccessorMarker, StringComparison.Ordinal))
                return;
            await ReadyAsync(tx, block, atRestart);
            return;
        }
        if (block.Phase != EmailBlockPhase.BeforeStart)
            return;
        // Prepared records the server's procedure view and successor marker in the block. It is
        // written before ready is sent.
        var next = block.Prepared(prepared.Procedure, prepared.SuccessorMarker);
        if (Write(tx, next) != EmailProcedureOutcome.Written)
        {
            Publish(s => s with { Outcome = EmailOutcome.NoAnswer });
            return;
        }
        Publish(_ => WithView(FromBlock(next), prepared.Procedure));
        // Reads again so that ready goes out only for the block just written, not for one replaced
        // in between.
        if (Read() is { Block: { } now } held2 && Same(now, next))
            await ReadyAsync(held2.TransactionId, now, atRestart);
    }

    private async Task OnServerStateAsync(
        string tx, EmailProcedureBlock block, EmailProcedureView view, string route, bool atRestart)
    {
        switch (view.State)
        {
            case EmailServerState.Pending:
                var shown = block;
                // The first pending answer after ready moves Prepared to Pending. If that
                // write fails, the old block is shown.
                if (block.Phase is EmailBlockPhase.Prepared)
                {
                    var pendingNow = block.Pending();
                    if (Write(tx, pendingNow) == EmailProcedureOutcome.Written)
                        shown = pendingNow;
                }
                Publish(_ => WithView(FromBlock(shown), view));
                // The window opens at startup and after ready, not on each manual check or
                // refresh.
                if (atRestart || route == "email/procedure/ready")
                    RequestWindow();
                return;
            case EmailServerState.Prepared:
                Publish(_ => WithView(FromBlock(block), view));
                return;
            case EmailServerState.Completed:
                Publish(_ => WithView(FromBlock(block), view));
                // The server reports the result as ready. It is collected with the delivery secret
                // when this process holds one, or with the key otherwise.
                await TakeResultAsync(withKey: false);
                return;
            default:
                // Every other state ends the procedure. cancelledHere separates a cancel made
                // through this coordinator from one made elsewhere.
                await OnEndedAsync(tx, block, view.State, atRestart, cancelledHere: route == "email/procedure/cancel");
                return;
        }
    }

    private async Task OnEndedAsync(
        string tx, EmailProcedureBlock block, EmailServerState state, bool atRestart,
        bool cancelledHere = false)
    {
        // A completed procedure whose result is not to be had here is handled like one that is gone, and the host re-evaluates
        // authorization.
        if (state == EmailServerState.Completed)
        {
            await GoneAsync(tx, block, EmailOutcome.NoLongerValid, reevaluate: true);
            return;
        }
        // Activation and key-recovery blocks are simply dropped. Superseded is reported as such,
        // and every other ending as Cancelled.
        if (block.Origin != EmailBlockOrigin.Authorization)
        {
            if (Write(tx, null) == EmailProcedureOutcome.Written)
                Publish(_ => EmailConfirmationStatus.Empty with
                {
                    Origin = block.Origin,
                    Mode = block.Mode,
                    Outcome = state == EmailServerState.Superseded ? EmailOutcome.Superseded : EmailOutcome.Cancelled
                });
            return;
        }
        if (state == EmailServerState.Cancelled)
        {
            // An owner-flow cancel keeps the block AfterCancel returns, when it returns one, and
            // shows the gate again.
            if (block.AfterCancel() is { } cancelled && Write(tx, cancelled) == EmailProcedureOutcome.Written)
                Publish(_ => FromBlock(cancelled) with
                {
                    GateWithoutProcedure = true,
                    Outcome = cancelledHere ? EmailOutcome.Cancelled : EmailOutcome.NoLongerValid
                });
            return;
        }
        // Ended on the server: no procedure stays record-local any more.
        if (Write(tx, null) != EmailProcedureOutcome.Written)
            return;
        // At startup, a finished owner procedure is replaced at once by a new one with its window.
        // Otherwise the status shows an expired authorization gate.
        if (atRestart)
        {
            await NewAuthorizationProcedureAsync(showWindow: true);
            return;
        }
        Publish(_ => EmailConfirmationStatus.Empty with
        {
            Origin = EmailBlockOrigin.Authorization,
            Mode = block.Mode,
            GateWithoutProcedure = true,
            Outcome = EmailOutcome.ExpiredAuthorization
        });
    }

    private Task GoneAsync(string tx, EmailProcedureBlock block, EmailOutcome outcome,
        bool reevaluate)
    {
        // The status changes only after the block is removed; a failed write leaves both block and
        // status as they were.
        if (Write(tx, null) != EmailProcedureOutcome.Written)
            return Task.CompletedTask;
        Publish(_ => EmailConfirmationStatus.Empty with
        {
            Origin = block.Origin,
            Mode = block.Mode,
            GateWithoutProcedure = block.Origin == EmailBlockOrigin.Authorization,
            Outcome = outcome
        });
        // Only owner-flow endings ask the host to re-evaluate authorization.
        if (reevaluate && block.Origin == EmailBlockOrigin.Authorization)
            _host?.ReevaluateAuthorization();
        return Task.CompletedTask;
    }

    private Task RevokedAsync(string tx, EmailProcedureBlock block, string? licenseId)
    {
        var host = _host!;
        // The host applies the revocation and clears the block in one update. When it reports
        // NotApplicable and the block is unchanged, the block is cleared separately. The Revoked
        // status and window follow in every case.
        if (host.ApplyVerifiedRevocation(licenseId,
                static current => current with { EmailProcedure = null }) == EmailProcedureOutcome.NotApplicable
            && Read() is { } held && Same(held.Block, block))
        {
            // The block still has to be gone where the revocation does not apply.
            host.WriteProcedureBlock(held.TransactionId, static current => current with { EmailProcedure = null });
        }
        Publish(_ => EmailConfirmationStatus.Empty with
        {
            Origin = block.Origin,
            Mode = block.Mode,
            Outcome = EmailOutcome.Revoked
        });
        RequestWindow();
        return Task.CompletedTask;
    }

    private Task AwaitKeyAsync(EmailProcedureBlock block)
    {
        // A block not yet waiting for the key moves to CompletedAwaitingKey only if it is still current and
        // the write succeeds; otherwise nothing is shown.
        if (block.Phase != EmailBlockPhase.CompletedAwaitingKey)
        {
            if (Read() is not { } held3 || !Same(held3.Block, block))
                return Task.CompletedTask;
            var awaiting = block.AwaitingKey();
            if (Write(held3.TransactionId, awaiting) != EmailProcedureOutcome.Written)
                return Task.CompletedTask;
            block = awaiting;
        }
        Publish(_ => FromBlock(block) with { Outcome = EmailOutcome.KeyNeeded });
        if (block.Origin == EmailBlockOrigin.Authorization)
            RequestWindow();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------ helpers

    private async Task ShowExistingAsync()
    {
        if (Read() is not { Block: { IsLive: true } block })
            return;
        // The block holds no mail state or resend time, so those are kept from the current status.
        // Publish restores the server time fields in any case.
        Publish(s => FromBlock(block) with { MailState = s.MailState, NextSendAt = s.NextSendAt,
            ServerTime = s.ServerTime, ServerTimeAtMs = s.ServerTimeAtMs });
        RequestWindow();
        // Only BeforeStart and Pending blocks ask the server; other phases are shown as stored.
        if (block.Phase is EmailBlockPhase.BeforeStart or EmailBlockPhase.Pending)
            await RefreshAsync(block);
    }

    private async Task RefreshAsync(EmailProcedureBlock block)
    {
        // A failed or outdated refresh is dropped without changing the outcome, so an open window
        // keeps what it shows.
        var reply = await CallAsync(
            (requestId, nonce) => EmailProcedureProfile.Status(requestId, nonce, block.ProcedureId, block.StatusSecret),
            block.ProcedureId);
        if (reply is null || Read() is not { } held || !Same(held.Block, block))
            return;
        await ApplyAsync(held.TransactionId, held.Block!, reply, "email/procedure/status", atRestart: false);
    }

    // ------------------------------------------------------------------- storage

    private Snapshot? Read()
    {
        // The block reading and the host record are read separately and must name the same
        // transaction. Up to three tries cover a write that lands between the two reads. Example:
        // three mismatches in a row give null, which callers treat as no answer or, at startup, as
        // a reason to retry after a delay.
        var host = _host;
        if (host is null)
            return null;
        // One consistent snapshot of block and record, or nothing.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (_readBlock() is not EmailBlockReading.Ready reading || host.Read() is not { } record)
                return null;
            if (string.Equals(record.TransactionId, reading.TransactionId, StringComparison.Ordinal))
                return new Snapshot(reading.TransactionId, reading.Block, record);
        }
        return null;
    }

    /// <summary>
    /// Replaces only the EmailProcedure part of the record for transaction tx. Without a host it
    /// reports NotWritten.
    /// </summary>
    private EmailProcedureOutcome Write(string tx, EmailProcedureBlock? next)
        => _host?.WriteProcedureBlock(tx, current => current with { EmailProcedure = next }) ?? EmailProcedureOutcome.NotWritten;

    /// <summary>
    /// Phase is part of the comparison, so a block that only changed phase counts as moved and late
    /// replies for the old phase are ignored. Secrets and marker are not compared.
    /// </summary>
    private static bool Same(EmailProcedureBlock? now, EmailProcedureBlock then)
        => now is not null && now.Phase == then.Phase && now.Origin == then.Origin
            && string.Equals(now.ProcedureId, then.ProcedureId, StringComparison.Ordinal)
            && string.Equals(now.LicenseId, then.LicenseId, StringComparison.Ordinal)
            && string.Equals(now.ActivationId, then.ActivationId, StringComparison.Ordinal);

    /// <summary>One call: one request id, and one nonce inside the builder.</summary>
    private async Task<EmailReply.Verified?> CallAsync(
        Func<string, string, WireRequest> build, string? procedureId)
    {
        // Busy stays set for the whole call, including the server time anchor, and is cleared in
        // the finally block.
        Publish(s => s with { Busy = true });
        try
        {
            var requestId = WirePrimitives.NewId();
            // One budget, measured on the active clock, covers both the anchor step and the
            // procedure request.
            var budget = new CallBudget(_activeClock);
            // A server time anchor is ensured before the procedure request is sent.
            await ServerTimeCall.EnsureAnchorAsync(_transport, _trust, budget, _pause, _closing.Token);
            var call = new EmailProcedureCall(_transport, _trust, budget, _pause);
            var reply = await call.SendAsync(nonce => build(requestId, nonce), procedureId, _closing.Token);
            // Server time seen during the call is recorded even when the reply itself is null.
            if (call.ServerTime is { } at)
                Observe(at);
            return reply;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than running out of memory, including cancellation by Dispose,
            // becomes a null reply, which callers treat as no answer.
            return null;
        }
        finally
        {
            Publish(s => s with { Busy = false });
        }
    }

    /// <summary>Keeps the newest authenticated server time this process has seen.</summary>
    private void Observe(DateTimeOffset serverTime)
    {
        // The monotonic reading is taken before the lock and stored alongside the server time it
        // belongs with.
        var at = _monotonic();
        lock (_sync)
        {
            // Equal or older times are dropped, so the stored time never moves backwards when
            // replies arrive out of order.
            if (_status.ServerTime is { } previous && previous >= serverTime)
                return;
            _status = _status with { ServerTime = serverTime, ServerTimeAtMs = at };
        }
    }

    private static EmailStartSecrets NewSecrets()
    {
        var proof = WirePrimitives.NewSecret();
        string delivery;
        // Draws new delivery secrets until one differs from the proof secret, so the two are never
        // equal.
        do { delivery = WirePrimitives.NewSecret(); } while (string.Equals(delivery, proof, StringComparison.Ordinal));
        // The order is procedure id, proof secret, delivery secret. RepeatStartOf rebuilds the
        // same triple from the block, with the block's StatusSecret in the second place.
        return new EmailStartSecrets(WirePrimitives.NewId(), proof, delivery);
    }

    private string? DeliverySecretOf(EmailProcedureBlock block)
    {
        lock (_sync)
            return block.ProcedureId is { } id && _deliverySecrets.TryGetValue(id, out var secret) ? secret : null;
    }

    /// <summary>
    /// Rebuilds the start request from the block's ids and computer name plus the host's current
    /// marker or receipt. It returns null when an input is missing, for example a NewDevice block
    /// after a restart with no key entered.
    /// </summary>
    private (Func<string, string, EmailStartSecrets, WireRequest> Build, EmailStartSecrets Secrets)? RepeatStartOf(
        EmailProcedureBlock block, string delivery)
    {
        string? key;
        lock (_sync) key = _key;
        // Same identities, exactly as the block recorded them.
        var secrets = new EmailStartSecrets(block.ProcedureId!, block.StatusSecret!, delivery);
        var computerName = block.Environment.ComputerName;
        switch (block.Mode)
        {
            // Key modes need the stored key, the block's intent id and a marker on the host
            // record.
            case EmailProcedureMode.NewDevice or EmailProcedureMode.FullSlots
                when key is not null && block.IntentId is { } intentId && _host?.Read() is { Marker: { } keyMarker }:
                return ((requestId, nonce, s) => EmailProcedureProfile.StartWithKey(
                    requestId, nonce, block.Mode.Value, s, key, keyMarker, intentId, computerName), secrets);
            case EmailProcedureMode.KnownBurned or EmailProcedureMode.KnownThreshold or EmailProcedureMode.KnownMismatch
                when _host?.Read() is { Marker: { } marker }:
                return ((requestId, nonce, s) => EmailProcedureProfile.StartForActivation(
                    requestId, nonce, block.Mode.Value, s, block.LicenseId!, block.ActivationId!, marker, computerName), secrets);
            case EmailProcedureMode.ReceiptRecovery
                when key is not null && _host?.Read() is { ReceiptEnvelope: { } receipt }:
                return ((requestId, nonce, s) => EmailProcedureProfile.StartWithReceipt(
                    requestId, nonce, s, key, receipt, computerName), secrets);
            default:
                return null;
        }
    }

    private static EmailConfirmationStatus FromBlock(EmailProcedureBlock block) => EmailConfirmationStatus.Empty with
    {
        Origin = block.Origin,
        Mode = block.Mode,
        Phase = block.Phase,
        DisplayAddress = EmailProcedureBlock.DisplayAddress(block.MaskedEmail),
        ExpiresAt = block.ExpiresAt
    };

    private static EmailConfirmationStatus WithView(EmailConfirmationStatus status, EmailProcedureView view) => status with
    {
        MailState = view.MailState,
        NextSendAt = view.NextSendAt,
        ExpiresAt = view.ExpiresAt,
        DisplayAddress = EmailProcedureBlock.DisplayAddress(view.MaskedEmail)
    };

    /// <summary>
    /// ServerTime and ServerTimeAtMs are copied from the status current under the lock, so only
    /// Observe ever changes them. The event fires after the lock is released.
    /// </summary>
    private void Publish(Func<EmailConfirmationStatus, EmailConfirmationStatus> change)
    {
        EmailConfirmationStatus snapshot;
        lock (_sync)
        {
            var now = _status;
            snapshot = change(now) with { ServerTime = now.ServerTime, ServerTimeAtMs = now.ServerTimeAtMs };
            _status = snapshot;
        }
        Changed?.Invoke(snapshot);
    }

    private void RequestWindow() => WindowRequested?.Invoke(Status);

    private void ScheduleRestart()
    {
        // The counter stops at 5. Example: the first failure waits RecoveryDelay(0), and the sixth
        // and every later failure wait RecoveryDelay(5).
        var delay = AttemptFinalizer.RecoveryDelay(_restartRetry);
        _restartRetry = Math.Min(_restartRetry + 1, 5);
        // The wait runs outside the lane so other steps can proceed; afterwards the restart joins
        // the queue again. Dispose cancels the wait.
        _ = Task.Run(async () =>
        {
            try
            {
                await _pause(delay, _closing.Token);
                Enqueue(RestartAsync);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // retired with the process
            }
        });
    }

    /// <summary>
    /// Fire-and-forget over Run, which turns a failing step into a status outcome.
    /// </summary>
    private void Enqueue(Func<Task> work) => _ = Run(work);

    private async Task Run(Func<Task> work)
    {
        try
        {
            // A wait stopped by Dispose returns without running the step and without releasing a
            // slot it never took.
            await _lane.WaitAsync(_closing.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            return;
        }
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failing step clears Busy and reports NoAnswer, so the window does not stay in the
            // busy state.
            Publish(s => s with { Busy = false, Outcome = EmailOutcome.NoAnswer });
        }
        finally
        {
            // The lane may already be disposed when a step finishes after Dispose.
            try { _lane.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Block and record read together for one transaction; Block is null when no procedure is
    /// stored.
    /// </summary>
    private readonly record struct Snapshot(
        string TransactionId, EmailProcedureBlock? Block, EmailProcedureRecord Record);
}
