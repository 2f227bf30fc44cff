/*
 * Activates a licence key and resends a device confirmation mail, with a local runtime store as
 * the record of what this installation holds. Activation checks the key's shape and settles local
 * state in Prepare. It then anchors server time, handshakes, commits a pending intent and starts
 * the activation. The server's answer leads to storing and acknowledging a rotated marker,
 * recording a verified receipt, or mapping a refusal to an outcome and possibly an email gate.
 * Every store change runs in an _store.Execute callback that re-checks the fresh snapshot and
 * returns null to abort when the marker or intent no longer match what the operation started from.
 * One CallBudget and one ActivationCall serve all calls of an operation, and the code always
 * handshakes that call before starting, resending or acknowledging.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Activation;

/// <summary>
/// Activates one key on this installation and resends a pending device
/// confirmation. Local state is settled first; the server's time is then
/// anchored and the key handshaken before the activation is started.
/// </summary>
internal sealed class ActivationCoordinator : ILicenseActivation, IDeviceConfirmationResend
{
    /// <summary>
    /// Supplies the trust material used to check receipts and conflict copies, and the server base
    /// address in ForCurrentUser.
    /// </summary>
    private readonly LicensingConfiguration _configuration;
    /// <summary>
    /// The only persistent state; every read and write of marker, intent, receipt, gate and time
    /// goes through it.
    /// </summary>
    private readonly RuntimeStore _store;
    private readonly LicensingTransport _transport;

    /// <summary>
    /// Each public operation builds a fresh CallBudget from this clock, so budgets are never shared
    /// between operations.
    /// </summary>
    private readonly IActiveClock _activeClock;
    /// <summary>
    /// Handed to ServerTimeCall and ActivationCall for their waits; ForCurrentUser passes
    /// Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;
    /// <summary>
    /// Decides whether the owner of an open attempt is dead before Prepare finalizes that attempt.
    /// </summary>
    private readonly ProcessLiveness _liveness;

    /// <summary>
    /// The computer name frozen into a new intent's environment. A seam rather
    /// than a direct read.
    /// </summary>
    private readonly Func<string> _computerName;
    /// <summary>
    /// Used for finalizing interrupted attempts, receipt event times, server anchors and every
    /// high-water raise in Touch.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Every dependency, including time, pausing, liveness and the computer name, arrives here, so
    /// the instance methods read no ambient state themselves.
    /// </summary>
    public ActivationCoordinator(
        LicensingConfiguration configuration,
        RuntimeStore store,
        LicensingTransport transport,
        IActiveClock activeClock,
        Func<TimeSpan, CancellationToken, Task> pause,
        ProcessLiveness liveness,
        Func<string> computerName,
        Func<DateTimeOffset> now)
    {
        _configuration = configuration;
        _store = store;
        _transport = transport;
        _activeClock = activeClock;
        _pause = pause;
        _liveness = liveness;
        _computerName = computerName;
        _now = now;
    }

    /// <summary>
    /// Wires the per-user store, a transport on the configured base address, Task.Delay, the
    /// machine name and a licence clock.
    /// </summary>
    public static ActivationCoordinator ForCurrentUser(LicensingConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Created once and captured by the now lambda, so every _now call goes through this single
        // LicenseClock started with the tick count at construction.
        LicenseClock clock = new(new LicenseTimeBounds(AppInfo.BuildDate, null), null, Environment.TickCount64);
        return new ActivationCoordinator(
            configuration, RuntimeStore.ForCurrentUser(),
            new LicensingTransport(configuration.BaseAddress, LicensingTransport.CreateHandler(),
                49152, null),
            UnbiasedActiveClock.Instance, Task.Delay, new ProcessLiveness(),
            () => Environment.MachineName,
            () => clock.Now(DateTimeOffset.UtcNow, Environment.TickCount64));
    }

    /// <summary>
    /// A license time that cannot be established surfaces as
    /// "Temporarily unavailable".
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken token)
    {
        // Only LicenseTimeUnavailableException is mapped, whichever step throws it; cancellation
        // and any other exception reach the caller.
        try
        {
            return await ActivateWithTimeAsync(key, token);
        }
        catch (LicenseTimeUnavailableException)
        {
            return new ActivationResult(ActivationOutcome.TemporarilyUnavailable);
        }
    }

    private async Task<ActivationResult> ActivateWithTimeAsync(string key, CancellationToken token)
    {
        // A malformed key is rejected before the store or network is touched, with the same
        // outcome the server's InvalidCredentials gets.
        if (!WirePrimitives.IsLicenseKey(key))
            return new ActivationResult(ActivationOutcome.KeyNotRecognised);

        // Prepare may already have written a new chain or a finalized attempt; a non-null outcome
        // means stop before any network call.
        Preparation prepared = Prepare();
        if (prepared.Outcome is { } done) return new ActivationResult(done);

        // One budget covers the server-time bootstrap and every activation call that follows in
        // this operation.
        var budget = new CallBudget(_activeClock);
        // The bootstrap's dispatch summary is kept and merged with the handshake's, so Stop judges
        // NoConnection over both sets of dispatches.
        DispatchSummary bootstrap = await ServerTimeCall.EnsureAnchorAsync(
            _transport, _configuration.Trust, budget, _pause, token);
        // The key is held by this call and used by every later request in the operation.
        var call = new ActivationCall(_transport, _configuration.Trust, budget, _pause, key);
        if (Stop(await call.HandshakeAsync(token), DispatchSummaries.Merge(bootstrap, call.Dispatches))
            is { } failed)
            return failed;

        // ContinueAsync reads the store again instead of reusing state from Prepare, since Prepare
        // may have written.
        return await ContinueAsync(call, token);
    }

    public async Task<DeviceResendResult> ResendAsync(string key, CancellationToken token)
    {
        try
        {
            // As with activation, only an unavailable licence time is turned into a result here.
            return await ResendWithTimeAsync(key, token);
        }
        catch (LicenseTimeUnavailableException)
        {
            return new DeviceResendResult(DeviceResendOutcome.NotSent);
        }
    }

    private async Task<DeviceResendResult> ResendWithTimeAsync(string key, CancellationToken token)
    {
        // One result object serves every refusal; no refusal reason is given to the caller.
        var notSent = new DeviceResendResult(DeviceResendOutcome.NotSent);
        if (!WirePrimitives.IsLicenseKey(key)) return notSent;

        // A resend needs a valid store, a current marker and a pending-confirmation intent with an
        // id; anything else returns NotSent without touching the network.
        RuntimeSnapshot snapshot = _store.Read();
        if (snapshot.State != RuntimeStoreState.Ready
            || snapshot.Record.Marker.Current is not { } marker
            || snapshot.Record.Intent is not { State: IntentState.Pending,
                IntentId: { } intentId })
            return notSent;

        var budget = new CallBudget(_activeClock);
        // The bootstrap summary is discarded: a resend makes no distinction between network
        // failures and other failures.
        await ServerTimeCall.EnsureAnchorAsync(_transport, _configuration.Trust, budget, _pause, token);
        var call = new ActivationCall(_transport, _configuration.Trust, budget, _pause, key);
        // Every handshake answer other than HandshakeReady, including null, ends as NotSent.
        if (await call.HandshakeAsync(token) is not ActivationWireResult.HandshakeReady)
            return notSent;

        // Queued carries the mail and its next send time; TooSoon carries only the next send time;
        // ServerTime is whatever the call observed and may be null.
        return await call.ResendAsync(marker, intentId, token) switch
        {
            ActivationWireResult.ResendQueued queued => new DeviceResendResult(
                DeviceResendOutcome.Queued)
            {
                Mail = queued.Mail,
                NextSendAt = queued.Mail.NextSendAt,
                ServerTime = call.ServerTime
            },
            ActivationWireResult.ResendTooSoon tooSoon => new DeviceResendResult(
                DeviceResendOutcome.TooSoon)
            {
                NextSendAt = tooSoon.NextSendAt,
                ServerTime = call.ServerTime
            },
            _ => notSent
        };
    }

    /// <summary>
    /// What ends the activation before it is started. No handshake answer at
    /// all counts as no connection only when every dispatch failed on the
    /// network; otherwise the activation is incomplete.
    /// </summary>
    private static ActivationResult? Stop(
        ActivationWireResult handshake, DispatchSummary dispatches) => handshake switch
        {
            ActivationWireResult.HandshakeReady => null,
            ActivationWireResult.InvalidCredentials =>
                new ActivationResult(ActivationOutcome.KeyNotRecognised),
            ActivationWireResult.Revoked => new ActivationResult(ActivationOutcome.Revoked),
            null when dispatches == DispatchSummary.NetworkOnly =>
                new ActivationResult(ActivationOutcome.NoConnection),
            _ => new ActivationResult(ActivationOutcome.Incomplete)
        };

    /// <summary>
    /// Local state is settled before the network. An open attempt is finalized
    /// only after its owner is proven dead; a living one defers the activation.
    /// </summary>
    private Preparation Prepare()
    {
        // out-params cannot cross the delegate this method runs its outcome
        // through, hence the captured local.
        ActivationOutcome? outcome = null;
        // Execute hands the callback the current snapshot; returning null writes nothing,
        // returning a RuntimeWrite asks the store to commit it. The outcome is set only on paths
        // that must stop.
        RuntimeWriteStatus status = _store.Execute(snapshot =>
        {
            switch (snapshot.State)
            {
                // A store that cannot be read gets no write and no network call.
                case RuntimeStoreState.Unavailable:
                    outcome = ActivationOutcome.TemporarilyUnavailable;
                    return null;

                case RuntimeStoreState.Lost:
                    outcome = ActivationOutcome.InstallationIncomplete;
                    return null;

                // Conflicting copies go to support when none passes the trust check, otherwise the
                // activation is reported as incomplete.
                case RuntimeStoreState.Conflict:
                    outcome = RuntimeRecordSet.ConflictCandidates(snapshot.Copies, _configuration.Trust).Count == 0
                        ? ActivationOutcome.NeedsSupport : ActivationOutcome.Incomplete;
                    return null;

                // A first run creates a new chain with a fresh secret, leaves outcome null and so
                // lets the activation go on.
                case RuntimeStoreState.Empty:
                    return new RuntimeWrite(RuntimeWriteKind.NewChain,
                        RuntimeRecord.NewInstallation(WirePrimitives.NewSecret()));
            }

            // States not handled in the switch fall through to settling any open attempt.
            RuntimeRecord record = snapshot.Record;
            RuntimeAttempt? attempt = record.Authorization.Attempt;
            // With no open attempt there is nothing to settle and nothing is written.
            if (attempt is not { IsOpen: true }) return null;

            // Any answer other than Dead, whether alive or unknown, defers rather than finalizing
            // another process's attempt.
            if (_liveness.Check(attempt.Owner) != OwnerLiveness.Dead)
            {
                outcome = ActivationOutcome.TemporarilyUnavailable;
                return null;
            }

            // A null result means the interrupted attempt could not be finalized; the activation
            // is deferred and the record is left as it was.
            RuntimeRecord? finalized = AttemptFinalizer.FinalizeInterrupted(record, _now());
            if (finalized is null)
            {
                outcome = ActivationOutcome.TemporarilyUnavailable;
                return null;
            }
            return new RuntimeWrite(RuntimeWriteKind.Next, finalized);
        }).Status;

        // When the store rejects the write or fails to write its file, TemporarilyUnavailable replaces
        // whatever outcome the callback chose.
        if (status is RuntimeWriteStatus.Rejected or RuntimeWriteStatus.FileFailed)
            outcome = ActivationOutcome.TemporarilyUnavailable;

        // A null outcome tells the caller to proceed to the network.
        return new Preparation(outcome);
    }
    private async Task<ActivationResult> ContinueAsync(ActivationCall call, CancellationToken token)
    {
        // A fresh read after Prepare and the handshake; anything but Ready now ends as Incomplete.
        RuntimeSnapshot snapshot = _store.Read();
        if (snapshot.State != RuntimeStoreState.Ready) return new ActivationResult(ActivationOutcome.Incomplete);

        RuntimeRecord read = snapshot.Record;
        // Taken from the record before the intent is committed; non-null makes this a reissue,
        // which refuses rotations and must return the same licence and activation.
        VerifiedReceipt? reissueOnly = ReissueOnly(read);

        // No marker to present: nothing to start the activation from.
        string? current = read.Marker.Current;
        if (current is null) return new ActivationResult(ActivationOutcome.NeedsSupport);

        (string IntentId, string ComputerName, string? PriorIntent)? intent = CommitIntent(read, current);
        // Null means the computer name was rejected or the intent write did not commit.
        if (!intent.HasValue)
            return new ActivationResult(ActivationOutcome.Incomplete);
        var (intentId, computerName, priorIntent) = intent.Value;

        // The start presents the current marker together with the intent id and computer name
        // frozen into the intent.
        ActivationWireResult started = await call.StartAsync(current, intentId, computerName, token);
        switch (started)
        {
            // StoreSuccessor replaces the intent id with the server's pending.IntentId, which is
            // why that id, not intentId, is acknowledged next.
            case ActivationWireResult.RotationPending pending when reissueOnly is null:
                // A rotation is stored, then acknowledged under the successor marker.
                if (!StoreSuccessor(intentId, current, pending))
                    return new ActivationResult(ActivationOutcome.Incomplete);
                // No prior intent is passed on: after the rotation only the server's intent id is
                // accepted.
                return await AcknowledgeAsync(call, pending.IntentId, pending.SuccessorMarker,
                    computerName, reissueOnly, token);

            case ActivationWireResult.RotationPending:
                // A reissue cannot promote a successor marker.
                return new ActivationResult(ActivationOutcome.NeedsSupport);

            // A receipt straight from the start is finished under the marker that was presented.
            case ActivationWireResult.ReceiptReady ready:
                return await FinishAsync(call, ready, current, intentId, priorIntent, reissueOnly, token);

            default:
                // Every other answer, including gates and conflicts, is mapped by Refused with the
                // presented marker and intent.
                return Refused(started, current, intentId, computerName, call.ServerTime);
        }
    }

    private async Task<ActivationResult> AcknowledgeAsync(
        ActivationCall call, string intentId, string successor, string computerName,
        VerifiedReceipt? reissueOnly, CancellationToken token)
    {
        // A receipt is finished under the successor marker, so only a stored successor can become
        // confirmed; any other answer is mapped by Refused against the successor.
        return await call.RotationAckAsync(intentId, successor, token) switch
        {
            ActivationWireResult.ReceiptReady ready =>
                await FinishAsync(call, ready, successor, intentId, null, reissueOnly, token),
            var other => Refused(other, successor, intentId, computerName, call.ServerTime)
        };
    }

    /// <summary>
    /// Records a verified receipt and, when the presented marker is confirmed
    /// by it, acknowledges the receipt.
    /// </summary>
    private async Task<ActivationResult> FinishAsync(
        ActivationCall call, ActivationWireResult.ReceiptReady ready,
        string currentMarker, string intentId, string? priorIntent,
        VerifiedReceipt? reissueOnly, CancellationToken token)
    {
        // A receipt for a different licence than the handshake reported is never stored.
        if (!string.Equals(ready.LicenseId, call.LicenseId, StringComparison.Ordinal))
            return new ActivationResult(ActivationOutcome.Incomplete);

        // A returned intent must be this call's or the prior one.
        string? returned = ready.IntentId;
        if (returned is not null
            && !string.Equals(returned, intentId, StringComparison.Ordinal)
            && !string.Equals(returned, priorIntent, StringComparison.Ordinal))
            return new ActivationResult(ActivationOutcome.Incomplete);

        // A reissue must come back for the same license and activation.
        if (reissueOnly is not null
            && (!string.Equals(ready.LicenseId, reissueOnly.LicenseId, StringComparison.Ordinal)
                || !string.Equals(ready.ActivationId, reissueOnly.ActivationId, StringComparison.Ordinal)))
            return new ActivationResult(ActivationOutcome.NeedsSupport);

        // The server's intent id wins when present; otherwise this call's id is committed.
        string committedIntent = ready.IntentId ?? intentId;
        DateTimeOffset? serverTime = call.ServerTime;

        // Set inside the transaction so the acknowledgement follows what was actually written, not
        // the earlier read.
        bool confirmed = false;
        RuntimeTransaction transaction = _store.Execute(snapshot =>
        {
            // The record is re-checked here because other writers may have changed it during the
            // network calls.
            if (snapshot.State != RuntimeStoreState.Ready) return null;

            RuntimeRecord current = snapshot.Record;

            // The intent moved on while the call ran: not ours to touch.
            if (!string.Equals(current.Intent.IntentId, intentId, StringComparison.Ordinal)
                && !string.Equals(current.Intent.IntentId, priorIntent, StringComparison.Ordinal))
                return null;

            // A different stored marker aborts only when it is unconfirmed with no rotation id.
            // Otherwise the write goes ahead and ConfirmedBy keeps the stored marker, so confirmed
            // stays false and no acknowledgement is sent.
            if (!string.Equals(current.Marker.Current, currentMarker, StringComparison.Ordinal)
                && current.Marker is { Unconfirmed: true, RotationId: null })
                return null;

            RuntimeRecord next = ApplyReceipt(current, ready.Receipt, currentMarker, committedIntent,
                serverTime, _now());
            // Example: stored marker m1, presented m1, so next marker is m1 confirmed and this is
            // true. With stored m2 it stays false.
            confirmed = string.Equals(next.Marker.Current, currentMarker, StringComparison.Ordinal);
            return new RuntimeWrite(RuntimeWriteKind.Next, next);
        });

        // Nothing committed: the previous receipt and marker stay in charge.
        if (!transaction.FileCommitted)
            return new ActivationResult(ActivationOutcome.Incomplete);

        // The acknowledgement's answer does not change the outcome; the receipt is already stored.
        if (confirmed) await call.ReceiptAckAsync(ready.ActivationId, currentMarker, token);

        // The result is built from the receipt the server returned.
        return new ActivationResult(ActivationOutcome.Activated)
        {
            LicensedTo = ready.Receipt.BuyerName,
            Email = ready.Receipt.BuyerEmail,
            ActivationCode = ready.Receipt.ActivationCode
        };
    }

    private VerifiedReceipt? ReissueOnly(RuntimeRecord record)
    {
        // Behind a device confirmation gate the stored receipt is not used as a reissue base.
        if (record.EmailGate?.Reason == EmailGateReason.NewDeviceConfirmationRequired) return null;

        // Otherwise whatever the stored receipt's trust check yields decides the reissue; a
        // missing receipt gives null.
        return record.Receipt?.Check(_configuration.Trust);
    }

    /// <summary>
    /// Establishes the pending intent and its frozen environment before the call
    /// is sent. A pending intent in the same environment keeps its id and is
    /// not written again; otherwise the intent is written first.
    /// </summary>
    private (string IntentId, string ComputerName, string? PriorIntent)? CommitIntent(
        RuntimeRecord read, string marker)
    {
        // Read once per activation and frozen into the intent, so later steps use this value even
        // if the machine name changes.
        string computerName = _computerName();
        // A name the activation profile rejects ends as Incomplete before anything is written.
        if (!ActivationProfile.IsComputerName(computerName)) return null;

        // A pending intent moved to another machine is an adoption, and gets a
        // new id, only under a new-device-confirmation gate whose marker is
        // confirmed.
        bool adoption = read.Intent.State == IntentState.Pending
            && !string.Equals(read.Intent.Environment?.ComputerName, computerName, StringComparison.Ordinal)
            && read.EmailGate?.Reason == EmailGateReason.NewDeviceConfirmationRequired
            && !read.Marker.Unconfirmed;
        // Example: a pending intent P recorded on another machine with no confirmed device gate
        // keeps id P but gets the new environment written.
        bool reuse = read.Intent.State == IntentState.Pending && !adoption;
        // Example: a Current intent A gives a new id B, prior intent A and a write of pending B;
        // an adoption also gets a new id but no prior intent.
        string intentId = reuse ? read.Intent.IntentId! : WirePrimitives.NewId();
        // Only a Current intent is offered as prior, so FinishAsync can accept a receipt that
        // still names it.
        string? priorIntent = read.Intent.State == IntentState.Committed ? read.Intent.IntentId : null;

        // The same environment is already recorded: nothing to write.
        if (reuse && string.Equals(read.Intent.Environment?.ComputerName, computerName, StringComparison.Ordinal))
            return (intentId, computerName, priorIntent);

        // A compare-then-write: the write commits only if marker, intent state and intent id still
        // equal what was read before.
        if (!_store.Execute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready) return null;
            RuntimeRecord current = snapshot.Record;

            // A marker or intent that moved on belongs to another writer.
            if (!string.Equals(current.Marker.Current, marker, StringComparison.Ordinal)
                || current.Intent.State != read.Intent.State
                || !string.Equals(current.Intent.IntentId, read.Intent.IntentId, StringComparison.Ordinal))
                return null;

            // Touch raises the stored high water to now along with the new pending intent.
            RuntimeRecord next = Touch(current with
            {
                Intent = new RuntimeIntent
                {
                    IntentId = intentId,
                    Environment = new FrozenEnvironment(computerName),
                    State = IntentState.Pending
                } });
            return new RuntimeWrite(RuntimeWriteKind.Next, next);
        }).FileCommitted)
            return null;

        return (intentId, computerName, priorIntent);
    }

    /// <summary>
    /// Stores a rotation inside the store transaction, and only when this call's
    /// presented marker and intent are still the committed ones.
    /// </summary>
    private bool StoreSuccessor(string intentId, string presented,
        ActivationWireResult.RotationPending pending)
    {
        // Set inside the callback so a redelivery that needed no write still counts as stored.
        bool alreadyStored = false;
        RuntimeTransaction transaction = _store.Execute(snapshot =>
        {
            // The rotation is stored only while this call's pending intent and presented marker
            // are still the committed ones.
            if (snapshot.State != RuntimeStoreState.Ready) return null;
            RuntimeRecord current = snapshot.Record;
            if (current.Intent.State != IntentState.Pending
                || !string.Equals(current.Intent.IntentId, intentId, StringComparison.Ordinal)
                || !string.Equals(current.Marker.Current, presented, StringComparison.Ordinal))
                return null;

            // The successor starts unconfirmed with no rotation id and stays so until a receipt
            // presented under it confirms it.
            var marker = new RuntimeMarker { Current = pending.SuccessorMarker, Unconfirmed = true };
            // Keeps the intent's state and frozen environment and takes only the server's intent
            // id.
            RuntimeIntent intent = current.Intent with { IntentId = pending.IntentId };

            // Re-delivery over a stored triple converges: success with no write.
            if (current.Marker == marker && current.Intent == intent)
            {
                // An identical marker and intent from an earlier delivery returns success without
                // a second write.
                alreadyStored = true;
                return null;
            }

            RuntimeRecord next = Touch(current with
            {
                Intent = intent,
                Marker = marker
            });
            return new RuntimeWrite(RuntimeWriteKind.Next, next);
        });

        // True when already stored or when this write committed; a callback abort or failed commit
        // gives false.
        return alreadyStored || transaction.FileCommitted;
    }

    /// <summary>
    /// Maps a refused start or acknowledgement to its outcome, recording the
    /// email gate it carries. A device confirmation without a server time is
    /// incomplete.
    /// </summary>
    private ActivationResult Refused(
        ActivationWireResult result, string marker, string intentId,
        string computerName, DateTimeOffset? serverTime)
    {
        // Assigned only on the two gate paths below.
        RuntimeEmailGate? gate;
        switch (result)
        {
            case ActivationWireResult.InvalidCredentials:
                return new ActivationResult(ActivationOutcome.KeyNotRecognised);

            case ActivationWireResult.Revoked:
                return new ActivationResult(ActivationOutcome.Revoked);

            // Capability follows whether the server sent mail details: no mail gives Unavailable.
            case ActivationWireResult.NewDeviceConfirmationRequired device:
                gate = new RuntimeEmailGate(EmailGateReason.NewDeviceConfirmationRequired,
                    EmailGateSubject.License, device.LicenseId)
                    { Capability = device.Mail is null ? EmailCapability.Unavailable : EmailCapability.Available };
                // Without a server time, or if the gate does not commit, the confirmation is
                // reported as incomplete.
                if (serverTime is not { } sent || !RecordGate(gate))
                    return new ActivationResult(ActivationOutcome.Incomplete);
                return new ActivationResult(ActivationOutcome.DeviceConfirmationRequired)
                {
                    DeviceConfirmation = new DeviceConfirmation(device.Mail, sent)
                };

            // The gate's reason, subject and capability tokens are mapped to enums before
            // recording and for the email case.
            case ActivationWireResult.ActivationBlocked blocked:
                // The email case is returned only after its gate is stored.
                if (!RecordGate(Gate(blocked))) return new ActivationResult(ActivationOutcome.Incomplete);
                return new ActivationResult(ActivationOutcome.EmailRequired)
                {
                    EmailCase = new ActivationEmailCase(marker, intentId, new FrozenEnvironment(computerName),
                        GateReason(blocked.Reason), GateCapability(blocked.Capability),
                        GateSubject(blocked.SubjectKind), blocked.SubjectId)
                };

            // Only a marker_binding conflict goes to support; any other conflict falls to
            // Incomplete.
            case ActivationWireResult.Conflict { Reason: "marker_binding" }:
                return new ActivationResult(ActivationOutcome.NeedsSupport);

            default:
                return new ActivationResult(ActivationOutcome.Incomplete);
        }
    }

    /// <summary>
    /// The gate is written over whatever record is current; only a store that is not Valid refuses
    /// it.
    /// </summary>
    private bool RecordGate(RuntimeEmailGate gate) => _store.Execute(snapshot =>
    {
        if (snapshot.State != RuntimeStoreState.Ready) return null;
        RuntimeRecord next = Touch(snapshot.Record with { EmailGate = gate });
        return new RuntimeWrite(RuntimeWriteKind.Next, next);
    }).FileCommitted;

    /// <summary>
    /// Builds the stored gate from the same token mappings the email case uses, so both agree.
    /// </summary>
    private static RuntimeEmailGate Gate(ActivationWireResult.ActivationBlocked blocked) =>
        new(GateReason(blocked.Reason), GateSubject(blocked.SubjectKind), blocked.SubjectId)
        { Capability = GateCapability(blocked.Capability) };

    /// <summary>
    /// The record after a verified receipt: subject, receipt, confirmed marker,
    /// current intent, authorization and time, with any email gate cleared.
    /// </summary>
    internal static RuntimeRecord ApplyReceipt(RuntimeRecord record, VerifiedReceipt receipt,
        string currentMarker, string committedIntent, DateTimeOffset? serverTime, DateTimeOffset now)
    {
        // One event time serves the authorization change and the high-water raise.
        DateTimeOffset eventTime = LicenseClock.EventTime(now, record.Time.HighWater);
        return record with
        {
            Subject = new RuntimeSubject { LicenseId = receipt.LicenseId, ActivationId = receipt.ActivationId },
            Receipt = RuntimeReceipt.From(receipt),
            Marker = ConfirmedBy(record.Marker, currentMarker),
            Intent = record.Intent with { IntentId = committedIntent, State = IntentState.Committed },
            Authorization = AuthorizationAfterReceipt(record, receipt, eventTime),
            Time = WithServerTime(record.Time, serverTime, now, eventTime),
            EmailGate = null
        };
    }

    /// <summary>
    /// The stored authorization after a verified receipt. For the same license
    /// and activation, a recovery, email or device confirmation mode returns to
    /// normal or failure-linked; a different subject starts a clean
    /// authorization.
    /// </summary>
    internal static RuntimeAuthorization AuthorizationAfterReceipt(
        RuntimeRecord record, VerifiedReceipt receipt, DateTimeOffset completedAt)
    {
        // Example: same licence and activation, mode EmailGate and FailureCount 2 gives
        // Recovery; with FailureCount 0 it gives Scheduled.
        RuntimeAuthorization authorization = record.Authorization;
        if (string.Equals(record.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
            && string.Equals(record.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal))
        {
            // Any other mode for the same subject is kept unchanged.
            if (authorization.Mode is AuthorizationMode.Recovery
                or AuthorizationMode.EmailGate)
                authorization = authorization with
                {
                    Mode = authorization.FailureCount > 0
                        ? AuthorizationMode.Recovery : AuthorizationMode.Scheduled
                };
            return authorization;
        }

        // A different licence or activation clears failure history, success markers, scheduling
        // and the recovery step, and counts this completion as the last start.
        return authorization with
        {
            Mode = AuthorizationMode.Scheduled,
            FailureEvents = Array.Empty<FailureEvent>(),
            LastSuccessAt = null,
            LastSuccessAttemptId = null,
            LastCountedStart = completedAt,
            NextAllowedAt = null,
            RecoveryStep = 0
        };
    }

    /// <summary>
    /// Example: stored {Current m1, Unconfirmed true}, presented m1 gives a new marker with only
    /// Current m1 set; presented m2 returns the stored marker untouched.
    /// </summary>
    internal static RuntimeMarker ConfirmedBy(RuntimeMarker marker, string presented)
    {
        RuntimeMarker confirmed = new() { Current = presented };
        return string.Equals(marker.Current, presented, StringComparison.Ordinal) ? confirmed : marker;
    }

    internal static RuntimeTime WithServerTime(
        RuntimeTime time, DateTimeOffset? serverTime, DateTimeOffset now, DateTimeOffset eventTime)
    {
        // The existing anchor is kept unless a newer server time arrives.
        ServerAnchor? anchor = time.ServerAnchor;
        // The event time is always offered to the high water, with or without a server time.
        DateTimeOffset? highWater = LicenseClock.RaiseHighWater(time.HighWater, eventTime);

        if (serverTime is { } sent)
        {
            // One canonical shape regardless of the offset on the wire.
            sent = WirePrimitives.TruncateToMilliseconds(sent);
            // Example: anchored at 10:00:00.000, a server time of 09:59:00 keeps the old anchor;
            // 10:00:01 replaces it and pairs it with now.
            if (anchor is null || sent > anchor.ServerTime)
                anchor = new ServerAnchor(sent, WirePrimitives.TruncateToMilliseconds(now));
            // The server time is offered to the high water too, even when the anchor is kept.
            highWater = LicenseClock.RaiseHighWater(highWater, sent);
        }

        return time with { ServerAnchor = anchor, HighWater = highWater };
    }

    /// <summary>
    /// Every write made by this coordinator goes through Touch or ApplyReceipt, so each commit
    /// offers the current time to the high water.
    /// </summary>
    private RuntimeRecord Touch(RuntimeRecord record) =>
        record with { Time = record.Time with { HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, _now()) } };

    /// <summary>
    /// Each vocabulary is closed: the wire profiles let no other token through.
    /// </summary>
    internal static EmailGateReason GateReason(string reason) => reason switch
    {
        "burned_marker" => EmailGateReason.BurnedMarker,
        "marker_mismatch" => EmailGateReason.MarkerMismatch,
        "rotation_threshold" => EmailGateReason.RotationThreshold,
        "replacement_required" => EmailGateReason.ReplacementRequired,
        "recovery_required" => EmailGateReason.RecoveryRequired,
        "new_device_confirmation_required" => EmailGateReason.NewDeviceConfirmationRequired,
        _ => throw new UnreachableException("The profiles let no other gate reason through.")
    };

    /// <summary>
    /// Closed like the other vocabularies; an unknown subject kind throws instead of mapping to a
    /// default.
    /// </summary>
    internal static EmailGateSubject GateSubject(string kind) => kind switch
    {
        "activation" => EmailGateSubject.Activation,
        "activation_intent" => EmailGateSubject.ActivationIntent,
        "license" => EmailGateSubject.License,
        _ => throw new UnreachableException("The profiles let no other gate subject through.")
    };

    /// <summary>
    /// Closed in the same way; an unknown capability token throws.
    /// </summary>
    internal static EmailCapability GateCapability(string capability) => capability switch
    {
        "email_workflow_available" => EmailCapability.Available,
        "email_workflow_unavailable" => EmailCapability.Unavailable,
        _ => throw new UnreachableException("The profiles let no other capability through.")
    };

    /// <summary>
    /// What local preparation resolved before anything was sent: an outcome
    /// when the activation cannot proceed.
    /// </summary>
    private sealed record Preparation(ActivationOutcome? Outcome);
}
