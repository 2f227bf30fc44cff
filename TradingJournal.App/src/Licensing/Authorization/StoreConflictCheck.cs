/*
 * Settles a licensing store conflict between two stored marker copies by asking the license server
 * about each candidate in turn and writing one chosen record back. CheckAsync wraps the work and
 * turns a LicenseTimeUnavailableException into NotWritten. CheckWithTimeAsync builds the candidate
 * list, gives each candidate its own call budget, ensures the time anchor, runs an authorization
 * handshake and keeps the highest server time any call reported. Settle then runs inside the
 * store's transaction. It first confirms the marker copies still match the snapshot the question
 * was asked about, then writes a resolve record at the winner's place.
 */
namespace TradingJournal.App.Licensing.Authorization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradingJournal.App.Licensing.Activation;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

/// <summary>
/// Settles a conflict between two stored marker copies. Each candidate is
/// asked through an authorization handshake, and the first one the server
/// hands a session wins. When every candidate was answered without a session,
/// the first candidate settles the conflict; when any went unanswered, the
/// stored file is left alone and a later check asks again.
/// </summary>
internal sealed class StoreConflictCheck(
    LicensingConfiguration configuration,
    RuntimeStore store,
    LicensingTransport transport,
    IActiveClock activeClock,
    Func<TimeSpan, CancellationToken, Task> pause,
    Func<DateTimeOffset> now,
    Func<AttemptOwner, OwnerLiveness>? liveness = null)
{
    private readonly LicensingConfiguration _configuration = configuration;
    private readonly RuntimeStore _store = store;
    private readonly LicensingTransport _transport = transport;
    private readonly IActiveClock _activeClock = activeClock;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause = pause;
    private readonly Func<DateTimeOffset> _now = now;
    /// <summary>
    /// Without a liveness function, every attempt owner is treated as active when open attempts are
    /// carried over.
    /// </summary>
    private readonly Func<AttemptOwner, OwnerLiveness> _liveness =
        liveness ?? (static _ => OwnerLiveness.Alive);

    public async Task<ConflictCheckOutcome> CheckAsync(RuntimeSnapshot snapshot, CancellationToken token)
    {
        try
        {
            return await CheckWithTimeAsync(snapshot, token);
        }
        catch (LicenseTimeUnavailableException)
        {
            // Without a trusted time nothing is written.
            return ConflictCheckOutcome.NotWritten;
        }
    }

    private async Task<ConflictCheckOutcome> CheckWithTimeAsync(
        RuntimeSnapshot snapshot,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The candidates come from the snapshot's copies under the configured trust. An empty list
        // means there is nothing to ask about, so nothing is written.
        IReadOnlyList<ConflictCandidate> candidates =
            RuntimeRecordSet.ConflictCandidates(snapshot.Copies, _configuration.Trust);
        if (candidates.Count == 0)
        {
            return ConflictCheckOutcome.NoCandidate;
        }

        bool unanswered = false;
        DateTimeOffset? serverTime = null;
        foreach (ConflictCandidate candidate in candidates)
        {
            // Each candidate's handshake runs against a fresh budget, and the anchor is ensured
            // before every handshake rather than once for the loop.
            var budget = new CallBudget(_activeClock);
            await ServerTimeCall.EnsureAnchorAsync(_transport, _configuration.Trust, budget, _pause, token);

            var call = new AuthorizationCall(
                _transport, _configuration.Trust, budget, _pause,
                candidate.LicenseId, candidate.ActivationId);
            AuthorizationWireResult result = await call.HandshakeAsync(candidate.Marker, token);
            DateTimeOffset? callTime = call.ServerTime;
            // The highest instant is kept across all candidates, including calls that ended
            // without a session. A call that reports no server time leaves the value unchanged.
            if (callTime is { } callInstant && (serverTime is null || callInstant > serverTime.Value))
            {
                serverTime = callInstant;
            }

            // The first SessionReady settles at once, and the remaining candidates are not asked.
            if (result is AuthorizationWireResult.SessionReady)
            {
                return Settle(snapshot, candidate, serverTime, ConflictCheckOutcome.Resolved);
            }

            // A null result means no verified answer arrived within the budget. It blocks the
            // fallback settlement, but the loop still asks the remaining candidates.
            if (result is null)
            {
                unanswered = true;
            }
        }

        // Example: if both candidates were answered without a session, candidates[0] is settled as
        // ResolvedWithoutYes. If the second had returned null, nothing is written and Unanswered
        // is returned.
        return unanswered
            ? ConflictCheckOutcome.Unanswered
            : Settle(snapshot, candidates[0], serverTime, ConflictCheckOutcome.ResolvedWithoutYes);
    }

    private ConflictCheckOutcome Settle(
        RuntimeSnapshot decidedOn,
        ConflictCandidate winner,
        DateTimeOffset? serverTime,
        ConflictCheckOutcome settled)
    {
        // Set inside the transaction delegate so that a store that moved on is reported as
        // Changed, distinct from a write that did not commit.
        bool changed = false;
        RuntimeTransaction settlement = _store.Execute(snapshot =>
        {
            // A store that is no longer conflicted, or whose marker copies
            // changed since the question was asked, holds a different
            // ownership than the one asked about; the next settlement asks
            // again.
            if (snapshot.State != RuntimeStoreState.Conflict
                || !SameMarkerCopies(snapshot.Copies, decidedOn.Copies))
            {
                changed = true;
                return null;
            }

            // Holds the readable records from the marker places other than the winner's. Places
            // whose copy cannot be read as a record are dropped by OfType.
            IReadOnlyList<RuntimeRecord> others = new[]
            {
                RuntimePlace.File, RuntimePlace.Registry,
            }
                .Where(place => place != winner.Place)
                .Select(place => RuntimeRecordSet.ReadAs(snapshot.Copies, place)?.Record)
                .OfType<RuntimeRecord>()
                .ToList();
            DateTimeOffset observed = _now();
            // The winner carries the accounting and the open attempts of the
            // other marker records, with liveness read now, and the resolve
            // write clears the conflict whatever the answer was.
            RuntimeRecord? carried = RuntimeRecordSet.WithOpenAttemptsOf(
                RuntimeRecordSet.WithAccountingOf(winner.Record, others), others, _liveness, observed);
            // When the merge yields no record, the delegate returns null and no write is
            // requested.
            if (carried is null)
            {
                return null;
            }

            // The event time is derived from the observed local instant and the carried high-water
            // mark. WithServerTime combines that with the server time, when one was seen, into the
            // stored time.
            RuntimeTime time = ActivationCoordinator.WithServerTime(
                carried.Time, serverTime, observed, LicenseClock.EventTime(observed, carried.Time.HighWater));
            // A Resolve write at the winner's place, with the high-water mark raised using the
            // same observed instant used for the event time.
            return new RuntimeWrite(
                RuntimeWriteKind.Resolve,
                carried with
                {
                    Time = time with
                    {
                        HighWater = LicenseClock.RaiseHighWater(time.HighWater, observed),
                    },
                },
                winner.Place);
        });

        if (changed)
        {
            return ConflictCheckOutcome.Changed;
        }

        // Changed takes precedence. Otherwise the settled outcome is reported only when the
        // transaction committed the file.
        return settlement.FileCommitted ? settled : ConflictCheckOutcome.NotWritten;
    }

    private static bool SameMarkerCopies(RuntimeCopies now, RuntimeCopies then)
        => Same(now.MarkerFile, then.MarkerFile) && Same(now.MarkerRegistry, then.MarkerRegistry);

    /// <summary>
    /// Copies count as the same only when their states match and their ciphertexts are
    /// byte-for-byte equal, so any change to the stored bytes counts as a different copy.
    /// </summary>
    private static bool Same(RuntimeCopy<MarkerRecord> now, RuntimeCopy<MarkerRecord> then)
        => now.State == then.State && now.Ciphertext.AsSpan().SequenceEqual(then.Ciphertext);
}
