/*
 * The moment of the trade a screenshot shows, stored as the text 'context', 'entry', 'management'
 * or 'exit' in the attachments table.
 */
namespace TradingJournal.Core.Domain;

public enum AttachmentRole
{
    Context,
    Entry,
    Management,
    Exit
}
