/*
 * Reads and writes trade attachments in SQLite through Dapper, opening a short-lived connection
 * from the factory for each call. Metadata lives in the attachments table, while the image and
 * thumbnail bytes live in attachment_data, linked by attachment_id. Listing or fetching metadata
 * therefore never loads the image blobs. Insert writes both rows in one transaction and returns
 * the new id. The role enum is written as lower-case text by RoleToText and read back as its
 * integer through the CASE in SelectColumns, so both places must list the same four roles.
 */
using Dapper;

using Microsoft.Data.Sqlite;

using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

public sealed class AttachmentRepository : IAttachmentRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public AttachmentRepository(SqliteConnectionFactory connectionFactory)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);

        _connectionFactory = connectionFactory;
    }

        /// <summary>
        /// Shared column list for the metadata queries; callers append their own WHERE clause. The
        /// CASE turns the stored text role into the enum's integer so Dapper can fill Role, and any
        /// other stored text comes back as NULL.
        /// </summary>
        private static readonly string SelectColumns =
        $"""
        SELECT id               AS Id,
               trade_id         AS TradeId,
               CASE role
                   WHEN 'context'    THEN {(int)AttachmentRole.Context}
                   WHEN 'entry'      THEN {(int)AttachmentRole.Entry}
                   WHEN 'management' THEN {(int)AttachmentRole.Management}
                   WHEN 'exit'       THEN {(int)AttachmentRole.Exit}
               END              AS Role,
               original_name    AS OriginalName,
               file_hash        AS FileHash,
               byte_size        AS ByteSize,
               width            AS Width,
               height           AS Height,
               caption          AS Caption,
               sort_order       AS SortOrder,
               created_at       AS CreatedAt
        FROM attachments
        """;

    public IReadOnlyList<Attachment> GetByTradeId(int tradeId)
    {
        using var connection = _connectionFactory.Open();

        // Ordering by sort_order and then id keeps the order stable when two attachments share a
        // sort_order.
        return connection.Query<Attachment>($"{SelectColumns} WHERE trade_id = @tradeId ORDER BY sort_order, id;", new { tradeId })
                         .AsList();
    }

    public int Insert(Attachment attachment, byte[] image, byte[] thumbnail)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(thumbnail);

        using var connection = _connectionFactory.Open();
        // Both inserts share this transaction, so the header row and its data row are saved
        // together. If either insert throws, the transaction is disposed without Commit and rolled
        // back, leaving no header row without its bytes.
        using var tx = connection.BeginTransaction();

        const string insertHeaders =
        """
        INSERT INTO attachments (
            trade_id, role, original_name,
            file_hash, byte_size, width, height, caption, sort_order, created_at)
        VALUES (
            @TradeId, @Role, @OriginalName,
            @FileHash, @ByteSize, @Width, @Height, @Caption, @SortOrder, @CreatedAt);

        SELECT last_insert_rowid();
        """;

        // last_insert_rowid() runs in the same batch and on the same connection, so QuerySingle
        // reads back the id of the row just inserted and uses it as the key for attachment_data.
        int id = connection.QuerySingle<int>(insertHeaders, ToParameters(attachment), transaction: tx);

        const string insertData =
        """
        INSERT INTO attachment_data (attachment_id, image, thumbnail)
        VALUES (@id, @image, @thumbnail);
        """;

        connection.Execute(insertData, new { id, image, thumbnail }, transaction: tx);

        tx.Commit();

        return id;
    }

    public void UpdateRole(int attachmentId, AttachmentRole role)
    {
        using var connection = _connectionFactory.Open();

        // RoleToText throws for an unknown role before the database is touched. The affected-row
        // count is discarded, so an id that does not exist raises no error.
        _ = connection.Execute("UPDATE attachments SET role = @role WHERE id = @attachmentId;", new { attachmentId, role = RoleToText(role) });
    }

    public void Delete(int attachmentId)
    {
        using var connection = _connectionFactory.Open();

        // An id that does not exist deletes nothing and raises no error.
        _ = connection.Execute("DELETE FROM attachments WHERE id = @attachmentId;", new { attachmentId });
    }

    public Attachment? GetById(int id)
    {
        using var connection = _connectionFactory.Open();

        return connection.QuerySingleOrDefault<Attachment>($"{SelectColumns} WHERE id = @id;", new { id });
    }

    public byte[]? GetThumbnail(int attachmentId)
    {
        using var connection = _connectionFactory.Open();

        const string sql = "SELECT thumbnail FROM attachment_data WHERE attachment_id = @attachmentId;";

        // Returns null when there is no attachment_data row for the id.
        return connection.QuerySingleOrDefault<byte[]>(sql, new { attachmentId });
    }

    public byte[]? GetImage(int attachmentId)
    {
        using var connection = _connectionFactory.Open();

        const string sql = "SELECT image FROM attachment_data WHERE attachment_id = @attachmentId;";

        return connection.QuerySingleOrDefault<byte[]>(sql, new { attachmentId });
    }

    public IReadOnlySet<int> GetTradeIdsWithAttachments(int accountId)
    {
        using var connection = _connectionFactory.Open();
        const string sql = """
                           SELECT DISTINCT a.trade_id
                           FROM attachments a
                           JOIN trades t ON t.id = a.trade_id
                           WHERE t.account_id = @accountId;
                           """;
        // DISTINCT together with the set means each trade appears only once, however many
        // attachments it has. The join keeps only trades that belong to the given account.
        return connection.Query<int>(sql, new { accountId }).ToHashSet();
    }

    /// <summary>
    /// The property names match the @ parameters in the insert SQL, and Role is converted to its
    /// stored text label.
    /// </summary>
    private static object ToParameters(Attachment a) => new
    {
        a.TradeId,
        Role         = RoleToText(a.Role),
        a.OriginalName,
        a.FileHash,
        a.ByteSize,
        a.Width,
        a.Height,
        a.Caption,
        a.SortOrder,
        a.CreatedAt,
    };

    // SQLite has no native enum type; the role is stored as a lower-case text label.
    private static string RoleToText(AttachmentRole role) =>
        role switch
        {
            AttachmentRole.Context    => "context",
            AttachmentRole.Entry      => "entry",
            AttachmentRole.Management => "management",
            AttachmentRole.Exit       => "exit",
            _                         => throw new ArgumentOutOfRangeException(nameof(role), role, null),
        };
}
