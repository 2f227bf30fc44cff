/*
 * Carries both schema versions when a journal records a higher version than the newest migration
 * this build knows; MigrationRunner throws it before applying anything.
 */
namespace TradingJournal.Data.Migrations;

/// <summary>Thrown when the journal is at a schema version this build does not know.</summary>
public sealed class JournalNewerThanBuildException : Exception
{
    /// <summary>
    /// Example: a journal at 7 opened by a build at 5 gives a message naming both numbers, with the
    /// two properties holding 7 and 5.
    /// </summary>
    public JournalNewerThanBuildException(int journalVersion, int knownVersion)
        : base(
            $"The journal is at schema version {journalVersion}, but this build only " +
            $"knows version {knownVersion}. Install the newer version to open it.")
    {
        JournalVersion = journalVersion;
        KnownVersion = knownVersion;
    }

    /// <summary>The schema version recorded in the journal.</summary>
    public int JournalVersion { get; }

    /// <summary>The newest schema version this build knows.</summary>
    public int KnownVersion { get; }
}
