/*
 * Runs the process. An installer-completion request is handled and its exit code returned without
 * any window; otherwise the Avalonia desktop app is built and started with the command-line
 * arguments. Failures the app cannot show itself are reported through StartupError and end the
 * process with exit code 1: a journal switch that could not be honoured, or a journal written by a
 * newer build. Any other exception is not caught here.
 */
using System.Runtime.InteropServices;
using Avalonia;
using TradingJournal.App.Licensing.Runtime;
using TradingJournal.Data.Migrations;

namespace TradingJournal.App;

/// <summary>
/// <para>Process entry point.</para>
/// <para>Starts the Avalonia desktop lifetime and reports a failure that happens before
/// the window exists, when there is no UI to report it.</para>
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Installer completion is a maintenance request, never a launch.
        if (InstallationInitializer.IsRequested(args))
        {
            // This returns before Avalonia is configured at all.
            return InstallationInitializer.RunForCurrentUser();
        }

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            // Reached only after the desktop lifetime has ended without an exception escaping it.
            return 0;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or ArgumentException)
        {
            // The switch could not be honoured, and the UI is exactly what is not
            // there to report it. A console host sees stderr; the desktop host sees
            // the message box.
            StartupError.Report(exception.Message);
            return 1;
        }
        catch (JournalNewerThanBuildException exception)
        {
            // The journal was written by a newer build than this one.
            StartupError.Report(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.Strings.StartupJournalNewerThanApplication,
                exception.JournalVersion,
                exception.KnownVersion));
            return 1;
        }
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp()
    {
        return Avalonia.AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}

/// <summary>
/// How a process with no window yet tells the person something went wrong.
/// </summary>
/// <remarks>
/// <para>A console host prints to standard error, which a hidden launcher may throw
/// away.</para>
/// <para>On Windows the message also goes into a message box. Win32 is used directly
/// rather than Avalonia, since Avalonia may be exactly what is not there yet.</para>
/// </remarks>
internal static class StartupError
{
    private const uint IconError = 0x10; // MB_ICONERROR

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    /// <summary>Reports a startup failure to standard error and, on Windows, in a message box.</summary>
    public static void Report(string message)
    {
        // Standard error is always written first. The message box is attempted only on Windows, so
        // user32 is never called on other platforms.
        Console.Error.WriteLine(message);
        if (OperatingSystem.IsWindows())
        {
            // MessageBoxW blocks until the person closes it, so Main does not return before then.
            MessageBoxW(IntPtr.Zero, message, AppInfo.ProductName, IconError);
        }
    }
}
