/*
 * Tells whether the process that owns a licensing attempt is still running. An owner is its
 * process id together with that process's start time, so a later process that was given the same
 * id is not mistaken for the owner.
 */
using System.Diagnostics;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Transport;

internal sealed class ProcessLiveness
{
    /// <summary>Start times read back for one process can differ by clock-tick rounding.</summary>
    private static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(1);

    private readonly Func<long, DateTimeOffset?> _startTimeOf;

    /// <param name="startTimeOf">The start time of the running process with this id, or null when
    /// none runs; the operating system is asked when this is null.</param>
    public ProcessLiveness(Func<long, DateTimeOffset?>? startTimeOf = null) =>
        _startTimeOf = startTimeOf ?? StartTimeOf;

    /// <summary>This process as an attempt's owner.</summary>
    public static AttemptOwner Current()
    {
        using var self = Process.GetCurrentProcess();
        return new AttemptOwner(self.Id, WirePrimitives.TruncateToMilliseconds(self.StartTime.ToUniversalTime()));
    }

    public OwnerLiveness Check(AttemptOwner owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return _startTimeOf(owner.Pid) is { } started && (started - owner.ProcessStartedAt).Duration() <= StartTolerance
            ? OwnerLiveness.Alive
            : OwnerLiveness.Dead;
    }

    private static DateTimeOffset? StartTimeOf(long pid)
    {
        try
        {
            using var process = Process.GetProcessById(checked((int)pid));
            return process.HasExited ? null : new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
