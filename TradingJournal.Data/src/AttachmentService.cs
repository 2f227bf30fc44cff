/*
 * Stores a trade's screenshot together with its thumbnail and rejects a second copy of the same
 * image on the same trade. Add hashes the PNG bytes with ComputeHash and scans that trade's
 * existing attachments for the hash. Only then does it build the record and pass image, thumbnail
 * and metadata to the repository in one Insert call. The other methods pass straight through to
 * the repository, which holds all state.
 */
using System.Security.Cryptography;
using TradingJournal.Core.Domain;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

/// <summary>
/// Schreibt einen Anhang samt Thumbnail in die Datenbank und prueft, dass
/// dieser konkrete Trade den Screenshot noch nicht hat (hashbasierte
/// Duplikatkontrolle pro Trade). Derselbe Screenshot bleibt bewusst an
/// mehreren Trades erlaubt.
/// </summary>
public sealed class AttachmentService
{
    /// <summary>
    /// All attachment data lives behind this reference; the service keeps no state of its own.
    /// </summary>
    private readonly IAttachmentRepository _repository;

    public AttachmentService(IAttachmentRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    /// <returns>
    /// Den vollstaendig gefuellten Anhang (inkl. seiner vergebenen Id), nicht
    /// nur die Id als nackte Zahl.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Wenn fuer genau diesen Trade ein Anhang mit demselben Dateihash schon
    /// vorhanden ist.
    /// </exception>
    public Attachment Add(
        int tradeId,
        byte[] pngData,
        byte[] thumbnailData,
        AttachmentRole role,
        string? originalName,
        int sortOrder = 0)
    {
        ArgumentNullException.ThrowIfNull(pngData);
        ArgumentNullException.ThrowIfNull(thumbnailData);

        // Only the full PNG is hashed, not the thumbnail, so two uploads with identical image
        // bytes match even if their thumbnails differ.
        var hash = ComputeHash(pngData);

        // Nur dieser konkrete Trade darf pro Hash genau einen Treffer haben.
        var existing = _repository.GetByTradeId(tradeId).FirstOrDefault(a => a.FileHash == hash);
        // A match needs the exact same hash string, so a re-encoded or resized copy of the image
        // hashes differently and is accepted.
        if (existing != null)
        {
            throw new InvalidOperationException(
                $"Trade {tradeId} already carries this screenshot (attachment {existing.Id}). " +
                "The same image may be attached to other trades, but not twice to one.");
        }

        // ByteSize records the PNG length only, without the thumbnail, and Id stays unset until
        // Insert returns one.
        var attachment = new Attachment
        {
            TradeId = tradeId,
            Role = role,
            OriginalName = originalName,
            FileHash = hash,
            ByteSize = pngData.Length,
            SortOrder = sortOrder,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        var id = _repository.Insert(attachment, pngData, thumbnailData);
        // The with-expression yields a new record carrying the repository-assigned id; the
        // instance handed to Insert is left unchanged.
        return attachment with { Id = id };
    }

    public void UpdateRole(int attachmentId, AttachmentRole role) =>
        _repository.UpdateRole(attachmentId, role);

    public void Remove(int attachmentId) => _repository.Delete(attachmentId);

    /// <summary>
    /// Welche Trades des Kontos mindestens einen Anhang tragen.
    /// </summary>
    public IReadOnlySet<int> GetTradeIdsWithAttachments(int accountId) =>
        _repository.GetTradeIdsWithAttachments(accountId);

    public IReadOnlyList<Attachment> GetForTrade(int tradeId) =>
        _repository.GetByTradeId(tradeId);

    public byte[] GetThumbnail(int attachmentId) => _repository.GetThumbnail(attachmentId);

    public byte[] GetImage(int attachmentId) => _repository.GetImage(attachmentId);

    /// <summary>
    /// SHA256 der uebergebenen Bytes als Hex-String in Kleinbuchstaben.
    /// </summary>
    public static string ComputeHash(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // SHA256 gives 32 bytes, so the result is always 64 characters. ToHexString emits
        // uppercase, so lowercasing keeps every hash in one case for the case-sensitive comparison
        // in Add.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

}
