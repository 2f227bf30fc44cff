/*
 * Keeps three protected runtime records (marker, receipt and state) in files and matching registry
 * values, with the receipt and state each also staged through a prepared copy. Execute holds one
 * mutex for the whole operation: it reads and classifies all eight copies, runs the repair steps
 * that the reading asks for, builds a snapshot, asks the caller's decide function for a write,
 * checks the write kind against the snapshot state and then commits. Commits go in a fixed order,
 * with prepared files first, then the marker file, then promotion and finally the registry, so the
 * files always lead the registry. A failed registry write sets a flag that each later snapshot
 * reports.
 */
using System.Text;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Runtime;

/// <summary>
/// The record chain: three records, each kept in a file in one folder and in a
/// registry value under the product's HKCU key, with prepared copies for the
/// receipt and the state. Every read is handed back already classified, and every
/// write goes through one mutex that is held across deciding what to change,
/// writing, and checking what landed.
/// </summary>
internal sealed class RuntimeStore
{
    /// <summary>
    /// One cap of 128 KiB shared by every file store, every registry value and the sealed output of
    /// Seal, so a record that seals to 131073 bytes is refused before anything is written.
    /// </summary>
    private const int MaxFileBytes = 131072;

    private readonly RuntimePlaces _marker;
    private readonly RuntimePlaces _receipt;
    private readonly RuntimePlaces _state;
    private readonly IRuntimeProtector _protector;
    private readonly RuntimeMutex _mutex;
    private readonly Func<string> _newId;

    // Set when the last registry write or repair did not land; handed to each snapshot.
    private bool _registryRefused;

    public RuntimeStore(RuntimePlaces marker, RuntimePlaces receipt, RuntimePlaces state,
        IRuntimeProtector protector, RuntimeMutex mutex, Func<string>? newId = null)
    {
        // Receipt and state must have a prepared copy, because later code dereferences Next for
        // them with the null-forgiving operator; the marker has no prepared copy and is never read
        // through Next.
        ArgumentNullException.ThrowIfNull(receipt.Next);
        ArgumentNullException.ThrowIfNull(state.Next);

        _marker = marker;
        _receipt = receipt;
        _state = state;
        _protector = protector;
        _mutex = mutex;
        _newId = newId ?? WirePrimitives.NewId;
    }

    /// <summary>The real stores: the data folder and the product's registry key.</summary>
    public static RuntimeStore ForCurrentUser() => At(
        directory: FileStore.DefaultDirectory,
        registryKey: "Software\\Selbeno\\Proof",
        protector: new RuntimeProtector(null),
        mutex: new RuntimeMutex(RuntimeMutex.ForCurrentUser()));

    /// <summary>The same store anywhere; tests live in their own folder and key.</summary>
    internal static RuntimeStore At(string directory, string registryKey,
        IRuntimeProtector protector, RuntimeMutex mutex,
        Func<FileFault, bool>? fileFault = null, Func<RegistryFault, bool>? registryFault = null,
        Func<string>? newId = null)
    {
        // Each record gets a main file, an optional ".next" prepared file beside it, and a
        // registry subkey with a "Data" value; the fault hooks pass straight through to both kinds
        // of store.
        RuntimePlaces Places(string file, string key, bool prepared) => new(
            new AtomicFileStore(Path.Combine(directory, file), MaxFileBytes, fileFault),
            prepared
                ? new AtomicFileStore(Path.Combine(directory, file + ".next"), MaxFileBytes, fileFault)
                : null,
            new RuntimeRegistryStore(registryKey + "\\" + key, "Data", MaxFileBytes, registryFault));

        // The marker is built without a prepared copy, so it is only ever committed directly,
        // while receipt and state get one.
        return new RuntimeStore(
            Places("seed.dat", "Seed", prepared: false),
            Places("stamp.dat", "Stamp", prepared: true),
            Places("runtime.dat", "Runtime", prepared: true),
            protector, mutex, newId);
    }

    /// <summary>The record's three files.</summary>
    public IReadOnlyList<string> FilePaths => [_marker.File.Path, _receipt.File.Path, _state.File.Path];

    /// <summary>
    /// A read is an Execute whose decide returns null, so it still takes the mutex and still runs
    /// repairs, and it returns with status NotRequested.
    /// </summary>
    public RuntimeSnapshot Read() => Execute(_ => null).Snapshot;

    /// <summary>
    /// Nothing is read, repaired or written while the mutex is held elsewhere.
    /// </summary>
    public RuntimeTransaction Execute(Func<RuntimeSnapshot, RuntimeWrite?> decide)
    {
        ArgumentNullException.ThrowIfNull(decide);

        // The mutex is released when Execute returns or throws, so decide and the whole commit run
        // while it is held, and an exception from decide or from the record checks still frees it.
        using var held = _mutex.Acquire();

        // When the mutex is not held, no copy is read and no repair runs; the snapshot only
        // reports how acquisition went.
        if (!held.IsHeld)
            return new RuntimeTransaction(
                RuntimeSnapshot.Unlocked(held.Acquisition), RuntimeWriteStatus.NotRequested,
                record: null, registryCommitted: false);

        var copies = ReadCopies();
        var reading = RuntimeRecordSet.Read(copies);
        var repairs = Repair(reading);

        // A registry repair that did not land means the registry refuses this
        // process's writes.
        if (reading.State == RuntimeStoreState.Ready)
            _registryRefused = repairs.Any(step => step.Place == RuntimePlace.Registry);

        // The registry lags far behind the files and its marker could not be
        // brought forward.
        bool rolledForward = reading.RegistryLag >= 16 &&
                             repairs.Any(step => step is { Record: RuntimeRecordKind.Marker, Place: RuntimePlace.Registry });

        // A prepared copy that could not be promoted is not yet published, and a
        // write that would replace it must not go ahead.
        var damaged = repairs.Where(step => step.Action == RepairAction.Publish)
            .Select(step => step.Record).ToHashSet();

        // The fourth argument is true only when every repair step landed or none was needed.
        var snapshot = new RuntimeSnapshot(held.Acquisition, copies, reading,
            repairs.Count == 0, _registryRefused, rolledForward);

        var request = decide(snapshot);
        if (request is null)
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.NotRequested,
                record: null, registryCommitted: false);

        // For example, a Next request while the state reads Unknown is turned away here without
        // touching any store.
        if (!Allows(snapshot, request.Kind))
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.Rejected,
                record: null, registryCommitted: false);

        // The default branch is reached only by Resolve, since Allows lets no other kind through.
        return request.Kind switch
        {
            RuntimeWriteKind.Next => CommitNext(snapshot, reading, request.Content, damaged),
            RuntimeWriteKind.NewChain => CommitNewChain(snapshot, request.Content),
            _ => CommitResolve(snapshot, request.Content, request.Over),
        };
    }

    // Each kind of write fits only the state it is meant for.
    private static bool Allows(RuntimeSnapshot snapshot, RuntimeWriteKind kind) => kind switch
    {
        RuntimeWriteKind.Next => snapshot.State == RuntimeStoreState.Ready,
        RuntimeWriteKind.NewChain => snapshot.State is RuntimeStoreState.Empty or RuntimeStoreState.Lost,
        RuntimeWriteKind.Resolve => snapshot.State == RuntimeStoreState.Conflict,
        _ => false,
    };

    // ════════════════════════════════════════════════════════════════════════
    // Commit order: prepared receipt and state, then the marker, and only then
    // the registry. If any file commit fails, the prepared copies are dropped
    // and the previous record stays in force.
    // ════════════════════════════════════════════════════════════════════════

    private RuntimeTransaction CommitNext(RuntimeSnapshot snapshot,
        RuntimeReading reading, RuntimeRecord content, IReadOnlySet<RuntimeRecordKind> unpublished)
    {
        // The new record is chained from the current record with a fresh id, and invalid content
        // throws instead of returning a status.
        var chained = RuntimeChain.Next(reading.Record, content, _newId());
        if (RuntimeRecordCodec.Problem(chained) is { } problem)
            throw new ArgumentException($"Not a valid runtime record: {problem}.", nameof(content));

        // Split leaves NewReceipt or NewState null when that part does not change, and then
        // nothing is written for it.
        var split = RuntimeRecordSet.Split(chained, reading);

        // A prepared copy that is not yet published would be overwritten.
        if ((split.NewReceipt is not null && unpublished.Contains(RuntimeRecordKind.Receipt)) ||
            (split.NewState is not null && unpublished.Contains(RuntimeRecordKind.State)))
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.FileFailed,
                record: null, registryCommitted: false);

        // The marker is encoded against the plaintext of the marker that was accepted at read
        // time, which these states require to be present.
        var marker = Seal(() => RuntimeRecordCodec.EncodeMarker(split.Marker, reading.Marker.Accepted!.Plaintext));

        var newReceipt = split.NewReceipt;
        var receipt = newReceipt is null
            ? null
            : Seal(() => RuntimeRecordCodec.EncodeReceipt(newReceipt, reading.Receipt.Copy?.Plaintext));

        var newState = split.NewState;
        var state = newState is null
            ? null
            : Seal(() => RuntimeRecordCodec.EncodeState(newState, reading.StateVersion.Copy?.Plaintext));

        // Any part that needs writing but could not be sealed refuses the whole commit before any
        // file is touched.
        if (marker is null || (split.NewReceipt is not null && receipt is null) || (split.NewState is not null && state is null))
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.ProtectFailed,
                record: null, registryCommitted: false);

        // Prepared receipt, prepared state, then marker file; short-circuiting stops at the first
        // failure, and the marker is never written unless both prepared copies landed.
        if (receipt is not null && !_receipt.Next!.Commit(receipt) ||
            state is not null && !_state.Next!.Commit(state) ||
            !_marker.File.Commit(marker))
            return Abandoned(snapshot, receipt is not null, state is not null);

        // A prepared copy is promoted only after the marker commits.
        if (receipt is not null)
            _receipt.Next!.MoveTo(_receipt.File.Path);
        if (state is not null)
            _state.Next!.MoveTo(_state.File.Path);

        // Using &= still performs every later registry write after an earlier one fails, and
        // registry reports whether all of them landed.
        bool registry = true;
        if (receipt is not null)
            registry &= _receipt.Registry.Write(receipt);
        if (state is not null)
            registry &= _state.Registry.Write(state);
        registry &= _marker.Registry.Write(marker);

        // A marker without a receipt transaction id has no receipt, so any older
        // receipt copies go.
        if (split.Marker.ReceiptTransactionId is null && snapshot.Copies.HasReceiptCopy)
        {
            _receipt.File.Delete();
            _receipt.Next!.Delete();

            registry &= _receipt.Registry.Delete();
        }

        // This flag feeds the next snapshot, and the result below still reports Committed when the
        // registry half failed.
        _registryRefused = !registry;

        return new RuntimeTransaction(snapshot, RuntimeWriteStatus.Committed, chained, registry);
    }

    /// <summary>
    /// Resolves an unknown state by continuing the chain from the copy read at
    /// <paramref name="over"/>. A request whose place no longer reads as a record
    /// is rejected.
    /// </summary>
    private RuntimeTransaction CommitResolve(RuntimeSnapshot snapshot, RuntimeRecord content,
        RuntimePlace? over)
    {
        // The place must still read as a record under the copies captured in this snapshot;
        // otherwise the request is rejected.
        if (over is not { } place || RuntimeRecordSet.ReadAs(snapshot.Copies, place) is not { Record: not null } reading)
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.Rejected,
                record: null, registryCommitted: false);

        // A receipt or state read from its prepared copy is promoted first; one that
        // cannot be promoted stops the commit.
        var unpublished = new HashSet<RuntimeRecordKind>();
        // Promotion failures here are not fatal by themselves; they become the unpublished set
        // that makes CommitNext refuse to overwrite that record.
        if (reading.Receipt.Place == RuntimePlace.Next && !_receipt.Next!.MoveTo(_receipt.File.Path))
            unpublished.Add(RuntimeRecordKind.Receipt);
        if (reading.StateVersion.Place == RuntimePlace.Next && !_state.Next!.MoveTo(_state.File.Path))
            unpublished.Add(RuntimeRecordKind.State);

        return CommitNext(snapshot, reading, content, unpublished);
    }

    private RuntimeTransaction CommitNewChain(RuntimeSnapshot snapshot, RuntimeRecord content)
    {
        // The new chain's marker takes the reading's adoption data, and the marker is encoded with
        // no prior plaintext.
        var (marker, record) = RuntimeRecordSet.NewChain(RuntimeChain.NewChain(content, _newId()), snapshot.Reading.Adoption);

        if (RuntimeRecordCodec.Problem(record) is { } problem)
            throw new ArgumentException($"Not a valid runtime record: {problem}.", nameof(content));

        // A new chain is the marker alone; until it commits no chain exists.
        var sealed_ = Seal(() => RuntimeRecordCodec.EncodeMarker(marker, default));
        if (sealed_ is null)
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.ProtectFailed,
                record: null, registryCommitted: false);

        // A new chain has no prepared copies, so a failed marker commit needs no cleanup.
        if (!_marker.File.Commit(sealed_))
            return new RuntimeTransaction(snapshot, RuntimeWriteStatus.FileFailed,
                record: null, registryCommitted: false);

        bool registry = _marker.Registry.Write(sealed_);
        _registryRefused = !registry;

        return new RuntimeTransaction(snapshot, RuntimeWriteStatus.Committed, record, registryCommitted: registry);
    }

    /// <summary>A record that cannot be protected is refused rather than stored plain.</summary>
    private byte[]? Seal(Func<byte[]> encode)
    {
        byte[] payload;

        try
        {
            // Only a too-large record is turned into a refusal; any other encoder exception
            // propagates to the caller of Execute.
            payload = encode();
        }
        catch (RuntimeRecordTooLargeException)
        {
            return null;
        }

        var protectedBytes = _protector.Protect(payload);

        // Sealing is refused when the protector returns null or when its output is over the cap.
        return protectedBytes is null || protectedBytes.Length > MaxFileBytes
            ? null
            : protectedBytes;
    }

    /// <summary>Any prepared copy already written is dropped so the previous record stays in force.</summary>
    private RuntimeTransaction Abandoned(RuntimeSnapshot snapshot, bool preparedReceipt, bool preparedState)
    {
        // Both deletes run even for a prepared copy whose commit was never reached because an
        // earlier one failed.
        if (preparedReceipt) _receipt.Next!.Delete();
        if (preparedState) _state.Next!.Delete();

        return new RuntimeTransaction(snapshot, RuntimeWriteStatus.FileFailed,
            record: null, registryCommitted: false);
    }

    // ════════════════════════════════════════════════════════════════════════
    // Early start: finish what an interrupted commit started. Steps run in
    // phase order. The steps that fail are returned.
    // ════════════════════════════════════════════════════════════════════════

    private List<RuntimeRepairStep> Repair(RuntimeReading reading)
    {
        var failed = new List<RuntimeRepairStep>();

        // OrderBy is a stable sort, so steps that share a phase keep the order in which the
        // reading listed them.
        foreach (var step in reading.Repairs.OrderBy(step => step.Phase))
        {
            var places = PlacesOf(step.Record);

            // Promote moves the prepared file over the main file; RepairFile rewrites either the
            // file or the registry value from the step's ciphertext; every other action deletes
            // the copy at the step's place.
            bool ok = step.Action switch
            {
                RepairAction.Publish => places.Next!.MoveTo(places.File.Path),
                RepairAction.Write => step.Place == RuntimePlace.File
                    ? places.File.Commit(step.Ciphertext!)
                    : places.Registry.Write(step.Ciphertext!),
                _ => step.Place switch
                {
                    RuntimePlace.File => places.File.Delete(),
                    RuntimePlace.Next => places.Next!.Delete(),
                    _ => places.Registry.Delete(),
                },
            };

            // Failed steps are collected and returned instead of thrown, and Execute reads them to
            // set the registry flag, the rolled-forward flag and the unpublished set.
            if (!ok) failed.Add(step);
        }

        return failed;
    }

    /// <summary>
    /// Any kind other than Marker or Receipt maps to the state places.
    /// </summary>
    private RuntimePlaces PlacesOf(RuntimeRecordKind record) => record switch
    {
        RuntimeRecordKind.Marker => _marker,
        RuntimeRecordKind.Receipt => _receipt,
        _ => _state,
    };

    /// <summary>
    /// All eight copies are read and classified on every Execute, including the prepared copies and
    /// the registry values.
    /// </summary>
    private RuntimeCopies ReadCopies() => new()
    {
        MarkerFile = Classify<MarkerRecord>(_marker.File.Read(), RuntimeRecordCodec.DecodeMarker),
        MarkerRegistry = Classify<MarkerRecord>(_marker.Registry.Read(), RuntimeRecordCodec.DecodeMarker),
        ReceiptFile = Classify<ReceiptRecord>(_receipt.File.Read(), RuntimeRecordCodec.DecodeReceipt),
        ReceiptNext = Classify<ReceiptRecord>(_receipt.Next!.Read(), RuntimeRecordCodec.DecodeReceipt),
        ReceiptRegistry = Classify<ReceiptRecord>(_receipt.Registry.Read(), RuntimeRecordCodec.DecodeReceipt),
        StateFile = Classify<StateRecord>(_state.File.Read(), RuntimeRecordCodec.DecodeState),
        StateNext = Classify<StateRecord>(_state.Next!.Read(), RuntimeRecordCodec.DecodeState),
        StateRegistry = Classify<StateRecord>(_state.Registry.Read(), RuntimeRecordCodec.DecodeState),
    };

    private RuntimeCopy<TRecord> Classify<TRecord>(StoredRead read, Decoder<TRecord> decode)
        where TRecord : class
    {
        switch (read.Status)
        {
            case StoredReadStatus.Absent:
                return RuntimeCopy<TRecord>.Absent;
            case StoredReadStatus.AccessError:
                return RuntimeCopy<TRecord>.AccessError;
            // An oversized stored value is reported as Malformed, so it counts as damage and is
            // not treated as missing.
            case StoredReadStatus.TooLarge:
                // Too large is damage, never nothing.
                return RuntimeCopy<TRecord>.Malformed();
            case StoredReadStatus.Foreign:
                // A foreign copy is reported as a protection failure without its bytes.
                return RuntimeCopy<TRecord>.DpapiFailed();
            case StoredReadStatus.Bytes when read.Bytes is { Length: 0 }:
                // An empty value reads the same as an absent file.
                return RuntimeCopy<TRecord>.Absent;
        }

        // Every early status has already returned, so only the Bytes status with a non-empty
        // payload reaches this point.
        var bytes = read.Bytes!;
        var unprotected = _protector.Unprotect(bytes);

        // Decoding runs only on successful unprotection; a protection failure keeps the raw bytes
        // and any other status counts as an access error.
        return unprotected.Status switch
        {
            UnprotectStatus.Ok => RuntimeCopy<TRecord>.FromPlaintext(
                bytes, unprotected.Plaintext!, plaintext => decode(plaintext)),
            UnprotectStatus.DpapiFailed => RuntimeCopy<TRecord>.DpapiFailed(bytes),
            _ => RuntimeCopy<TRecord>.AccessError,
        };
    }

    /// <summary>
    /// A dedicated delegate is needed because ReadOnlySpan cannot be a generic type argument of
    /// Func in this language version.
    /// </summary>
    private delegate TRecord? Decoder<out TRecord>(ReadOnlySpan<byte> plaintext);
}
