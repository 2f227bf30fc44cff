/*
 * Records each import of a broker file in import_batches and gives the import workflow its
 * transaction helpers. A typical run inserts the batch inside RunInImmediateTransaction, writes
 * its rows with the same connection and transaction, and then updates the status and counts.
 * Methods without a connection parameter open their own short-lived connection and commit each
 * statement on its own. Rollback undoes an import by deleting trades tagged with the batch id and
 * marking the batch rolled_back. FileHashExists then ignores that batch, so the same file can be
 * imported again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

/// <summary>
/// Persists <see cref="ImportBatch"/> rows and provides batch-oriented
/// transaction helpers for the import workflow.
/// </summary>
public sealed class ImportBatchRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Shared by both Insert overloads; last_insert_rowid() is read on the same connection right
    /// after the INSERT, so it yields this batch's id.
    /// </summary>
    private const string InsertSql =
        """
        INSERT INTO import_batches (
            profile_id, account_id, file_name, file_hash,
            imported_at, rows_total, rows_imported, rows_skipped,
            status, log)
        VALUES (
            @ProfileId, @AccountId, @FileName, @FileHash,
            @ImportedAt, @RowsTotal, @RowsImported, @RowsSkipped,
            @Status, @Log);

        SELECT last_insert_rowid();
        """;

    /// <summary>
    /// Only status, the two counts and log change; rows_total, file name, hash, profile and import
    /// time keep their inserted values. An unknown batchId updates nothing and raises no error.
    /// </summary>
    private const string UpdateStatusSql =
        """
        UPDATE import_batches SET
            status        = @status,
            rows_imported = @rowsImported,
            rows_skipped  = @rowsSkipped,
            log           = @log
        WHERE id = @batchId;
        """;

    public ImportBatchRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        _connectionFactory = connectionFactory;
    }

    /// <summary>Inserts an import batch and returns the generated row id.</summary>
    public int Insert(ImportBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        using var connection = _connectionFactory.Open();
        return connection.QuerySingle<int>(InsertSql, ToParameters(batch));
    }

    /// <summary>Inserts an import batch within the given transaction and connection.</summary>
    public int Insert(ImportBatch batch, System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Because this runs inside the caller's transaction, the returned id can be used as
        // import_batch_id for rows written in the same transaction, and it disappears with them if
        // that transaction is rolled back.
        return connection.QuerySingle<int>(InsertSql, ToParameters(batch), transaction: transaction);
    }

    /// <summary>Updates mutable fields on an existing batch (status, counts, log).</summary>
    public void UpdateStatus(int batchId, string status, int rowsImported, int rowsSkipped, string? log)
    {
        // No explicit transaction, so SQLite commits this single UPDATE on its own as soon as it
        // runs.
        using var connection = _connectionFactory.Open();
        connection.Execute(UpdateStatusSql, new
        {
            batchId,
            status,
            rowsImported,
            rowsSkipped,
            log,
        });
    }

    /// <summary>Updates batch status within a caller-supplied transaction.</summary>
    public void UpdateStatus(int batchId, string status, int rowsImported, int rowsSkipped, string? log,
        System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        connection.Execute(UpdateStatusSql, new
        {
            batchId,
            status,
            rowsImported,
            rowsSkipped,
            log,
        }, transaction: transaction);
    }

    /// <summary>
    /// Opens a connection and starts an immediate transaction, invokes
    /// <paramref name="work"/> with both, then commits. If an exception
    /// propagates, the transaction is rolled back when it is disposed.
    /// </summary>
    public T RunInImmediateTransaction<T>(Func<System.Data.IDbConnection, System.Data.IDbTransaction, T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        using var connection = _connectionFactory.Open();
        // deferred: false starts BEGIN IMMEDIATE, taking the write lock up front so no other
        // writer can change data between the reads and writes that work performs.
        using var transaction = connection.BeginTransaction(deferred: false);
        // work must not commit or dispose the transaction itself; if it throws, Commit is skipped
        // and the using disposal rolls everything back, so the result is returned only after a
        // successful commit.
        var result = work(connection, transaction);
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Deletes all trades tagged with <paramref name="batchId"/> inside a single
    /// transaction, then marks the batch status as "rolled_back".
    /// </summary>
    public void Rollback(int batchId)
    {
        using var connection = _connectionFactory.Open();
        using var transaction = connection.BeginTransaction();

        // Both statements share one transaction, so a batch is never marked rolled_back while its
        // trades remain, nor are trades removed without the status change. Calling this again or
        // with an unknown id affects zero rows without error.
        connection.Execute(
            "DELETE FROM trades WHERE import_batch_id = @batchId;",
            new { batchId },
            transaction);

        // Setting this status is what makes FileHashExists stop counting the batch, so the same
        // file can be imported again afterwards.
        connection.Execute(
            "UPDATE import_batches SET status = 'rolled_back' WHERE id = @batchId;",
            new { batchId },
            transaction);

        transaction.Commit();
    }

    /// <summary>Returns all import batches for an account, most recent first.</summary>
    public IReadOnlyList<ImportBatch> GetAll(int accountId)
    {
        const string sql =
            """
            SELECT id            AS Id,
                   profile_id    AS ProfileId,
                   account_id    AS AccountId,
                   file_name     AS FileName,
                   file_hash     AS FileHash,
                   imported_at   AS ImportedAt,
                   rows_total    AS RowsTotal,
                   rows_imported AS RowsImported,
                   rows_skipped  AS RowsSkipped,
                   status        AS Status,
                   log           AS Log
            FROM import_batches
            WHERE account_id = @accountId
            ORDER BY imported_at DESC;
            """;

        using var connection = _connectionFactory.Open();
        return connection.Query<ImportBatch>(sql, new { accountId }).AsList();
    }

    /// <summary>
    /// Returns true if an import batch with the same file hash already exists
    /// for this account.
    /// </summary>
    public bool FileHashExists(int accountId, string fileHash)
    {
        // A batch with any status other than rolled_back counts as a match, so a file whose
        // earlier import was only recorded, and never applied, still blocks a re-import; a
        // rolled-back batch with the same hash does not.
        const string sql =
            "SELECT COUNT(1) FROM import_batches\n" +
            "WHERE account_id = @accountId AND file_hash = @fileHash AND status != 'rolled_back';";

        using var connection = _connectionFactory.Open();
        return connection.QuerySingle<int>(sql, new { accountId, fileHash }) > 0;
    }

    /// <summary>
    /// Names match the @ placeholders in InsertSql; Id is left out because SQLite generates it.
    /// </summary>
    private static object ToParameters(ImportBatch b) => new
    {
        b.ProfileId,
        b.AccountId,
        b.FileName,
        b.FileHash,
        b.ImportedAt,
        b.RowsTotal,
        b.RowsImported,
        b.RowsSkipped,
        b.Status,
        b.Log,
    };
}
