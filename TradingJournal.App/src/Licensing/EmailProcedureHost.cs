/*
 * Connects the email procedure to the stored runtime record, and every mutating method works the
 * same way. Each passes a decision function to RuntimeStore.Execute through TryExecute; the
 * function either returns null to write nothing, after recording why in a captured outcome, or
 * returns a RuntimeWrite holding the next record. The decision first checks that the store holds a
 * record; CommitResult and WriteProcedureBlock also check that its transaction id is still the one
 * the caller expects and that no authorization attempt is open. Caller-supplied transforms are
 * then compared field by field against the record they were given, and any change outside the
 * procedure block is rejected.
 */
using System.Linq;
using TradingJournal.App.Licensing.Activation;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing;

/// <summary>
/// <see cref="IEmailProcedureHost"/> over the adapter's <see cref="RuntimeStore"/>.
/// </summary>
/// <remarks>
/// Every write goes through <see cref="RuntimeStore.Execute"/>. <see cref="Read"/> is
/// the UI shell's BACKGROUND read: it reports evidence and never repairs or advances
/// anything. A clock the store cannot obtain withholds the procedure rather than faking
/// certainty.
/// </remarks>
internal sealed class EmailProcedureHost : IEmailProcedureHost
{
    private readonly RuntimeStore _store;
    private readonly LicensingTrust _trust;
    /// <summary>
    /// Read inside the write decisions to raise the stored high-water time and, in WithResult, to
    /// derive the event time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Action _reevaluate;
    /// <summary>
    /// Called with the committed record's transaction id, and only after a revocation reaches the
    /// file.
    /// </summary>
    private readonly Action<string> _revoked;
    /// <summary>
    /// Called only after a CommitResult write reaches the file; WriteProcedureBlock calls neither
    /// callback.
    /// </summary>
    private readonly Action _committed;

    public EmailProcedureHost(
        RuntimeStore store,
        LicensingTrust trust,
        Func<DateTimeOffset> now,
        Action reevaluate,
        Action<string> revoked,
        Action committed)
    {
        _store = store;
        _trust = trust;
        _now = now;
        _reevaluate = reevaluate;
        _revoked = revoked;
        _committed = committed;
    }

    /// <summary>What a BACKGROUND read observed, or <c>null</c> when the store holds no
    /// coherent record.</summary>
    public EmailProcedureRecord? Read()
    {
        var snapshot = _store.Read();
        // Any store state other than Ready, or a Ready state with no record, reads as null
        // rather than as an empty record.
        if (snapshot.State != RuntimeStoreState.Ready || snapshot.Record is not { } record) return null;

        // A receipt authorises the subject only when it names the subject the record does.
        var matchesSubject = record.Receipt?.Check(_trust) is { } receipt
            && string.Equals(record.Subject.LicenseId, receipt.LicenseId, StringComparison.Ordinal)
            && string.Equals(record.Subject.ActivationId, receipt.ActivationId, StringComparison.Ordinal);

        // matchesSubject is false when there is no receipt, when Check returns null, or when
        // either id differs; two null ActivationIds count as equal, so a receipt and a subject
        // that both lack one still match.
        return new EmailProcedureRecord(
            record.TransactionId,
            record.Subject.LicenseId,
            record.Subject.ActivationId,
            record.Marker.Current,
            // The VERBATIM envelope, so a recovery sender reads the exact bytes the record
            // references rather than a re-encoding of them.
            record.Receipt?.Envelope.ToArray(),
            matchesSubject,
            record.EmailGate,
            record.Authorization.Mode);
    }

    /// <inheritdoc />
    public void ReevaluateAuthorization() => _reevaluate();

    /// <summary>
    /// Write the verified, signed revocation in ONE authorization phase.
    /// </summary>
    /// <remarks>
    /// Refused while an authorization attempt is open. The envelope is retained for the
    /// recovery sender; the marker is kept so that already started work cannot silently
    /// revert.
    /// </remarks>
    public EmailProcedureOutcome ApplyVerifiedRevocation(
        string licenseId, Func<RuntimeRecord, RuntimeRecord>? procedureBlock = null)
    {
        ArgumentNullException.ThrowIfNull(licenseId);

        // Stays NotWritten if the store holds no record; otherwise the decision overwrites it with
        // the reason it declines, and it is returned only when nothing reached the file.
        var outcome = EmailProcedureOutcome.NotWritten;
        if (!TryExecute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready) return null;
            var record = snapshot.Record;

            // No receipt, or one for another license, means nothing to remove.
            if (record.Receipt == null || !string.Equals(record.Subject.LicenseId, licenseId, StringComparison.Ordinal))
            {
                // Matching uses the license id alone; the activation id is not compared here.
                outcome = EmailProcedureOutcome.NotApplicable;
                return null;
            }

            // Revocation removes AUTHORIZATION, and may never run under a holder
            // whose attempt is still open.
            if (record.Authorization.Attempt is { IsOpen: true })
            {
                // An open attempt is reported as StateChanged, the same outcome CommitResult uses
                // when the record has moved on.
                outcome = EmailProcedureOutcome.StateChanged;
                return null;
            }

            // Only the mode, the high-water time and the email gate change; subject, receipt and
            // marker carry over unchanged.
            var revoked = record with
            {
                Authorization = record.Authorization with { Mode = AuthorizationMode.Revoked },
                Time = record.Time with
                {
                    HighWater = LicenseClock.RaiseHighWater(record.Time.HighWater, _now()),
                },
                EmailGate = null,
            };
            // The block receives the revoked record and is checked against it, so it can neither
            // undo the revocation nor alter the raised high-water time.
            var final = procedureBlock == null ? revoked : procedureBlock(revoked);

            if (!OnlyTheProcedureBlockChanged(revoked, final))
            {
                outcome = EmailProcedureOutcome.Rejected;
                return null;
            }
            return new RuntimeWrite(RuntimeWriteKind.Next, final);
        }, out var transaction)) return EmailProcedureOutcome.NotWritten;

        // A transaction that did not commit returns the reason captured in the decision, which is
        // NotWritten if the decision never set one.
        if (!transaction!.FileCommitted) return outcome;

        _revoked(transaction.Record.TransactionId);
        return EmailProcedureOutcome.Written;
    }

    /// <summary>
    /// Commit a VERIFIED notification receipt.
    /// </summary>
    /// <remarks>
    /// The record carries the verified subject, the successor marker and the receipt bytes.
    /// A malformed successor, an unverified receipt or a block maker that rewrites a
    /// verification fact is refused rather than half-applied.
    /// </remarks>
    public EmailProcedureOutcome CommitResult(EmailProcedureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Never for an absent or malformed marker, on this path as anywhere else.
        if (!WirePrimitives.IsSecret(result.SuccessorMarker)) return EmailProcedureOutcome.Rejected;

        // Verified against the LICENSING TRUST, not the feature-access authority key.
        var check = ActivationReceipt.Verify(result.ReceiptEnvelope, _trust);
        // Verification happens before the store is touched, so an invalid envelope returns
        // Rejected without opening a transaction.
        if (!check.IsValid) return EmailProcedureOutcome.Rejected;
        var receipt = check.Receipt!;

        var outcome = EmailProcedureOutcome.NotWritten;
        if (!TryExecute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready) return null;
            var record = snapshot.Record;

            // Every outcome that must never write carries a reason, so the refusal
            // is observable rather than an unlabelled absence.
            if (!string.Equals(record.TransactionId, result.ExpectedTransactionId, StringComparison.Ordinal)
                || record.Authorization.Attempt is { IsOpen: true })
            {
                // A transaction id other than the expected one means the record has moved on since
                // the caller read it, so the result is not applied to the newer record.
                outcome = EmailProcedureOutcome.StateChanged;
                return null;
            }

            // The block is checked against this successor, not against the stored record, so the
            // subject, receipt, marker, intent, authorization and time that WithResult sets are
            // frozen for it.
            var successor = WithResult(record, receipt, result.SuccessorMarker, _now());
            var final = result.ProcedureBlock(successor);
            if (!OnlyTheProcedureBlockChanged(successor, final))
            {
                outcome = EmailProcedureOutcome.Rejected;
                return null;
            }
            return new RuntimeWrite(RuntimeWriteKind.Next, final);
        }, out var transaction)) return EmailProcedureOutcome.NotWritten;

        if (!transaction!.FileCommitted) return outcome;

        _committed();
        return EmailProcedureOutcome.Written;
    }

    /// <summary>Write a procedure block over an unchanged record.</summary>
    public EmailProcedureOutcome WriteProcedureBlock(
        string expectedTransactionId, Func<RuntimeRecord, RuntimeRecord> transform)
    {
        ArgumentNullException.ThrowIfNull(expectedTransactionId);
        ArgumentNullException.ThrowIfNull(transform);

        var outcome = EmailProcedureOutcome.NotWritten;
        if (!TryExecute(snapshot =>
        {
            if (snapshot.State != RuntimeStoreState.Ready) return null;
            var record = snapshot.Record;

            // See CommitResult: the refusal is named, never silent.
            if (!string.Equals(record.TransactionId, expectedTransactionId, StringComparison.Ordinal)
                || record.Authorization.Attempt is { IsOpen: true })
            {
                outcome = EmailProcedureOutcome.StateChanged;
                return null;
            }
            // Here the transform is compared against the stored record itself, so it may change
            // only procedure-block fields of an otherwise unchanged record.
            var next = transform(record);
            if (!OnlyTheProcedureBlockChanged(record, next))
            {
                outcome = EmailProcedureOutcome.Rejected;
                return null;
            }
            // The high-water time is raised after the comparison, so the write still advances it
            // even though the transform may not touch Time.
            return new RuntimeWrite(
                RuntimeWriteKind.Next,
                next with { Time = next.Time with { HighWater = LicenseClock.RaiseHighWater(next.Time.HighWater, _now()) } });
        }, out var transaction)) return EmailProcedureOutcome.NotWritten;

        if (!transaction!.FileCommitted) return outcome;

        return EmailProcedureOutcome.Written;
    }

    /// <summary>
    /// Commit through the adapter store. A clock the store cannot obtain is a typed
    /// refusal rather than a guessed one, so it presents as "not written".
    /// </summary>
    private bool TryExecute(
        Func<RuntimeSnapshot, RuntimeWrite?> decide, out RuntimeTransaction? transaction)
    {
        try
        {
            // Only LicenseTimeUnavailableException becomes false; any other exception propagates
            // to the caller.
            transaction = _store.Execute(decide);
            return true;
        }
        catch (LicenseTimeUnavailableException)
        {
            transaction = null;
            return false;
        }
    }

    /// <summary>The record a successful notification produces.</summary>
    internal static RuntimeRecord WithResult(
        RuntimeRecord record, VerifiedReceipt receipt, string successor, DateTimeOffset now)
    {
        // Computed once from now and the stored high-water time, and shared by the authorization
        // and time updates so both use the same instant.
        var eventTime = LicenseClock.EventTime(now, record.Time.HighWater);
        // Subject, receipt and marker are replaced from the verified receipt and the successor; a
        // Pending intent becomes Committed while any other intent state is kept; the email gate is
        // cleared.
        var committed = record with
        {
            Subject = new RuntimeSubject
            {
                LicenseId = receipt.LicenseId,
                ActivationId = receipt.ActivationId,
            },
            Receipt = RuntimeReceipt.From(receipt),
            Marker = new RuntimeMarker { Current = successor },
            Intent = record.Intent.State != IntentState.Pending
                ? record.Intent
                : record.Intent with { State = IntentState.Committed },
            Authorization = ActivationCoordinator.AuthorizationAfterReceipt(
                record,
                receipt,
                eventTime),
            Time = ActivationCoordinator.WithServerTime(record.Time, null, now, eventTime),
            EmailGate = null,
        };
        return committed;
    }

    /// <summary>
    /// A procedure block may change its own fields and nothing else: the subject, receipt,
    /// marker and the provenance chain behind them are all frozen.
    /// </summary>
    private static bool OnlyTheProcedureBlockChanged(RuntimeRecord ours, RuntimeRecord transformed)
        => transformed.Generation == ours.Generation
        && string.Equals(transformed.TransactionId, ours.TransactionId, StringComparison.Ordinal)
        && string.Equals(transformed.PreviousTransactionId, ours.PreviousTransactionId, StringComparison.Ordinal)
        && transformed.AncestorTransactionIds.SequenceEqual(ours.AncestorTransactionIds, StringComparer.Ordinal)
        && transformed.RetiredMarkers.SequenceEqual(ours.RetiredMarkers, StringComparer.Ordinal)
        && transformed.Subject == ours.Subject
        && transformed.Receipt == ours.Receipt
        && transformed.Marker == ours.Marker
        && transformed.Intent == ours.Intent
        && transformed.Authorization == ours.Authorization
        && transformed.Time == ours.Time
        && transformed.EmailGate == ours.EmailGate;
}
