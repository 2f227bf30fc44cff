/*
 * How the screenshots panel writes role changes and removals: at once, or staged until Commit.
 */
namespace TradingJournal.App.ViewModels;

/// <summary>When <see cref="AttachmentsPanelViewModel"/> writes edits to saved attachments.</summary>
public enum AttachmentEditMode
{
    /// <summary>Each role change or removal is written when it is made.</summary>
    Immediate,

    /// <summary>Role changes and removals wait for <see cref="AttachmentsPanelViewModel.Commit"/>.</summary>
    Deferred,
}
