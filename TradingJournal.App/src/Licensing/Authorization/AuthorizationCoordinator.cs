/*
 * Authorises the stored licence with the server in three stages. Begin opens a recorded attempt in
 * one store transaction. CallAsync then runs a handshake followed by a start or a rotation
 * acknowledgment over one shared call with an operation budget, and Succeed, Terminal or Fail
 * closes the attempt. Every later store change goes through Write, which commits only while that
 * same attempt is still open and, when a marker is presented, the stored marker still equals it; a
 * moved marker routes the close to Discarded. The device marker rotates by first storing the
 * successor as unconfirmed, acknowledging it, then making it current. The high-water time only
 * rises, except where Succeed applies a downward server correction.
 */
using TradingJournal.App.Licensing.Activation;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;
using WirePrimitives = TradingJournal.Core.Licensing.Wire.WirePrimitives;

namespace TradingJournal.App.Licensing.Authorization;

/// <summary>
/// Runs the authorization phases against the server.
/// </summary>
internal sealed class AuthorizationCoordinator
{
    /// <summary>
    /// Caps the server operations counted on one attempt's call; StartAsync's loop and
    /// AcknowledgeAsync's guard both read the same counter, so the start/acknowledge cycle between
    /// them is bounded by this one number.
    /// </summary>
    internal const int MaxOperations = 8;

    /// <summary>
    /// In-memory handle for one run: the stored attempt id that Write matches against, plus the
    /// call whose operation count and server time every stage shares.
    /// </summary>
    private sealed record Attempt(string Id, AttemptKind Kind, AuthorizationCall Call);

    /// <summary>
    /// Values captured inside Begin's transaction. RotationId and Generation come from the stored
    /// marker and are non-null when an earlier run stored a successor and left it unconfirmed.
    /// </summary>
    private sealed record Begun(
        string AttemptId,
        string LicenseId,
        string ActivationId,
        string Marker,
        string? RotationId,
        long? Generation);

    /// <summary>
    /// How a Write transaction ended; the closing methods map each case to an outcome.
    /// </summary>
    private enum Written
    {
        /// <summary>
        /// The store committed the changed record.
        /// </summary>
        Committed,
        /// <summary>
        /// The stored attempt is closed or has another id, so this run no longer owns the record.
        /// </summary>
        NotThisAttempt,
        /// <summary>
        /// The stored marker differs from the one presented, so the marker was changed first.
        /// </summary>
        MarkerMoved,
        /// <summary>
        /// Default result: the store was not current, the change returned null, or the commit did
        /// not happen.
        /// </summary>
        Refused
    }

    private readonly LicensingConfiguration _configuration;
    private readonly RuntimeStore _store;
    private readonly LicensingTransport _transport;
    private readonly IActiveClock _activeClock;
    /// <summary>
    /// Passed to the time anchor and to the call; the calls use it for their waits.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;
    /// <summary>
    /// Stamped as the owner of each attempt opened in Begin.
    /// </summary>
    private readonly Func<AttemptOwner> _owner;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Read only when Succeed applies a downward correction; it feeds CorrectionTarget.
    /// </summary>
    private readonly Func<DateTimeOffset?> _systemClock;

    /// <param name="systemClock">The settled trusted time; absent means none.</param>
    public AuthorizationCoordinator(
        LicensingConfiguration configuration,
        RuntimeStore store,
        LicensingTransport transport,
        IActiveClock activeClock,
        Func<TimeSpan, CancellationToken, Task> pause,
        Func<AttemptOwner> owner,
        Func<DateTimeOffset> now,
        Func<DateTimeOffset?>? systemClock = null)
    {
        _configuration = configuration;
        _store = store;
        _transport = transport;
        _activeClock = activeClock;
        _pause = pause;
        _owner = owner;
        _now = now;
        // With no clock supplied, CorrectionTarget always falls back to the server instant.
        _systemClock = systemClock ?? (() => null);
    }

    /// <summary>
    /// Checks run in a fixed order: a changed transaction id wins over an unwritten store, and both
    /// win over a plain refusal, so callers learn why no call was made.
    /// </summary>
    public async Task<AuthorizationOutcome> AuthorizeAsync(AttemptKind kind, string? expectedTransactionId, CancellationToken token)
    {
        Begun? begun;
        bool changed;
        bool notWritten;
        try
        {
            (begun, changed, notWritten) = Begin(kind, expectedTransactionId);
        }
        catch (LicenseTimeUnavailableException)
        {
            // The clock failed before anything was stored, so no attempt exists to end.
            return AuthorizationOutcome.NotStarted;
        }

        if (changed)
        {
            return AuthorizationOutcome.StateChanged;
        }

        if (notWritten)
        {
            return AuthorizationOutcome.NotWritten;
        }

        if (begun is null)
        {
            return AuthorizationOutcome.NotStarted;
        }

        // From here on an attempt is open in the store; the time exception maps to Unrecorded
        // because this method does not end that attempt.
        try
        {
            return await CallAsync(kind, begun, token);
        }
        catch (LicenseTimeUnavailableException)
        {
            return AuthorizationOutcome.Unrecorded;
        }
    }

    private async Task<AuthorizationOutcome> CallAsync(AttemptKind kind, Begun begun, CancellationToken token)
    {
        var budget = new CallBudget(_activeClock);
        // The server time anchor is settled before the authorization call is built, and it spends
        // from the same budget.
        await ServerTimeCall.EnsureAnchorAsync(_transport, _configuration.Trust, budget, _pause, token);
        var call = new AuthorizationCall(
            _transport, _configuration.Trust, budget, _pause,
            begun.LicenseId, begun.ActivationId);
        var attempt = new Attempt(begun.AttemptId, kind, call);

        AuthorizationWireResult first = await call.HandshakeAsync(begun.Marker, token);
        // A terminal first answer closes the attempt with the same marker that was presented.
        if (AttemptClassifier.Classify(first) == CallEnding.Terminal)
        {
            return Terminal(attempt, first, begun.Marker);
        }

        if (first is not AuthorizationWireResult.SessionReady)
        {
            return Fail(attempt, begun.Marker);
        }

        // A successor stored but left unconfirmed by an earlier run is acknowledged first instead
        // of starting over, so its rotation is completed rather than repeated. StoreSuccessor
        // writes Generation together with RotationId, which the non-null read relies on.
        return begun.RotationId is not null
            ? await AcknowledgeAsync(attempt, begun.RotationId, begun.Generation!.Value, begun.Marker, token)
            : await StartAsync(attempt, begun.Marker, token);
    }

    /// <summary>Counts, marks and stamps as one write.</summary>
    private (Begun? Begun, bool Changed, bool NotWritten) Begin(AttemptKind kind, string? expected)
    {
        // Both locals are set inside the store callback and read after Execute returns.
        Begun? begun = null;
        bool changed = false;
        RuntimeTransaction ended = _store.Execute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready)
            {
                return null;
            }

            // A Current snapshot is taken to carry a record.
            RuntimeRecord record = snapshot.Record!;
            // The caller's expected transaction id must equal the stored one; any difference means
            // the record moved since the caller looked, reported as StateChanged.
            if (!string.Equals(record.TransactionId, expected, StringComparison.Ordinal))
            {
                changed = true;
                return null;
            }

            // The receipt must pass the trust check and name the same licence and activation as
            // the record, a marker must exist, the mode must allow this kind, and no other attempt
            // may be open.
            VerifiedReceipt? receipt = record.Receipt?.Check(_configuration.Trust);
            string? marker = record.Marker.Current;
            if (receipt is null
                || !string.Equals(record.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
                || !string.Equals(record.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal)
                || marker is null
                || !MayCall(record.Authorization.Mode, kind)
                || record.Authorization.Attempt is { IsOpen: true })
            {
                return null;
            }

            // A rotation still open has no address of its own to use.
            if (record.Marker is { Unconfirmed: true, RotationId: null })
            {
                return null;
            }

            // One reading of the clock serves as both the attempt's start and the high-water raise
            // in Touch, so the two agree.
            DateTimeOffset attemptStart = _now();
            var fresh = new RuntimeAttempt
            {
                AttemptId = WirePrimitives.NewId(),
                Kind = kind,
                StartedAt = WirePrimitives.TruncateToMilliseconds(attemptStart),
                Owner = _owner()
            };
            begun = new Begun(
                fresh.AttemptId, receipt.LicenseId, receipt.ActivationId, marker,
                record.Marker.RotationId, record.Marker.Generation);

            RuntimeAuthorization authorization = record.Authorization with { Attempt = fresh };
            // Only Counted attempts move LastCountedStart; a Recovery attempt (an e-mail recheck) opens
            // without counting it.
            if (kind == AttemptKind.Counted)
            {
                authorization = authorization with { LastCountedStart = fresh.StartedAt };
            }

            return new RuntimeWrite(RuntimeWriteKind.Next, Touch(record with { Authorization = authorization }, attemptStart));
        });

        // Begun is returned only when the file committed, so the server is never called for an
        // attempt that was not recorded. A write the store could not make is reported apart from
        // a plain refusal.
        return (ended.FileCommitted ? begun : null, changed,
            ended.Status is RuntimeWriteStatus.FileFailed or RuntimeWriteStatus.ProtectFailed);
    }

    /// <summary>
    /// Scheduled and Recovery allow any kind; Revoked allows only Counted; EmailGate allows only
    /// Recovery. For example, EmailGate with Counted returns
    /// false, so Begin writes nothing.
    /// </summary>
    private static bool MayCall(AuthorizationMode mode, AttemptKind kind) =>
        mode is AuthorizationMode.Scheduled or AuthorizationMode.Recovery
        || (mode == AuthorizationMode.Revoked && kind == AttemptKind.Counted)
        || (mode == AuthorizationMode.EmailGate && kind == AttemptKind.Recovery);

    private async Task<AuthorizationOutcome> StartAsync(
        Attempt attempt,
        string marker,
        CancellationToken token)
    {
        // No path spins locally, so the operation budget is what ends a loop.
        while (attempt.Call.Operations < MaxOperations)
        {
            // Every pass sends the same marker; only a RotationPending answer brings a new one.
            AuthorizationWireResult result = await attempt.Call.StartAsync(marker, token);
            switch (result)
            {
                case AuthorizationWireResult.Active:
                    return Succeed(attempt, marker);
                case AuthorizationWireResult.RotationPending pending:
                {
                    // The successor is stored before it is acknowledged, so a crash after this
                    // point leaves a rotation that CallAsync resumes on the next run.
                    Written written = StoreSuccessor(attempt, marker, pending);
                    return written == Written.Committed
                        ? await AcknowledgeAsync(attempt, pending.RotationId, pending.Generation, pending.SuccessorMarker, token)
                        : NotCommitted(attempt, written, marker);
                }
                // The server asked for a fresh request; the loop sends one while budget remains.
                case AuthorizationWireResult.RotationDueNewRequest:
                    continue;
                default:
                    return AttemptClassifier.Classify(result) == CallEnding.Terminal
                        ? Terminal(attempt, result, marker)
                        : Fail(attempt, marker);
            }
        }

        return Fail(attempt, marker);
    }

    private async Task<AuthorizationOutcome> AcknowledgeAsync(
        Attempt attempt,
        string rotationId,
        long generation,
        string successor,
        CancellationToken token)
    {
        // Acknowledge and Start call each other, so this check stops that cycle once the shared
        // count reaches MaxOperations.
        if (attempt.Call.Operations >= MaxOperations)
        {
            return Fail(attempt, successor);
        }

        // From here the successor is the marker presented to every close, because StoreSuccessor
        // or an earlier run made it the stored current marker.
        AuthorizationWireResult result = await attempt.Call.RotationAckAsync(rotationId, generation, successor, token);
        switch (result)
        {
            case AuthorizationWireResult.Active:
                return Succeed(attempt, successor);
            case AuthorizationWireResult.CompletionConfirmedRotationDue:
            {
                // The successor is confirmed in the store before the new start, and only that
                // start can ask for another rotation.
                Written written = MakeCurrent(attempt, successor);
                return written == Written.Committed
                    ? await StartAsync(attempt, successor, token)
                    : NotCommitted(attempt, written, successor);
            }
            default:
                return AttemptClassifier.Classify(result) == CallEnding.Terminal
                    ? Terminal(attempt, result, successor)
                    : Fail(attempt, successor);
        }
    }

    /// <summary>
    /// Presents the old marker, so the write fails as MarkerMoved if storage already moved. The new
    /// marker is unconfirmed and carries the rotation id and generation that the acknowledgment
    /// needs.
    /// </summary>
    private Written StoreSuccessor(Attempt attempt, string presented, AuthorizationWireResult.RotationPending pending) =>
        Write(attempt, presented, (record, now) => Touch(record with
        {
            Marker = new RuntimeMarker
            {
                Current = pending.SuccessorMarker,
                Unconfirmed = true,
                RotationId = pending.RotationId,
                Generation = pending.Generation
            },
            Time = WithServerTime(record.Time, attempt.Call.ServerTime, now)
        }, now));

    /// <summary>
    /// Presents the successor, which must still be the stored marker, and then stores it confirmed
    /// with no rotation fields.
    /// </summary>
    private Written MakeCurrent(Attempt attempt, string successor) =>
        Write(attempt, successor, (record, now) => Touch(record with
        {
            Marker = new RuntimeMarker { Current = successor },
            Time = WithServerTime(record.Time, attempt.Call.ServerTime, now)
        }, now));

    /// <summary>
    /// Closes as authorized: failure events cleared, recovery step reset, next-allowed cleared, and
    /// the presented marker stored confirmed.
    /// </summary>
    private AuthorizationOutcome Succeed(Attempt attempt, string current) =>
        Finish(attempt, current, AuthorizationOutcome.Success, (record, now) =>
        {
            DateTimeOffset? servedAt = attempt.Call.ServerTime;
            RuntimeAuthorization authorization = record.Authorization;
            RuntimeTime time;
            // By default the success time is the event time from now and the stored high-water.
            DateTimeOffset ended = LicenseClock.EventTime(now, record.Time.HighWater);
            // A server instant judged a downward correction of now replaces the event time with
            // CorrectionTarget. That target becomes the high-water directly, which is the only
            // place the high-water may fall, and also becomes LastCountedStart.
            if (servedAt is { } served && LicenseClock.IsDownwardCorrection(now, served))
            {
                ended = CorrectionTarget(served, _systemClock());
                time = WithServerTime(record.Time, servedAt, now) with { HighWater = ended };
                authorization = authorization with { LastCountedStart = ended };
            }
            else
            {
                // Without a correction the high-water only rises, to the event time and to now.
                time = Raised(WithServerTime(record.Time, servedAt, now), ended, now);
            }
            // In the correction branch, last success, last counted start, attempt completion and
            // high-water all hold one instant, which is the exact shape CorrectedTo looks for.
            return record with
            {
                Marker = new RuntimeMarker { Current = current },
                Authorization = authorization with
                {
                    Mode = AuthorizationMode.Scheduled,
                    FailureEvents = [],
                    LastSuccessAt = ended,
                    LastSuccessAttemptId = attempt.Id,
                    RecoveryStep = 0,
                    NextAllowedAt = null,
                    Attempt = authorization.Attempt! with
                    {
                        Outcome = AttemptOutcome.Success,
                        CompletedAt = ended,
                        FailureApplied = false
                    }
                },
                Time = time,
                EmailGate = WithoutAuthorizationGate(record)
            };
        });

    /// <summary>
    /// Ends the attempt as Terminal without changing the marker, and sets the mode from the server
    /// answer.
    /// </summary>
    private AuthorizationOutcome Terminal(
        Attempt attempt,
        AuthorizationWireResult result,
        string presented) =>
        Finish(attempt, presented, AuthorizationOutcome.Terminal, (record, now) =>
        {
            DateTimeOffset ended = LicenseClock.EventTime(now, record.Time.HighWater);
            RuntimeTime time = Raised(WithServerTime(record.Time, attempt.Call.ServerTime, now), ended, now);
            RuntimeAuthorization authorization = record.Authorization with
            {
                Attempt = record.Authorization.Attempt! with
                {
                    Outcome = AttemptOutcome.Terminal,
                    CompletedAt = ended,
                    FailureApplied = false
                }
            };
            // EmailRequired stores the EmailGate mode and a new gate built from the answer; Revoked
            // stores Revoked; every other terminal answer becomes ActivationAbsent.
            return record with
            {
                Authorization = result switch
                {
                    AuthorizationWireResult.EmailRequired => authorization with
                    {
                        Mode = AuthorizationMode.EmailGate
                    },
                    AuthorizationWireResult.Revoked => authorization with
                    {
                        Mode = AuthorizationMode.Revoked
                    },
                    _ => authorization with { Mode = AuthorizationMode.ActivationAbsent }
                },
                Time = time,
                EmailGate = result switch
                {
                    AuthorizationWireResult.EmailRequired required => new RuntimeEmailGate(
                        ActivationCoordinator.GateReason(required.Reason),
                        EmailGateSubject.Activation,
                        required.ActivationId)
                    {
                        Capability = ActivationCoordinator.GateCapability(required.Capability)
                    },
                    _ => WithoutAuthorizationGate(record)
                }
            };
        });

    /// <summary>
    /// An email gate belongs to the authorization meaning it describes: a
    /// record moved out of that meaning clears it, and one that keeps it
    /// keeps it.
    /// </summary>
    private static RuntimeEmailGate? WithoutAuthorizationGate(RuntimeRecord record) =>
        record.Authorization.Mode == AuthorizationMode.EmailGate ? null : record.EmailGate;

    /// <summary>
    /// Ends the attempt through AttemptClassifier.EndWithoutSuccess and reports Unverifiable only
    /// when that ending applied a failure.
    /// </summary>
    private AuthorizationOutcome Fail(Attempt attempt, string presented)
    {
        bool failureApplied = false;
        Written written = Write(attempt, presented,
            (record, now) =>
            {
                // A null here writes nothing, so Write keeps Refused and the outcome is
                // Unrecorded.
                RuntimeRecord? failed = AttemptClassifier.EndWithoutSuccess(record, now);
                if (failed is null)
                {
                    return null;
                }

                RuntimeAttempt ended = failed.Authorization.Attempt!;
                failureApplied = ended.FailureApplied;
                return failed with
                {
                    Time = Raised(WithServerTime(failed.Time, attempt.Call.ServerTime, now), ended.CompletedAt!.Value, now)
                };
            });
        // Committed gives Unverifiable or Unrecorded; MarkerMoved retries the close through
        // Discarded; Refused gives Unrecorded; NotThisAttempt gives StateChanged.
        return written == Written.Committed
            ? (failureApplied ? AuthorizationOutcome.Unverifiable : AuthorizationOutcome.Unrecorded)
            : written == Written.MarkerMoved
                ? Discarded(attempt)
                : written == Written.Refused ? AuthorizationOutcome.Unrecorded : AuthorizationOutcome.StateChanged;
    }

    /// <summary>Marker storage changed first; the marker is not checked again.</summary>
    private AuthorizationOutcome Discarded(Attempt attempt)
    {
        bool failureApplied = false;
        Written ending = Write(attempt, presented: null,
            (record, now) =>
            {
                RuntimeRecord? failed = AttemptClassifier.EndWithoutSuccess(record, now);
                if (failed is null)
                {
                    return null;
                }

                RuntimeAttempt ended = failed.Authorization.Attempt!;
                failureApplied = ended.FailureApplied;
                // The call's server time is not merged here; only the high-water is raised.
                return failed with { Time = Raised(failed.Time, ended.CompletedAt!.Value, now) };
            });
        return ending == Written.Committed
            ? (failureApplied ? AuthorizationOutcome.Unverifiable : AuthorizationOutcome.Unrecorded)
            : ending == Written.Refused ? AuthorizationOutcome.Unrecorded : AuthorizationOutcome.StateChanged;
    }

    /// <summary>
    /// A moved marker skips the marker check through Discarded; any other failed write still ends
    /// the attempt through Fail.
    /// </summary>
    private AuthorizationOutcome NotCommitted(Attempt attempt, Written written, string presented) =>
        written == Written.MarkerMoved ? Discarded(attempt) : Fail(attempt, presented);

    /// <summary>
    /// Maps a write to the outcome the same way Fail does, except that a committed write returns
    /// the given outcome.
    /// </summary>
    private AuthorizationOutcome Finish(
        Attempt attempt,
        string? presented,
        AuthorizationOutcome outcome,
        Func<RuntimeRecord, DateTimeOffset, RuntimeRecord?> finish)
    {
        Written written = Write(attempt, presented, finish);
        return written == Written.Committed
            ? outcome
            : written == Written.MarkerMoved ? Discarded(attempt)
                : written == Written.Refused ? AuthorizationOutcome.Unrecorded : AuthorizationOutcome.StateChanged;
    }

    /// <summary>
    /// The single committed exit.
    /// </summary>
    private Written Write(
        Attempt attempt,
        string? presented,
        Func<RuntimeRecord, DateTimeOffset, RuntimeRecord?> change)
    {
        // Left as Refused unless the callback names a more exact reason.
        Written result = Written.Refused;
        RuntimeTransaction committed = _store.Execute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready)
            {
                return null;
            }

            RuntimeRecord record = snapshot.Record!;
            RuntimeAttempt? runtimeAttempt = record.Authorization.Attempt;
            // Ownership check: the stored attempt must be open and carry this run's id, so a newer
            // run or an attempt already ended is never overwritten.
            if (runtimeAttempt is not { IsOpen: true }
                || !string.Equals(runtimeAttempt.AttemptId, attempt.Id, StringComparison.Ordinal))
            {
                result = Written.NotThisAttempt;
                return null;
            }

            // A null presented marker skips this check, which only Discarded uses.
            if (presented is not null
                && !string.Equals(record.Marker.Current, presented, StringComparison.Ordinal))
            {
                result = Written.MarkerMoved;
                return null;
            }

            // The clock is read inside the transaction, so the time applied matches the record it
            // changes.
            RuntimeRecord? next = change(record, _now());
            return next is null ? null :
                new RuntimeWrite(RuntimeWriteKind.Next, next);
        });
        // A commit outranks any reason set earlier; otherwise the reason stands.
        return committed.FileCommitted ? Written.Committed : result;
    }

    /// <summary>
    /// Without a server instant from the call, the stored time is left as it is.
    /// </summary>
    private static RuntimeTime WithServerTime(RuntimeTime time, DateTimeOffset? serverTime, DateTimeOffset now) =>
        serverTime is { } served
            ? ActivationCoordinator.WithServerTime(time, served, now, WirePrimitives.TruncateToMilliseconds(now))
            : time;

    /// <summary>
    /// Raises twice, so the result is at least the old high-water, the event time and now.
    /// </summary>
    private static RuntimeTime Raised(RuntimeTime time, DateTimeOffset eventTime, DateTimeOffset now) =>
        time with
        {
            HighWater = LicenseClock.RaiseHighWater(LicenseClock.RaiseHighWater(time.HighWater, eventTime), now)
        };

    /// <summary>
    /// Raises the high-water to now and never lowers it.
    /// </summary>
    private static RuntimeRecord Touch(RuntimeRecord record, DateTimeOffset now) =>
        record with
        {
            Time = record.Time with { HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, now) }
        };

    /// <summary>
    /// What a verification ended at moves to the current valid system
    /// clock only when that clock is later than the server instant;
    /// otherwise to the ended server instant.
    /// </summary>
    internal static DateTimeOffset CorrectionTarget(DateTimeOffset serverTime, DateTimeOffset? validSystemClock) =>
        WirePrimitives.TruncateToMilliseconds(
            validSystemClock is { } valid && valid > serverTime ? valid : serverTime);

    /// <summary>
    /// The instant a downward correction left the record at, when the
    /// record is the settled shape of exactly such a verification: an
    /// authorized environment whose last success, last counted start,
    /// latest attempt and high-water are one instant. A correction moves
    /// down in one transaction that ends at that shape, so anything short
    /// of it — another gesture's raise — keeps its raised value.
    /// </summary>
    internal static DateTimeOffset? CorrectedTo(RuntimeRecord record)
    {
        // Any missing field, an attempt whose outcome is not Success, or any of the four instants
        // differing returns null, so a later raise by another gesture is kept.
        if (record.Authorization is not
            {
                LastSuccessAt: { } success,
                LastCountedStart: { } started,
                Attempt: { Outcome: TradingJournal.Core.Licensing.Runtime.AttemptOutcome.Success, CompletedAt: { } ended }
            }
            || started != success || ended != success || record.Time.HighWater != success)
        {
            return null;
        }

        return success;
    }
}
