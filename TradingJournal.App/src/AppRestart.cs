/*
 * Restarts the application by letting the current desktop lifetime shut down and starting a new
 * copy of the same executable from its Exit handler. Restart chooses the arguments: either this
 * instance's own, or a copy with the journal switches removed by WithoutJournalSwitch. StartInfo
 * then turns them into a ProcessStartInfo, which Launch starts. When the app is not under the
 * classic desktop lifetime, or the executable path is unknown, nothing is started; the caller gets
 * false and the instance keeps running.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace TradingJournal.App;

/// <summary>
/// Relaunches the app in place and shuts this instance down.
/// </summary>
/// <remarks>
/// <para>The one way to change which data file is open. Opening a journal means
/// building the whole service graph, and none of that is swappable behind a running
/// UI, so a new journal means a fresh process that was told where its file is.</para>
/// <para>The relaunch is registered as an <c>Exit</c> handler of the desktop lifetime,
/// so the normal exit runs to completion before the new process is started.</para>
/// </remarks>
public static class AppRestart
{
    /// <summary>Relaunches now, over whatever journal is open. See <see cref="Restart(bool)"/>.</summary>
    public static bool Restart() => Restart(carryJournalSwitch: true);

    /// <summary>
    /// Shuts this instance down and, on the way out, starts a fresh process over it.
    /// </summary>
    /// <param name="carryJournalSwitch">
    /// Whether the relaunch carries this instance's <c>--create</c> / <c>--db</c>
    /// switches.
    /// </param>
    /// <remarks>
    /// <c>false</c> is for the restart that <i>clears</i> a switch rather than carrying
    /// one over, so the fresh process opens the default journal instead of the file
    /// this one was told to open.
    /// </remarks>
    /// <returns><c>false</c> when not running under the classic desktop lifetime, or
    /// when the relaunch path cannot be determined; the caller keeps control in that
    /// case.</returns>
    public static bool Restart(bool carryJournalSwitch)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return false;
        }

        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
        {
            return false;
        }

        // With carrying on, the arguments are copied unchanged; with it off, the --create and --db
        // switches are stripped. A null Args becomes an empty list either way.
        var arguments = carryJournalSwitch
            ? lifetime.Args?.ToArray() ?? []
            : WithoutJournalSwitch(lifetime.Args ?? []);
        // The handler is attached before Shutdown so it is in place when the lifetime raises Exit.
        // The executable path and arguments are captured now and are not read again at exit.
        lifetime.Exit += (_, _) => Launch(executable, arguments);
        lifetime.Shutdown();
        return true;
    }

    /// <summary>
    /// <paramref name="arguments"/> without any <c>--create</c> / <c>--db</c> switch.
    /// </summary>
    internal static string[] WithoutJournalSwitch(IReadOnlyList<string> arguments)
    {
        // Matching is on whole arguments and ignores case. For example, ["--DB", "a.db", "--x",
        // "--create"] gives ["--x"]: --create drops only itself, while --db drops itself and the
        // argument after it. A --db with nothing after it simply ends the loop.
        var kept = new List<string>(arguments.Count);
        for (var index = 0; index < arguments.Count; index++)
        {
            if (string.Equals(arguments[index], "--create", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(arguments[index], "--db", StringComparison.OrdinalIgnoreCase))
            {
                // Skip the file name too, or a dropped flag would leave a stray argument
                // behind for the startup arbiter to read as a file path.
                index++;
                continue;
            }

            kept.Add(arguments[index]);
        }

        return [.. kept];
    }

    /// <summary>
    /// Builds the start info for the relaunch process.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string executable, IReadOnlyList<string> arguments)
    {
        // The program is started through the shell. Its working directory is the executable's own
        // folder, or empty when the path has no directory part.
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? string.Empty,
        };

        // ArgumentList, never a formatted single command line: a journal path under a
        // Windows user name can carry a space or an apostrophe.
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    private static void Launch(string executable, IReadOnlyList<string> arguments)
    {
        try
        {
            Process.Start(StartInfo(executable, arguments));
        }
        catch (Exception)
        {
            // This instance is already exiting; there is nothing left to fall back to.
        }
    }
}
