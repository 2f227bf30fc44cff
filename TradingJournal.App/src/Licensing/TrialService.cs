/*
 * Each Evaluate reads every store, keeps the copies whose seal and parse succeed, and fixes the
 * current time from them. It then rewrites all stores with the merged state and asks TrialPeriod
 * for the status. RecordWarningShown relies on the state and time left by the last Evaluate, so
 * Evaluate must run first. With recordsProgress false, the state is kept only in memory.
 */
using System.Linq;
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing;

// Reads and writes both copies of the twin and decides the public state from them. The clock used is always the later of now, every stored stamp and the evidence beside this installation, so putting the computer's date back only ever makes the trial look longer-lived, never refreshed.
internal sealed partial class TrialService
{

    private readonly IReadOnlyList<IProtectedStore> _stores;

    private readonly IReadOnlyList<string> _witnessPaths;

    private readonly ClockBounds _bounds;

    private readonly Func<DateTimeOffset> _clock;

    private readonly Func<DateTimeOffset?> _journalFirstUsed;

    private readonly bool _recordsProgress;

    /// <summary>
    /// Last state passed to Save, kept even when nothing was persisted. It stays null until the
    /// first Evaluate.
    /// </summary>
    private TrialState? _written;

    private DateTimeOffset _now;


    public TrialService(IReadOnlyList<IProtectedStore> stores, ClockBounds bounds, Func<DateTimeOffset> clock, IReadOnlyList<string> witnessPaths, Func<DateTimeOffset?> journalFirstUsed, bool recordsProgress = true) { _stores = stores; _bounds = bounds; _clock = clock; _witnessPaths = witnessPaths; _journalFirstUsed = journalFirstUsed; _recordsProgress = recordsProgress; }

    public TrialStatus Evaluate()
    {
        var records = ReadRecords();
        _now = _bounds.Latest(_clock(), records.Select(record => (DateTimeOffset?)record.LastSeenAt).Concat(DiskClockEvidence.Gather(_witnessPaths)));
        var started = StartedAt(records);
        // The earliest warning among the copies wins. With no copy carrying one, Min over nullable
        // values gives null.
        var warned = records.Select(record => record.WarnedAt).Where(warned => warned.HasValue).Min();
        var state = new TrialState { StartedAt = started, LastSeenAt = _now, WarnedAt = warned };
        // Rewriting every store also restores a copy that was missing or failed its seal.
        Save(state);
        return TrialPeriod.Evaluate(started, _now, warned.HasValue);
    }

    // The notice is recorded once; a state that already carries it is left as it is.
    public void RecordWarningShown()
    {
        if (_written is not { WarnedAt: null } state) { return; }
        // The warning is stamped with the time fixed by the last Evaluate, not a fresh clock
        // reading.
        Save(state with { WarnedAt = _now });
    }

    // A copy whose seal fails contributes nothing, rather than being trusted or down-graded, whatever stood under the seal decides nothing.
    private IReadOnlyList<TrialState> ReadRecords() => _stores.Select(store => TrialState.TryParse(DpapiProtector.Unprotect(store.Read()))).Where(record => record is not null).Select(record => record!).ToList();

    // A store that cannot be written leaves the others behind, and that is what the partner copy exists for.
    private void Save(TrialState state)
    {
        _written = state;
        if (!_recordsProgress) { return; }
        var content = DpapiProtector.Protect(state.Format());
        // When protection fails, no store is written, but _written still holds the new state.
        if (content is null) { return; }
        // Each store's own success result is ignored.
        foreach (var store in _stores) { store.Write(content); }
    }
}
