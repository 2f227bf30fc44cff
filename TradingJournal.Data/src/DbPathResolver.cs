/*
 * Chooses the journal file from the command line. A --db switch followed by a path wins; otherwise
 * the per-user file under local application data is used. Switches are matched case-insensitively,
 * and only the first --db counts. A path to a file that does not exist is refused unless the
 * create switch appears anywhere in the arguments.
 */
namespace TradingJournal.Data;

/// <summary>
/// Resolves where the journal database lives: the per-user default, or a path given on the
/// command line.
/// </summary>
public static class DbPathResolver
{
    public const string DatabaseFileName = "journal.db";
    public const string VendorFolderName = "Selbeno";
    public const string ProductFolderName = "Proof";

    /// <summary>The command-line switches this resolver understands.</summary>
    public const string PathSwitch = "--db";
    public const string CreateSwitch = "--create";

    /// <summary>
    /// The per-user data directory: the vendor and product folders under the local application
    /// data folder.
    /// </summary>
    public static string DefaultDirectory
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            VendorFolderName,
            ProductFolderName);

    /// <summary>The journal the application itself opens when nothing overrides it.</summary>
    public static string DefaultDatabasePath => Path.Combine(DefaultDirectory, DatabaseFileName);

    /// <summary>
    /// The database this process should open, given its command-line arguments: the full path
    /// after <c>--db</c> if present, otherwise <see cref="DefaultDatabasePath"/>.
    /// </summary>
    public static string Resolve(IReadOnlyList<string>? args)
    {
        if (args is null)
            return DefaultDatabasePath;

        for (int i = 0; i < args.Count; i++)
        {
            // Matching is exact apart from case, so a form such as --db=path is not recognised.
            if (!string.Equals(args[i], PathSwitch, StringComparison.OrdinalIgnoreCase))
                continue;

            // The switch as the last argument, or followed by blank text, has no path and is an
            // error rather than a fall-back to the default.
            string? candidate = i + 1 < args.Count ? args[i + 1] : null;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                throw new ArgumentException($"{PathSwitch} needs a path to a journal file.", nameof(args));
            }

            // A relative path resolves against the current working directory, so the returned path
            // is always absolute.
            string path = Path.GetFullPath(candidate);

            // A missing file is refused unless --create is given, so a typo in a path does not
            // silently start an empty journal.
            if (!File.Exists(path) && !Mentions(args, CreateSwitch))
            {
                throw new FileNotFoundException(
                    $"No journal at '{path}'. Pass {CreateSwitch} to start a new one there.", path);
            }

            return path;
        }

        // No switch, or a null list, means the default file; whether that file exists is not
        // checked here.
        return DefaultDatabasePath;
    }

    /// <summary>
    /// Case-insensitive exact-match lookup of a switch in an argument list.
    /// </summary>
    public static bool Mentions(IReadOnlyList<string> args, string flag)
    {
        // Position does not matter, so --create may come before or after --db.
        for (int i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
