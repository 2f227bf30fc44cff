/*
 * Completes an installation for the user who runs it: the installer starts the program with one
 * switch, and the program then starts this user's licensing store (a new record chain where none
 * stands) and exits with a code, without opening any window.
 */
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Runtime;

internal static class InstallationInitializer
{
    /// <summary>The switch the installer passes.</summary>
    public const string Switch = "--complete-installation";

    /// <summary>Whether this start is the installer's completion request.</summary>
    public static bool IsRequested(IReadOnlyList<string> args) =>
        args.Any(arg => string.Equals(arg, Switch, StringComparison.OrdinalIgnoreCase));

    /// <summary>0 when the current user's store holds a record afterwards, 1 when it does not.</summary>
    public static int RunForCurrentUser() => Run(RuntimeStore.ForCurrentUser());

    internal static int Run(RuntimeStore store)
    {
        var transaction = store.Execute(snapshot => snapshot.State is RuntimeStoreState.Empty or RuntimeStoreState.Lost
            ? new RuntimeWrite(RuntimeWriteKind.NewChain, RuntimeRecord.NewInstallation(WirePrimitives.NewSecret()))
            : null);
        // An existing record is left as it stands; a new chain counts once its files are written.
        return transaction.FileCommitted || transaction.Snapshot.Record is not null ? 0 : 1;
    }
}
