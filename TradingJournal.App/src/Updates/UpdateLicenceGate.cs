/*
 * Decides from the licence state whether update checks and offers are open: a revoked licence
 * closes them, every other state leaves them open.
 */
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Updates;

/// <summary>Whether the licence state lets the program look for and offer updates.</summary>
public static class UpdateLicenceGate
{
    public static bool IsOpen(LicenseRuntimeState state) => state != LicenseRuntimeState.Revoked;
}
