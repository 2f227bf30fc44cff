/*
 * Decides what local records may supply while the account state is resolved. Open always hands
 * back the local trial, because stored licenses are not honoured. TrialFor picks between starting
 * or reading the trial according to the runtime state. StartedTrial reads trial records from the
 * protected stores and evaluates them against clock bounds, without starting a trial.
 */
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing;

/// <summary>The user-account decision that the desktop shell no longer derives from local records.</summary>
internal static class LicensingDecision
{
    /// <summary>Whether local state may supply the user's licensed tier and access.</summary>
    public static bool HonoursStoredLicense => false;

    /// <summary>Opens the local case while the shell restores the subscriber's account.</summary>
    /// <param name="readStoredLicense">The local protected-license reader, called only when honoured.</param>
    /// <param name="openTrial">The local convenience trial the first Live session paints from.</param>
    /// <returns>Optimistic local access paired with its offline source.</returns>
    public static (LicenseState? License, TrialStatus? Trial) Open(
        Func<LicenseState?> readStoredLicense,
        Func<TrialStatus?> openTrial)
    {
        // Because HonoursStoredLicense is false, this branch is always taken and readStoredLicense
        // is never called.
        if (!HonoursStoredLicense)
            return (null, openTrial());

        var license = readStoredLicense();
        // A stored license, when present, replaces the trial rather than accompanying it.
        return license is null ? (null, openTrial()) : (license, null);
    }

    /// <summary>The trial status an offline source establishes for a resolved runtime answer.</summary>
    /// <param name="status">The runtime account decision.</param>
    /// <param name="openTrial">Establishes this device's trial on first launch.</param>
    /// <param name="readStartedTrial">Reads the already-established trial without starting one.</param>
    /// <param name="sunset">When set, only the stored evidence is read and no trial is started.</param>
    /// <returns>The local trial paint for a convenience trial; otherwise the stored evidence.</returns>
    public static TrialStatus TrialFor(
        LicenseRuntimeStatus status,
        Func<TrialStatus?> openTrial,
        Func<TrialStatus?> readStartedTrial,
        bool sunset = false)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(openTrial);
        ArgumentNullException.ThrowIfNull(readStartedTrial);

        // Sunset overrides the runtime state, so no trial can be started whatever state is
        // reported.
        if (sunset)
            return readStartedTrial()!;

        // Only the four convenience-trial states may establish a trial on first launch. Every
        // other state only reads a trial that has already started.
        return status.State is LicenseRuntimeState.NoVerifiedReceipt or
            LicenseRuntimeState.InstallationIncomplete or
            LicenseRuntimeState.ActivationPending or
            LicenseRuntimeState.Unavailable
            ? openTrial()!
            : readStartedTrial()!;
    }

    /// <summary>The stored trial, clock-normalised, or null when none has been started on this device.</summary>
    /// <param name="stores">The protected stores to read from.</param>
    /// <param name="bounds">The accepted clock bounds stored timestamps pass through.</param>
    /// <param name="clock">The local clock the evaluation runs against.</param>
    public static TrialStatus? StartedTrial(
        IReadOnlyList<IProtectedStore> stores,
        ClockBounds bounds,
        DateTimeOffset clock)
    {
        ArgumentNullException.ThrowIfNull(stores);
        ArgumentNullException.ThrowIfNull(bounds);

        // OfType drops the nulls returned for stores that do not parse.
        var states = stores
            .Select(store => TrialState.TryParse(DpapiProtector.Unprotect(store.Read())))
            .OfType<TrialState>()
            .ToList();
        var latest = bounds.Latest(clock, states.Select(record => (DateTimeOffset?)record.LastSeenAt));
        // Start times that AcceptRecorded rejects are discarded. When no store keeps an accepted
        // start, the device counts as never having started a trial.
        var started = states.Select(record => bounds.AcceptRecorded(record.StartedAt)).Where(started => started.HasValue).Select(started => started!.Value);
        if (!started.Any()) return null;

        // A start later than the latest seen time is clamped to it.
        var firstStart = started.Min() > latest ? latest : started.Min();
        // For example, starts on day 5 and day 3 with a latest time of day 4 evaluate from day 3,
        // while a single start on day 10 is clamped to day 4. A warning recorded in any one store
        // counts as already shown.
        return TrialPeriod.Evaluate(
            firstStart,
            latest,
            states.Any(static state => state.WarnedAt.HasValue));
    }
}
