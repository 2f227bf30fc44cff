/*
 * Declares storage for trade image attachments, with metadata reads kept apart from the thumbnail
 * and full-image byte fetches.
 */
using System.Collections.Generic;
using TradingJournal.Core.Domain;

namespace TradingJournal.Data.Repositories;

public interface IAttachmentRepository
{
    IReadOnlyList<Attachment> GetByTradeId(int tradeId);
    /// <summary>
    /// Image and thumbnail bytes are passed beside the metadata, so both are saved in one call.
    /// </summary>
    int Insert(Attachment attachment, byte[] image, byte[] thumbnail);
    void UpdateRole(int attachmentId, AttachmentRole role);
    void Delete(int attachmentId);
    Attachment? GetById(int id);
    byte[] GetThumbnail(int attachmentId);
    byte[] GetImage(int attachmentId);
    IReadOnlySet<int> GetTradeIdsWithAttachments(int accountId);
}
