/*
 * Turns the prepared file and registry copies of a license record's three parts (marker, receipt
 * and state) into one reading, plus a list of repair steps for the caller to apply. Read
 * reconciles the marker first. When a marker stands, ReadingOf uses Resolve to find the receipt
 * and state versions that marker names, and rebuilds state from the receipt when no state version
 * is left. Split runs the other way: it breaks a record into a marker plus only those receipt and
 * state versions that differ from the reading, while NewChain and Assemble join parts back
 * together. ConflictCandidates, WithAccountingOf and WithOpenAttemptsOf merge failures, time
 * evidence and open attempts across copies of one activation. Nothing here touches storage; every
 * method works only on its arguments.
 */
using System.Security.Cryptography;
using System.Text;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
/// The two-place library set: read, repair, adopt, split, reconstruct. Callers perform the I/O
/// and hold the store gate; this class decides what each state means.
/// </summary>
public static class RuntimeRecordSet
{
    /// <summary>
    /// Reconciles two prepared copies of each record and reports what was found and what repairs
    /// remain. An inaccessible copy is <see cref="RuntimeStoreState.Unavailable"/>.
    /// </summary>
    public static RuntimeReading Read(RuntimeCopies copies)
    {
        ArgumentNullException.ThrowIfNull(copies);
        // Any access error on any prepared copy ends the read before reconciliation, so no repair
        // is ever planned from a partial view.
        if (copies.HasAccessError)
        {
            return RuntimeReading.Unavailable;
        }

        // The marker is reconciled first because its transaction ids decide which receipt and
        // state versions count at all.
        var markerReconciliation = RuntimeReconciler.Reconcile(
            copies.MarkerFile, copies.MarkerRegistry);
        switch (markerReconciliation.State)
        {
            case RuntimeStoreState.Unavailable:
                return RuntimeReading.Unavailable;
            case RuntimeStoreState.Conflict:
                return new RuntimeReading { State = RuntimeStoreState.Conflict, Marker = markerReconciliation };
            // With no standing marker there is no chain to follow, so the reading carries an
            // adoption instead: the receipt and state versions both places agree on, for NewChain
            // to start from.
            case RuntimeStoreState.Lost:
            case RuntimeStoreState.Empty:
                return new RuntimeReading
                {
                    State = markerReconciliation.State,
                    Marker = markerReconciliation,
                    Adoption = Adopt(copies),
                };
        }

        // A record missing from one place is repaired by copying what the two places already agree
        // on: reading heals, and neither an interrupted removal nor a canceled licensing request can
        // take the persisted license with it.
        var repairs = new List<RuntimeRepairStep>();
        long registryLag = 0;
        // Only the marker's own missing copy is planned here. ReadingOf appends the receipt and
        // state repairs to this same list, so marker repairs always come first.
        switch (markerReconciliation.Repair)
        {
            case RuntimeRepair.File:
                repairs.Add(RuntimeRepairStep.Write(
                    RuntimeRecordKind.Marker, RuntimePlace.File, markerReconciliation.Accepted.Ciphertext));
                break;
            case RuntimeRepair.Registry:
                repairs.Add(RuntimeRepairStep.Write(
                    RuntimeRecordKind.Marker, RuntimePlace.Registry, markerReconciliation.Accepted.Ciphertext));
                // The lag is how many generations the registry's valid marker trails the accepted
                // one. For example, accepted generation 7 and registry generation 5 give 2. It is
                // clamped at 0, and it stays 0 when the registry copy is not valid.
                if (copies.MarkerRegistry is { State: RuntimeCopyState.Valid, Record: { } registryMarker })
                {
                    registryLag = Math.Max(
                        0, markerReconciliation.Record.Generation - registryMarker.Generation);
                }
                break;
        }
        return ReadingOf(copies, markerReconciliation, repairs, registryLag);
    }

    /// <summary>
    /// The read one place stands on alone, for a marker-only write to rewrite that one copy without
    /// blessing the other; an invalid or missing copy has nothing to stand on.
    /// </summary>
    public static RuntimeReading? ReadAs(RuntimeCopies copies, RuntimePlace place)
    {
        ArgumentNullException.ThrowIfNull(copies);
        var copy = place switch
        {
            RuntimePlace.File => copies.MarkerFile,
            RuntimePlace.Registry => copies.MarkerRegistry,
            _ => throw new ArgumentOutOfRangeException(
                nameof(place), place, "The marker record has no prepared file."),
        };
        // A place whose marker copy is not valid yields null, so ConflictCandidates leaves that
        // place out of the chain.
        if (copy.State is not RuntimeCopyState.Valid)
        {
            return null;
        }

        // The marker is taken as-is with no repair, and a fresh repair list is passed in. The copy
        // below leaves out the repairs, settled flag and registry lag that ReadingOf worked out,
        // because a one-place read plans nothing for the other place.
        var reading = ReadingOf(copies, RuntimeReconciliation.Ready(copy, RuntimeRepair.None), new List<RuntimeRepairStep>());
        return new RuntimeReading
        {
            State = reading.State,
            Marker = reading.Marker,
            Receipt = reading.Receipt,
            StateVersion = reading.StateVersion,
            StateReconstructed = reading.StateReconstructed,
            Record = reading.Record,
        };
    }

    /// <summary>
    /// The chain candidates that a marker split locked out for server policy. They are accounting
    /// facts of the same signed activation and OR in but never stand. Of one activation's
    /// candidates the newest wins, generation before server time.
    /// </summary>
    public static IReadOnlyList<ConflictCandidate> ConflictCandidates(
        RuntimeCopies copies, LicensingTrust trust)
    {
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(trust);

        // Each place is read alone, File before Registry, so a record appears here even when the
        // two places disagree.
        var chain = new List<(RuntimePlace place, RuntimeRecord record)>();
        foreach (var place in new[] { RuntimePlace.File, RuntimePlace.Registry })
        {
            if (ReadAs(copies, place)?.Record is { } record)
            {
                chain.Add((place, record));
            }
        }

        // Activations that some copy holds under an unconfirmed marker; a confirmed copy of the
        // same activation is dropped below.
        var settled = chain
            .Where(entry => entry.record.Marker.Unconfirmed && entry.record.Subject.ActivationId is not null)
            .Select(entry => entry.record.Subject.ActivationId!)
            .ToHashSet(StringComparer.Ordinal);

        var candidates = new List<ConflictCandidate>();
        foreach (var (place, record) in chain)
        {
            // A candidate stands for its own mark; a null mark is a chain-only record, never a
            // candidate.
            if (record.Marker.Current is null)
            {
                continue;
            }

            // The receipt must pass Check against the trust and name the same license and
            // activation as the record's subject; a null receipt or a failed check skips the copy.
            if (record.Receipt?.Check(trust) is not { } receipt
                || !string.Equals(record.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
                || !string.Equals(record.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!record.Marker.Unconfirmed && settled.Contains(receipt.ActivationId))
            {
                continue;
            }

            // A mark that the other place has already retired for the same activation is not
            // offered as a candidate.
            if (!IsRetiredElsewhere(place, record, receipt, chain))
            {
                candidates.Add(new ConflictCandidate(place, record, receipt.LicenseId, receipt.ActivationId));
            }
        }

        // The order is highest generation first, then highest high-water, then File before
        // Registry. DistinctBy keeps the first entry per activation and marker, so the newest
        // wins. For example, a file copy at generation 4 and a registry copy at generation 6 with
        // the same activation and marker leave only the registry one.
        return candidates
            .OrderByDescending(candidate => candidate.Record.Generation)
            .ThenByDescending(candidate => candidate.Record.Time.HighWater)
            .ThenBy(candidate => candidate.Place is RuntimePlace.File ? 0 : 1)
            .DistinctBy(candidate => (candidate.ActivationId, candidate.Marker))
            .ToList();
    }

    /// <summary>
    /// The candidate's mark was retired by a link of the same activation held in the other place.
    /// </summary>
    private static bool IsRetiredElsewhere(
        RuntimePlace place,
        RuntimeRecord record,
        VerifiedReceipt receipt,
        IReadOnlyList<(RuntimePlace place, RuntimeRecord record)> chain)
    {
        // A mark with no retired digest can never be matched against a retired list, so it is
        // never retired elsewhere.
        var digest = RuntimeRecord.RetiredMarkerDigest(record.Marker.Current!);
        if (digest is null)
        {
            return false;
        }

        // Only a copy in a different place, with the same license and activation, that lists this
        // digest among its retired markers retires the mark.
        return chain.Any(other => other.place != place
            && string.Equals(other.record.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
            && string.Equals(
                other.record.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal)
            && other.record.RetiredMarkers.Contains(digest, StringComparer.Ordinal));
    }

    /// <summary>
    /// Accounting OR across copies that prove the same activation, for a merged link. A candidate is
    /// accounting of its own activation and may never stand or take the link's subject, activation,
    /// mark, or license, but its failures and exhausted attempts still happened and its time is
    /// evidence; a higher count is genuine, so the union never lowers one.
    /// </summary>
    public static RuntimeRecord WithAccountingOf(
        RuntimeRecord winner, IEnumerable<RuntimeRecord> copies)
    {
        ArgumentNullException.ThrowIfNull(winner);
        ArgumentNullException.ThrowIfNull(copies);

        // The winner is prepended so it always takes part. Copies of other activations are
        // ignored. If the winner also appears in copies, the deduplication and maxima below absorb
        // the repeat.
        var all = copies
            .Where(copy => string.Equals(
                copy.Subject.ActivationId, winner.Subject.ActivationId, StringComparison.Ordinal))
            .Prepend(winner)
            .ToList();

        // Identical events recorded beside each other by two offline copies reconcile to one: the
        // union is the set of failures that happened, not the sum of where they were observed. Twins
        // keep the earliest observation.
        var failures = new List<FailureEvent>();
        // Failures are grouped by attempt id, keeping the earliest time, then ordered by time and
        // then by id, and at most the first 14 are kept.
        foreach (var failure in all
                     .SelectMany(copy => copy.Authorization.FailureEvents)
                     .GroupBy(failure => failure.AttemptId, StringComparer.Ordinal)
                     .Select(group => group.MinBy(failure => failure.At)!)
                     .OrderBy(failure => failure.At)
                     .ThenBy(failure => failure.AttemptId, StringComparer.Ordinal)
                     .Take(14))
        {
            // The merged times are made strictly increasing: a failure at or before the previous
            // one moves to 1 ms after it. For example, two distinct failures at 10:00:00.000
            // become .000 and .001, and a third at .001 becomes .002. After throws if this would
            // pass the maximum time.
            var at = failures.Count > 0 && failure.At <= failures[^1].At
                ? After(failures[^1].At, 1)
                : failure.At;
            failures.Add(failure with { At = at });
        }

        // Only the ledger and NextAllowedAt change here; NextAllowedAt takes the latest value any
        // copy holds, so the merge never shortens a wait.
        var authorization = winner.Authorization with
        {
            FailureEvents = failures,
            NextAllowedAt = all.Max(copy => copy.Authorization.NextAllowedAt),
        };

        // A last success that is not later than the earliest merged failure no longer stands.
        var lastSuccessAt = authorization.LastSuccessAt;
        // For example, a last success at 10:05 with the earliest merged failure at 10:03 is
        // cleared together with its attempt id. A failure at 10:06 would leave the success
        // standing.
        if (lastSuccessAt is { } successAt && failures.Count > 0 && failures[0].At <= successAt)
        {
            authorization = authorization with
            {
                LastSuccessAt = null,
                LastSuccessAttemptId = null,
            };
        }

        // There is a floor under every observation: the high-water never falls behind the last
        // merged failure.
        var highWater = all.Select(copy => copy.Time.HighWater).Max();
        if (failures.Count > 0
            && (highWater is not { } observed || observed < failures[^1].At))
        {
            highWater = failures[^1].At;
        }

        // The anchor with the latest server time wins; if no copy has an anchor, the merged record
        // has none.
        ServerAnchor? anchor = all
            .Select(copy => copy.Time.ServerAnchor)
            .OfType<ServerAnchor>()
            .MaxBy(candidate => candidate.ServerTime);

        // Subject, marker, receipt and the rest of the chain come only from the winner; candidates
        // contribute accounting alone.
        return winner with
        {
            Authorization = authorization,
            Time = winner.Time with { HighWater = highWater, ServerAnchor = anchor },
        };
    }

    /// <summary>
    /// Carries forward the ticket a sibling copy opened on this activation. Another's open ticket
    /// is refused outright while its owner could still live, and ended beside this copy's own
    /// under proof its owner is gone.
    /// </summary>
    public static RuntimeRecord? WithOpenAttemptsOf(
        RuntimeRecord merged,
        IEnumerable<RuntimeRecord> copies,
        Func<AttemptOwner, OwnerLiveness> liveness,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(merged);
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(liveness);

        // The attempts held by copies of the same activation, with the empty ones dropped.
        var theirs = copies
            .Where(copy => string.Equals(
                copy.Subject.ActivationId, merged.Subject.ActivationId, StringComparison.Ordinal))
            .Select(copy => copy.Authorization.Attempt)
            .OfType<RuntimeAttempt>()
            .ToList();

        // This copy's own open attempt is settled first, so it is not mistaken for an open one
        // below.
        var result = WithFinishedVersion(merged, theirs);
        var mine = result.Authorization.Attempt?.AttemptId;
        // Each open attempt id is handled once, even when several copies hold it.
        foreach (var open in theirs.Where(open => open.IsOpen)
                     .DistinctBy(open => open.AttemptId, StringComparer.Ordinal))
        {
            if (open.AttemptId == mine || IsFinished(open.AttemptId, result, theirs))
            {
                continue;
            }

            // With no open attempt of its own, this copy takes the sibling's as its own. Any later
            // open attempt is then measured against it.
            if (result.Authorization.Attempt is not { IsOpen: true })
            {
                result = result with
                {
                    Authorization = result.Authorization with { Attempt = open },
                };
                continue;
            }

            // Anything other than proven Dead counts as possibly alive. Returning null refuses the
            // whole merge rather than ending an attempt that may still be running.
            if (liveness(open.Owner) != OwnerLiveness.Dead)
            {
                return null;
            }

            result = WithEndedBeside(result, open, now);
        }

        return result;
    }

    /// <summary>
    /// Stands the ending of this copy's open ticket: one a sibling recorded as finished, or else,
    /// for a measurement, a failure the merged ledger already holds for it.
    /// </summary>
    private static RuntimeRecord WithFinishedVersion(
        RuntimeRecord merged, IReadOnlyList<RuntimeAttempt> theirs)
    {
        // Only an open attempt can be ended here; a closed or missing one leaves the record
        // unchanged.
        if (merged.Authorization.Attempt is not { IsOpen: true } open)
        {
            return merged;
        }

        // A sibling's closed copy of the same attempt id is taken as its ending.
        var ending = theirs.FirstOrDefault(
            attempt => !attempt.IsOpen && string.Equals(attempt.AttemptId, open.AttemptId, StringComparison.Ordinal));
        // With no such ending, a measurement whose failure is already in the merged ledger is
        // closed as a failure at that failure's time. FailureApplied is set because the ledger
        // already holds that failure.
        if (ending is null && open.Kind is AttemptKind.Counted)
        {
            var failure = merged.Authorization.FailureEvents.FirstOrDefault(
                joined => string.Equals(joined.AttemptId, open.AttemptId, StringComparison.Ordinal));
            if (failure is not null)
            {
                ending = open with
                {
                    Outcome = AttemptOutcome.Failure,
                    CompletedAt = failure.At,
                    FailureApplied = true,
                };
            }
        }
        return ending is not null
            ? merged with { Authorization = merged.Authorization with { Attempt = ending } }
            : merged;
    }

    /// <summary>
    /// A proven finishing anywhere settles the attempt for all of its processes: folded into
    /// another copy's ledger, standing as that copy's latest success, or recorded as this copy's
    /// own ending.
    /// </summary>
    private static bool IsFinished(string attemptId, RuntimeRecord merged, IReadOnlyList<RuntimeAttempt> theirs)
    {
        // Finished anywhere means any of these: a failure in the ledger with this id, the last
        // success carrying this id, or a closed attempt with this id.
        if (merged.Authorization.FailureEvents.Any(failure =>
                string.Equals(failure.AttemptId, attemptId, StringComparison.Ordinal))
            || string.Equals(merged.Authorization.LastSuccessAttemptId, attemptId, StringComparison.Ordinal))
        {
            return true;
        }

        // && binds tighter than ||, so this reads: (this copy's attempt is closed with this id) or
        // (any sibling holds a closed attempt with this id).
        return merged.Authorization.Attempt is { IsOpen: false } mine
            && string.Equals(mine.AttemptId, attemptId, StringComparison.Ordinal)
            || theirs.Any(attempt => !attempt.IsOpen
                && string.Equals(attempt.AttemptId, attemptId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Ends a sibling's measurement ticket beside this copy's own: a recovery vote at the later of
    /// the recovery delay after the event time and this copy's own pacing, with the failure kept in
    /// the ledger while it has room. A revoked authorization is left as it is.
    /// </summary>
    private static RuntimeRecord WithEndedBeside(
        RuntimeRecord merged, RuntimeAttempt attempt, DateTimeOffset now)
    {
        var authorization = merged.Authorization;
        // Only Counted attempts are ended this way, and a revoked authorization is left
        // untouched.
        if (attempt.Kind is not AttemptKind.Counted || authorization.Mode is AuthorizationMode.Revoked)
        {
            return merged;
        }

        // The event time comes from LicenseClock from now and the high-water, and the recovery
        // wait runs from there at step 0.
        var at = LicenseClock.EventTime(now, merged.Time.HighWater);
        var full = at + AttemptFinalizer.RecoveryDelay(0);
        var events = authorization.FailureEvents;
        // The ledger is capped at 14. When it is full the failure is not added, but the switch to
        // recovery below still happens.
        if (events.Count < 14)
        {
            events = [.. events, new FailureEvent(attempt.AttemptId, at)];
        }

        // NextAllowedAt keeps whichever is later. For example, an existing 12:00 against a
        // computed 11:30 stays 12:00. The high-water is raised to the event time.
        var ended = merged with
        {
            Authorization = authorization with
            {
                Mode = AuthorizationMode.Recovery,
                RecoveryStep = 0,
                NextAllowedAt = authorization.NextAllowedAt is { } next && next > full ? next : full,
                FailureEvents = events,
            },
            Time = merged.Time with { HighWater = LicenseClock.RaiseHighWater(merged.Time.HighWater, at) },
        };
        return ended;
    }

    private static RuntimeReading ReadingOf(
        RuntimeCopies copies, RuntimeReconciliation marker, List<RuntimeRepairStep> repairs, long registryLag = 0)
    {
        var accepted = marker.Record;
        // A receipt fits whenever its transaction id matches. A state must also match the proof
        // stored in the accepted marker, so a state copy with the right id but other content does
        // not stand.
        var receiptVersion = Resolve(
            RuntimeRecordKind.Receipt,
            accepted.ReceiptTransactionId,
            copies.ReceiptFile,
            copies.ReceiptNext,
            copies.ReceiptRegistry,
            version => version.TransactionId,
            _ => true,
            repairs);
        var stateVersion = Resolve(
            RuntimeRecordKind.State,
            accepted.StateTransactionId,
            copies.StateFile,
            copies.StateNext,
            copies.StateRegistry,
            version => version.TransactionId,
            version => RuntimeProof.Of(version.Time, version.Authorization) == accepted.Proof,
            repairs);

        var receipt = receiptVersion.Record;
        var stateReconstructed = false;
        StateParts parts;
        // State comes from the standing state version if there is one, otherwise it is rebuilt
        // from the receipt, otherwise it is the default with time taken from the marker's proof.
        if (stateVersion.Record is { } state)
        {
            parts = StateParts.From(state);
        }
        else if (receipt is not null)
        {
            parts = Reconstruct(receipt.Receipt, accepted.TransactionId, accepted.Proof);
            stateReconstructed = true;
        }
        else
        {
            // The proof's server time becomes an anchor with both fields set to that time, and its
            // high-water carries over.
            parts = StateParts.Default with
            {
                Time = new RuntimeTime
                {
                    ServerAnchor = accepted.Proof.ServerTime is { } serverTime
                        ? new ServerAnchor(serverTime, serverTime)
                        : null,
                    HighWater = accepted.Proof.HighWater,
                },
            };
        }

        // IsSettled holds only when there is nothing to repair, nothing was rebuilt, neither
        // version is Missing and both marker copies are valid. A version that is not referenced at
        // all (None) still counts as settled.
        return new RuntimeReading
        {
            State = RuntimeStoreState.Ready,
            Marker = marker,
            Receipt = receiptVersion,
            StateVersion = stateVersion,
            StateReconstructed = stateReconstructed,
            Record = Assemble(accepted, receipt?.Receipt, parts),
            Repairs = repairs,
            IsSettled = repairs.Count == 0
                && !stateReconstructed
                && receiptVersion.Status != VersionStatus.Missing
                && stateVersion.Status != VersionStatus.Missing
                && copies.MarkerFile.State == RuntimeCopyState.Valid
                && copies.MarkerRegistry.State == RuntimeCopyState.Valid,
            RegistryLag = registryLag,
        };
    }

    /// <summary>Splits a chained record across its versions suffix by suffix.</summary>
    public static RuntimeSplit Split(RuntimeRecord record, RuntimeReading reading)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(reading);

        ReceiptRecord? receipt = null;
        string? receiptId = null;
        if (record.Receipt is { } bound)
        {
            // An identical receipt, compared by envelope bytes and identity, reuses the existing
            // id and writes no receipt record.
            if (reading.Receipt.Record is { } existing && SameReceipt(bound, existing.Receipt))
            {
                // Republication switches only the state version; the receipt keeps its own.
                receiptId = existing.TransactionId;
            }
            else
            {
                receipt = new ReceiptRecord { TransactionId = record.TransactionId, Receipt = bound };
                receiptId = record.TransactionId;
            }
        }

        // The state content carries the record's own transaction id; SameState compares it while
        // ignoring that id.
        var content = new StateRecord
        {
            TransactionId = record.TransactionId,
            Subject = record.Subject,
            Authorization = record.Authorization,
            Time = record.Time,
            EmailGate = record.EmailGate,
            EmailProcedure = record.EmailProcedure,
        };

        StateRecord? state = null;
        string? stateId;
        // Content equal to the accepted state reuses its id, so nothing new is written.
        if (reading.StateVersion.Record is { } accepted && SameState(content, accepted))
        {
            stateId = accepted.TransactionId;
        }
        else if (reading.StateVersion.Status == VersionStatus.None
            && !reading.StateReconstructed
            && SameState(content, new StateRecord { TransactionId = content.TransactionId }))
        {
            // The state version can be omitted only when the reading had none, nothing was
            // rebuilt, and the content encodes the same as an empty state record.
            stateId = null;
        }
        else
        {
            // Otherwise a new state version is written under the record's own transaction id.
            state = content;
            stateId = record.TransactionId;
        }

        return new RuntimeSplit(MarkerOf(record, receiptId, stateId), receipt, state);
    }

    /// <summary>
    /// Starts a new chain from the adopted versions: their state, a state reconstructed from the
    /// adopted receipt, or the default state.
    /// </summary>
    public static (MarkerRecord Marker, RuntimeRecord Chained) NewChain(
        RuntimeRecord chained, RuntimeAdoption adoption)
    {
        ArgumentNullException.ThrowIfNull(chained);
        ArgumentNullException.ThrowIfNull(adoption);

        // The adopted state is used first. Failing that, state is rebuilt from the adopted receipt
        // with RuntimeProof.None, so no marker proof lifts the high-water. Failing that, the
        // default state is used.
        var parts = adoption.State is { } state
            ? StateParts.From(state)
            : adoption.Receipt is { } receipt
                ? Reconstruct(receipt.Receipt, chained.TransactionId, RuntimeProof.None)
                : StateParts.Default;
        var marked = chained with
        {
            Receipt = adoption.Receipt?.Receipt,
            Subject = parts.Subject,
            Authorization = parts.Authorization,
            Time = parts.Time,
            EmailGate = parts.EmailGate,
            EmailProcedure = parts.EmailProcedure,
        };
        // The marker names the adopted versions' own ids, so a split of this record can reuse them
        // rather than rewrite them.
        return (MarkerOf(marked, adoption.Receipt?.TransactionId, adoption.State?.TransactionId), marked);
    }

    /// <summary>
    /// Rebuilds the dynamic proof of a trailing receipt from its own fields: fourteen failures one
    /// millisecond apart from the later of activation and issue, a scheduled authorization, and a
    /// high-water that is the greater of the last failure and any stronger marker proof.
    /// </summary>
    public static StateParts Reconstruct(RuntimeReceipt receipt, string markerTransactionId, RuntimeProof proof)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(markerTransactionId);
        ArgumentNullException.ThrowIfNull(proof);

        var identity = receipt.Identity;
        // Events are anchored at the later of activation and issue.
        var anchored = identity.ActivatedAt > identity.IssuedAt ? identity.ActivatedAt : identity.IssuedAt;
        var events = new List<FailureEvent>(14);
        // For example, an anchor at 09:00:00.000 gives events at .000 through .013. Their ids are
        // fixed by the marker transaction id, so rebuilding twice yields the same attempt ids and
        // WithAccountingOf merges them as one.
        for (var index = 0; index < 14; index++)
        {
            events.Add(new FailureEvent(ReconstructedEventId(markerTransactionId, index), After(anchored, index)));
        }

        var observed = events[^1].At;
        // The high-water is the last event time, unless the proof's high-water is later.
        var highWater = proof.HighWater is { } floor && floor > observed ? floor : observed;
        return new StateParts(
            new RuntimeSubject { LicenseId = identity.LicenseId, ActivationId = identity.ActivationId },
            new RuntimeAuthorization { Mode = AuthorizationMode.Scheduled, FailureEvents = events },
            new RuntimeTime
            {
                ServerAnchor = proof.ServerTime is { } serverTime
                    ? new ServerAnchor(serverTime, serverTime)
                    : null,
                HighWater = highWater,
            },
            EmailGate: null);
    }

    /// <summary>
    /// Chain fields come from the marker and content from the parts; the receipt may be null.
    /// </summary>
    public static RuntimeRecord Assemble(MarkerRecord marker, RuntimeReceipt? receipt, StateParts parts)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ArgumentNullException.ThrowIfNull(parts);

        return new RuntimeRecord
        {
            Generation = marker.Generation,
            TransactionId = marker.TransactionId,
            PreviousTransactionId = marker.PreviousTransactionId,
            AncestorTransactionIds = marker.AncestorTransactionIds,
            RetiredMarkers = marker.RetiredMarkers,
            Marker = marker.Marker,
            Intent = marker.Intent,
            Receipt = receipt,
            Subject = parts.Subject,
            Authorization = parts.Authorization,
            Time = parts.Time,
            EmailGate = parts.EmailGate,
            EmailProcedure = parts.EmailProcedure,
        };
    }

    /// <summary>
    /// The proof is computed from the full record, which is what ReadingOf later checks a state
    /// version against.
    /// </summary>
    private static MarkerRecord MarkerOf(RuntimeRecord record, string? receiptId, string? stateId)
        => new()
        {
            Generation = record.Generation,
            TransactionId = record.TransactionId,
            PreviousTransactionId = record.PreviousTransactionId,
            AncestorTransactionIds = record.AncestorTransactionIds,
            RetiredMarkers = record.RetiredMarkers,
            Marker = record.Marker,
            Intent = record.Intent,
            ReceiptTransactionId = receiptId,
            StateTransactionId = stateId,
            Proof = RuntimeProof.Of(record),
        };

    /// <summary>
    /// The referenced version settles where it stands: in the other member, under the other
    /// extension, or not at all. A standing version beside a member that lost its own is re-homed
    /// rather than orphaned, and then shadows the other extension's duplicate left behind.
    /// </summary>
    private static ResolvedVersion<TRecord> Resolve<TRecord>(
        RuntimeRecordKind kind,
        string? reference,
        RuntimeCopy<TRecord> file,
        RuntimeCopy<TRecord> next,
        RuntimeCopy<TRecord> registry,
        Func<TRecord, string> versionOf,
        Func<TRecord, bool> fits,
        List<RuntimeRepairStep> repairs)
        where TRecord : class
    {
        // Nothing is referenced, so every copy that is not Missing is deleted, malformed ones
        // included.
        if (reference is null)
        {
            if (file.State is not RuntimeCopyState.Absent)
            {
                repairs.Add(RuntimeRepairStep.Delete(kind, RuntimePlace.File));
            }
            if (next.State is not RuntimeCopyState.Absent)
            {
                repairs.Add(RuntimeRepairStep.Delete(kind, RuntimePlace.Next));
            }
            if (registry.State is not RuntimeCopyState.Absent)
            {
                repairs.Add(RuntimeRepairStep.Delete(kind, RuntimePlace.Registry));
            }
            return ResolvedVersion<TRecord>.None;
        }

        // A copy holds the reference only when it is valid, carries the referenced id and passes
        // the fit check.
        bool Holds(RuntimeCopy<TRecord> copy) => copy.State is RuntimeCopyState.Valid
            && string.Equals(versionOf(copy.Record), reference, StringComparison.Ordinal)
            && fits(copy.Record);

        // The file copy comes first: a duplicate in next is deleted and the registry is rewritten
        // from the file if it does not hold the reference.
        if (Holds(file))
        {
            // Both extensions remembering the reference means an interrupted re-home that had
            // published; the duplicate is removed once the standing copy is mirrored.
            if (next.State is not RuntimeCopyState.Absent)
            {
                repairs.Add(RuntimeRepairStep.Delete(kind, RuntimePlace.Next));
            }
            if (!Holds(registry))
            {
                repairs.Add(RuntimeRepairStep.Write(kind, RuntimePlace.Registry, file.Ciphertext));
            }
            return ResolvedVersion<TRecord>.Found(file, RuntimePlace.File);
        }

        // When only next holds the reference, a Publish step is planned and the registry is
        // mirrored from next.
        if (Holds(next))
        {
            repairs.Add(RuntimeRepairStep.Publish(kind));
            if (!Holds(registry))
            {
                repairs.Add(RuntimeRepairStep.Write(kind, RuntimePlace.Registry, next.Ciphertext));
            }
            return ResolvedVersion<TRecord>.Found(next, RuntimePlace.Next);
        }

        // When only the registry holds it, the file is rewritten from it and any stale next copy
        // is deleted.
        if (Holds(registry))
        {
            repairs.Add(RuntimeRepairStep.Write(kind, RuntimePlace.File, registry.Ciphertext));
            if (next.State is not RuntimeCopyState.Absent)
            {
                repairs.Add(RuntimeRepairStep.Delete(kind, RuntimePlace.Next));
            }
            return ResolvedVersion<TRecord>.Found(registry, RuntimePlace.Registry);
        }

        // Nothing holds the reference, so the result is Missing. Only a stray next copy is
        // deleted, and the file and registry copies are left in place.
        if (next.State is not RuntimeCopyState.Absent)
        {
            repairs.Add(RuntimeRepairStep.Delete(kind, RuntimePlace.Next));
        }
        return ResolvedVersion<TRecord>.Missing;
    }

    private static RuntimeAdoption Adopt(RuntimeCopies copies)
    {
        // Adoption needs both kinds readable. Otherwise nothing is adopted, rather than pairing a
        // receipt with an unknown state.
        var (receiptReadable, receipt) = Single(copies.ReceiptFile, copies.ReceiptRegistry, version => version.TransactionId);
        var (stateReadable, state) = Single(copies.StateFile, copies.StateRegistry, version => version.TransactionId);
        return receiptReadable && stateReadable
            ? new RuntimeAdoption(receipt, state)
            : RuntimeAdoption.Nothing;
    }

    private static (bool Readable, TRecord? Version) Single<TRecord>(
        RuntimeCopy<TRecord> file,
        RuntimeCopy<TRecord> registry,
        Func<TRecord, string> versionOf)
        where TRecord : class
    {
        // A malformed copy in either place makes the kind unreadable.
        if (file.State is RuntimeCopyState.Malformed || registry.State is RuntimeCopyState.Malformed)
        {
            return (false, null);
        }

        var valid = new[] { file, registry }
            .Where(copy => copy.State is RuntimeCopyState.Valid)
            .ToList();
        // No valid copy is still readable, meaning nothing to adopt.
        if (valid.Count == 0)
        {
            return (true, null);
        }
        // Two valid copies with different ids disagree, so the kind is unreadable. When they
        // agree, or only one is valid, the first valid copy is returned, File before Registry.
        if (valid.Select(copy => versionOf(copy.Record)).Distinct(StringComparer.Ordinal).Count() != 1)
        {
            return (false, null);
        }
        return (true, valid[0].Record);
    }

    private static bool SameReceipt(RuntimeReceipt left, RuntimeReceipt right)
        => left.Envelope.SequenceEqual(right.Envelope) && left.Identity == right.Identity;

    /// <summary>Equal encoded content apart from the transaction id.</summary>
    private static bool SameState(StateRecord content, StateRecord accepted)
    {
        // Both sides are encoded with the accepted transaction id, so a difference in id alone
        // never counts as different content.
        var encoded = RuntimeRecordCodec.EncodeState(content with { TransactionId = accepted.TransactionId });
        return encoded.SequenceEqual(RuntimeRecordCodec.EncodeState(accepted));
    }

    private static string ReconstructedEventId(string markerTransactionId, int index)
    {
        // SHA-256 of a fixed prefix plus the marker transaction id, with byte 15 overwritten by
        // the index and the first 16 bytes passed to IdFrom. This gives a stable, distinct id for
        // each of the 14 indexes.
        Span<byte> material = stackalloc byte[32];
        SHA256.HashData(
            Encoding.UTF8.GetBytes("Selbeno.Proof.ReconstructedState:" + markerTransactionId),
            material);
        material[15] = (byte)index;
        return WirePrimitives.IdFrom(material[..16]);
    }

    private static DateTimeOffset After(DateTimeOffset at, int milliseconds)
    {
        // The overflow is checked up front and reported as LicenseTimeUnavailableException instead
        // of letting AddMilliseconds fail.
        if (DateTimeOffset.MaxValue - at < TimeSpan.FromMilliseconds(milliseconds))
        {
            throw new LicenseTimeUnavailableException();
        }
        return at.AddMilliseconds(milliseconds);
    }
}
