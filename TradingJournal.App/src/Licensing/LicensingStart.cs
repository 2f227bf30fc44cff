/*
 * Decides licensing at startup. Without configuration it returns only a trial, read with
 * readStartedTrial when sunset is set and from openTrial otherwise. With configuration it opens
 * the runtime. A revoked status disposes the runtime and returns neither runtime nor trial. Any
 * other status keeps the runtime and lets LicensingDecision.TrialFor choose the trial.
 */
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing;

internal sealed record LicensingStart(
    LicensingRuntime? Runtime,
    LicenseRuntimeStatus Status,
    TrialStatus? Trial)
{
    /// <summary>
    /// Only Revoked keeps the journal closed; Unavailable and every other state open it.
    /// </summary>
    public bool OpensJournal => Status.State != LicenseRuntimeState.Revoked;

    public static LicensingStart Open(
        LicensingConfiguration? configuration,
        Func<LicensingConfiguration, LicensingRuntime> openRuntime,
        Func<TrialStatus?> openTrial,
        Func<TrialStatus?> readStartedTrial,
        bool sunset = false)
    {
        ArgumentNullException.ThrowIfNull(openRuntime);
        ArgumentNullException.ThrowIfNull(openTrial);
        ArgumentNullException.ThrowIfNull(readStartedTrial);
        if (configuration is null)
            return new LicensingStart(
                null, LicenseRuntimeStatus.Unavailable,
                sunset ? readStartedTrial() : openTrial());

        var runtime = openRuntime(configuration);
        if (runtime.Status.State == LicenseRuntimeState.Revoked)
        {
            // Revocation is authoritative: no usable runtime and no trial.
            var revoked = runtime.Status;
            // The status is copied out before Dispose, so the returned record never reads from the
            // disposed runtime.
            runtime.Dispose();
            return new LicensingStart(null, revoked, null);
        }

        return new LicensingStart(
            runtime,
            runtime.Status,
            LicensingDecision.TrialFor(runtime.Status, openTrial, readStartedTrial, sunset));
    }
}
