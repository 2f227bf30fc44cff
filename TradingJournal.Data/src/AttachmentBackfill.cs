/*
 * Moves screenshots that are still files under an attachments folder beside the database into
 * attachment_data, then deletes that folder. Run decides whether there is anything to do by
 * checking for the relative_path column. It then collects the rows that have no attachment_data
 * yet, refuses the run if any of their files is missing, copies all of them with thumbnails in a
 * single transaction, and only after the commit removes the folder. Each Run opens its own
 * connection and keeps no state between calls.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace TradingJournal.Data;

public sealed record AttachmentBackfillResult(int Moved, bool RemovedDirectory)
{
    /// <summary>
    /// Returned when the schema has no relative_path column; no files are read and no folder is
    /// touched.
    /// </summary>
    public static readonly AttachmentBackfillResult Nothing = new(0, false);
}

/// <summary>
/// Moves screenshots that still live in attachments/{tradeId}/ into attachment_data.
///
/// This is the step for journals that predate the database-resident screenshot
/// format. It only runs while the attachments table still has its relative_path
/// column.
///
/// Copy first, clean up after: if anything fails, nothing has been deleted.
/// If any referenced file is missing, the whole run is refused before a single
/// row is written. Once every screenshot is in attachment_data, the attachments
/// folder is removed.
/// </summary>
public sealed class AttachmentBackfill
{
    /// <summary>
    /// How many missing files the error names. The whole set is counted, and the
    /// trades it spans are listed in full: those are what the owner has to go find.
    /// </summary>
    private const int MaxListedFiles = 20;

    private readonly SqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// Receives the full image bytes and returns thumbnail bytes. Any exception it throws stops the
    /// whole move.
    /// </summary>
    private readonly Func<byte[], byte[]> _makeThumbnail;

    public AttachmentBackfill(SqliteConnectionFactory connectionFactory, Func<byte[], byte[]> makeThumbnail)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        ArgumentNullException.ThrowIfNull(makeThumbnail);
        _connectionFactory = connectionFactory;
        _makeThumbnail = makeThumbnail;
    }

    public AttachmentBackfillResult Run()
    {
        using var connection = _connectionFactory.Open();
        if (!HasRelativePathColumn(connection))
            return AttachmentBackfillResult.Nothing;

        // Derived from the database path, not stored per row: for a database at /data/journal.db
        // the files are looked up under /data/attachments.
        var root = AttachmentsRoot(_connectionFactory.DatabasePath);
        var pending = connection.Query<PendingRow>(
            // Screenshots already in the database are left alone: this run is for
            // the rows that still point at a file, whether or not the folder is
            // still there.
            """
            SELECT a.id            AS Id,
                   a.trade_id      AS TradeId,
                   a.relative_path AS RelativePath
            FROM attachments a
            WHERE NOT EXISTS (SELECT 1 FROM attachment_data d WHERE d.attachment_id = a.id)
            ORDER BY a.id;
            """).AsList();

        // Order matters: the existence check reads nothing into the database, the move commits
        // everything or nothing, and the folder is deleted only after a successful commit.
        AssertEveryFileIsThere(pending, root);
        var moved = MoveIntoDatabase(connection, pending, root);
        // Runs even when nothing was pending, so a folder left behind by an earlier completed run
        // is still removed.
        var removed = RemoveDirectory(root);
        return new AttachmentBackfillResult(moved, removed);
    }

    /// <summary>Every row in one transaction, the thumbnail built against the bytes already read.</summary>
    private int MoveIntoDatabase(SqliteConnection connection, IReadOnlyList<PendingRow> pending, string root)
    {
        // No transaction is opened for an empty set; Run still goes on to remove the folder.
        if (pending.Count == 0)
            return 0;

        // Disposed without Commit whenever an exception leaves the loop, whether from reading a
        // file, the thumbnail delegate or an insert, which rolls back every row inserted so far.
        using var transaction = connection.BeginTransaction();
        foreach (var row in pending)
        {
            // The same bytes are both stored as the image and passed to the thumbnail delegate, so
            // each file is read once.
            var bytes = File.ReadAllBytes(Path.Combine(root, row.RelativePath));
            byte[] thumbnail;
            try
            {
                thumbnail = _makeThumbnail(bytes);
            }
            catch (Exception ex)
            {
                // Transactional: the error unwinds this transaction uncommitted, so a
                // corrupt file leaves the journal exactly as it was found.
                throw new InvalidOperationException(
                    $"Screenshot {row.Id} of trade {row.TradeId} ('{row.RelativePath}') could not be " +
                    "decoded, and moving the screenshots into the database was stopped. Nothing was written and " +
                    "nothing was deleted.", ex);
            }

            connection.Execute(
                """
                INSERT INTO attachment_data (attachment_id, image, thumbnail)
                VALUES (@attachmentId, @image, @thumbnail);
                """,
                new { attachmentId = row.Id, image = bytes, thumbnail },
                transaction);
        }

        transaction.Commit();
        // Counts the rows handed in, all of which were inserted if Commit was reached.
        return pending.Count;
    }

    /// <summary>
    /// Refuses the whole run, before anything is written, when any pending row
    /// points at a file that is not on disk.
    /// </summary>
    private static void AssertEveryFileIsThere(IReadOnlyList<PendingRow> pending, string root)
    {
        // Every pending row is checked before any is moved. A row whose file is missing blocks all
        // the others.
        var missing = pending.Where(row => !File.Exists(Path.Combine(root, row.RelativePath))).ToList();
        if (missing.Count == 0)
            return;

        // Trade ids are de-duplicated and sorted ascending, so three missing files of trade 7 and
        // one of trade 2 list as "2, 7".
        var affected = missing.Select(row => row.TradeId).Distinct().Order().ToList();
        var message = new System.Text.StringBuilder();
        message.AppendLine(
            $"The journal refers to {missing.Count} screenshot file(s) that are not on disk. Moving " +
            "the screenshots into the database was stopped before anything was written: no row was " +
            "changed, no file was removed, and the attachments folder is untouched.");
        message.AppendLine($"Trades affected ({affected.Count}): {string.Join(", ", affected)}");
        message.AppendLine($"Missing files, relative to '{root}':");
        // With 25 missing files, the first 20 in id order are named and the tail line reads "...
        // and 5 more".
        foreach (var row in missing.Take(MaxListedFiles))
            message.AppendLine($"  screenshot {row.Id}, trade {row.TradeId}: {row.RelativePath}");
        if (missing.Count > MaxListedFiles)
            message.AppendLine($"  ... and {missing.Count - MaxListedFiles} more");
        throw new InvalidOperationException(message.ToString());
    }

    /// <summary>
    /// Removes the attachments folder with everything still in it, and reports
    /// whether there was a folder to remove.
    /// </summary>
    private static bool RemoveDirectory(string root)
    {
        if (!Directory.Exists(root))
            return false;

        // Recursive, so files in the folder that no row referred to are deleted too.
        Directory.Delete(root, true);
        return true;
    }

    private static bool HasRelativePathColumn(SqliteConnection connection)
    {
        var columns = connection.Query<string>("SELECT name FROM pragma_table_info('attachments');");
        return columns.Any(name => string.Equals(name, "relative_path", StringComparison.Ordinal));
    }

    /// <summary>
    /// GetFullPath resolves a relative database path against the current directory.
    /// GetDirectoryName returns null only for a root path, which is turned into an exception.
    /// </summary>
    private static string AttachmentsRoot(string databasePath) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(databasePath))
                ?? throw new ArgumentException("Cannot resolve database directory.", nameof(databasePath)),
            "attachments");

    /// <summary>
    /// Dapper fills these init properties from the Id, TradeId and RelativePath aliases in the
    /// pending query.
    /// </summary>
    private sealed record PendingRow
    {
        public int Id { get; init; }
        public int TradeId { get; init; }
        public string RelativePath { get; init; } = string.Empty;
    }
}
