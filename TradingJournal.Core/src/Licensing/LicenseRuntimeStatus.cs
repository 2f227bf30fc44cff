/*
 * Gathers the licence state, optional grace result, support reason and a clock-problem flag into
 * one immutable record for the shell.
 */
namespace TradingJournal.Core.Licensing;

/// <summary>Combines licence state, grace, and the weaker startup conditions for the shell.</summary>
public sealed record LicenseRuntimeStatus
{
    public static LicenseRuntimeStatus Unavailable { get; } = new() { State = LicenseRuntimeState.Unavailable };

    public static LicenseRuntimeStatus InstallationIncomplete { get; } = new() { State = LicenseRuntimeState.InstallationIncomplete };

    public required LicenseRuntimeState State { get; init; }

    public GraceStatus? Grace { get; init; }

    public SupportReason Support { get; init; }

    public bool HasTimeProblem { get; init; }

    /// <summary>
    /// Only this factory sets `Support`; the other shared instances leave it at its default value.
    /// </summary>
    public static LicenseRuntimeStatus NeedsSupport(SupportReason reason) => new() { State = LicenseRuntimeState.NeedsSupport, Support = reason };
}
