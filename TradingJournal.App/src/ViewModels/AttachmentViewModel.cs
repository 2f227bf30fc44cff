/*
 * Wraps one screenshot card in one of two states. A persisted card, built from an Attachment,
 * keeps the service so it can fetch its thumbnail on first read and its full image when opened. A
 * pending card holds the PNG and thumbnail bytes, decodes its thumbnail at once and cannot open
 * full size. IsPending is derived from PngData, so the constructor used fixes the state for the
 * card's lifetime, and the panel swaps in a new card after saving. Role changes go to an owner
 * callback that may reject them, and in that case the setter puts the previous role back.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using TradingJournal.Core.Domain;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// wrapper around one <see cref="Attachment"/> for the trade form's thumbnail row.
/// Decodes a persisted attachment's thumbnail lazily (on first
/// <see cref="Thumbnail"/> read) rather than up-front - this ViewModel is
/// constructed for every saved attachment whenever a trade loads, so eager decoding
/// would block the UI thread noticeably on a slow machine.
/// </summary>
/// <remarks>
/// The role is shown as an always-visible dropdown on the card itself, so picking
/// the wrong role is visible without an extra click.
/// </remarks>
public sealed class AttachmentViewModel : ObservableObject
{
    /// <summary>
    /// Null for pending cards; Thumbnail and OpenFullSize both check it before calling.
    /// </summary>
    private readonly AttachmentService? _service;

    /// <summary>
    /// Invoked after Role actually changes, returning whether the change was
    /// accepted - the hosting <see cref="AttachmentsPanelViewModel"/> routes it to
    /// either an immediate DB write or deferred staging. When it returns false, the
    /// role reverts to its previous value rather than silently going stale.
    /// </summary>
    private readonly Func<AttachmentViewModel, AttachmentRole, bool>? _onRoleChanged;
    private Bitmap? _thumbnail;
    /// <summary>
    /// Set even when loading fails, so a missing or undecodable thumbnail is tried only once and is
    /// read as null afterwards.
    /// </summary>
    private bool _thumbnailLoaded;

    /// <param name="attachment">An already-persisted attachment (loaded for a trade).</param>
    /// <param name="service">The service handle the full-size image is loaded back from on demand.</param>
    /// <param name="onDelete">Invoked after the delete button is clicked.</param>
    /// <param name="onRoleChanged">
    /// Invoked after Role actually changes (not during a revert), with a pass/fail
    /// result - see that field above.
    /// </param>
    public AttachmentViewModel(Attachment attachment, AttachmentService service, Action<AttachmentViewModel> onDelete,
        Func<AttachmentViewModel, AttachmentRole, bool>? onRoleChanged = null)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(onDelete);
        Id = attachment.Id;
        TradeId = attachment.TradeId;
        // The field is assigned directly rather than through Role, so building the card never
        // calls the role callback.
        _role = attachment.Role;
        _service = service;
        _onRoleChanged = onRoleChanged;
        Caption = attachment.Caption;
        OriginalName = attachment.OriginalName;
        FileHash = attachment.FileHash;

        // The card never removes itself; the owner's callback decides what a delete means.
        DeleteCommand = new RelayCommand(() => onDelete(this));
        OpenFullSizeCommand = new RelayCommand(OpenFullSize);
    }

    /// <summary>
    /// Constructor for an attachment added in this session but not yet persisted
    /// (its id doesn't exist yet, so it can't be loaded back lazily like a
    /// persisted one).
    /// </summary>
    public AttachmentViewModel(byte[] pngData, byte[] thumbnailData, AttachmentRole role, string? originalName,
        Action<AttachmentViewModel> onDelete, string? fileHash = null)
    {
        ArgumentNullException.ThrowIfNull(pngData);
        ArgumentNullException.ThrowIfNull(thumbnailData);
        ArgumentNullException.ThrowIfNull(onDelete);
        FileHash = fileHash;
        _role = role;
        OriginalName = originalName;
        PngData = pngData;
        ThumbnailData = thumbnailData;

        // Decoded at once because a pending card has no id to load by later; Decode returns null
        // on bad data, so Thumbnail can still be null here.
        _thumbnail = Decode(thumbnailData);
        _thumbnailLoaded = true;

        DeleteCommand = new RelayCommand(() => onDelete(this));
        // CanExecute always returns false, which keeps the full-size action disabled on a pending
        // card.
        OpenFullSizeCommand = new RelayCommand(() => { }, () => false);
    }

    /// <summary>
    /// Row id once persisted; 0 while the attachment is still pending (not yet
    /// written to the database).
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// Only the persisted constructor sets this; it stays null on a pending card.
    /// </summary>
    public int? TradeId { get; }

    private AttachmentRole _role;

    /// <summary>Set while a rejected role change is being reverted, so the revert
    /// isn't reported to the owner as a new change.</summary>
    private bool _revertingRole;

    /// <summary>Role of this screenshot — changed directly by the card's always-visible dropdown.</summary>
    public AttachmentRole Role
    {
        get => _role;
        set
        {
            var previous = _role;
            if (previous == value)
                return;
            // SetProperty raises PropertyChanged for Role; the RoleLabel notification follows, so
            // the header badge updates with it.
            if (!SetProperty(ref _role, value))
                return;
            OnPropertyChanged(nameof(RoleLabel));
            // A revert in progress is not reported to the owner as a new change.
            if (_revertingRole)
                return;
            // A rejected change reverts this card's own badge/dropdown back to what
            // it was before, rather than leaving a role the service never accepted.
            if (_onRoleChanged is not null && !_onRoleChanged(this, value))
            {
                // While this flag is set, any re-entry into the setter caused by the notifications
                // below skips the owner callback, and finally clears it even if a handler throws.
                // Example: Entry to Exit is rejected, so the card briefly shows Exit and then
                // returns to Entry.
                _revertingRole = true;
                try
                {
                    SetProperty(ref _role, previous);
                    OnPropertyChanged(nameof(RoleLabel));
                }
                finally
                {
                    _revertingRole = false;
                }
            }
        }
    }

    /// <summary>
    /// The role's display label - the card's header badge (and, via
    /// <see cref="AttachmentRoleOption.LabelFor"/>, the dropdown's own Label).
    /// </summary>
    public string RoleLabel => AttachmentRoleOption.LabelFor(Role);

    /// <summary>
    /// The same role list the panel's combo box binds to, exposed here too so the
    /// card's own role dropdown can bind to it.
    /// </summary>
    public IReadOnlyList<AttachmentRoleOption> RoleOptions => AttachmentRoleOption.All;

    public string? Caption { get; }

    public string? OriginalName { get; }

    /// <summary>Hash of the image bytes, or null when none was supplied.</summary>
    public string? FileHash { get; }

    /// <summary>PNG bytes of a not-yet-saved attachment; null once it's persisted.</summary>
    public byte[]? PngData { get; }

    public byte[]? ThumbnailData { get; }

    /// <summary>True while still pending (no DB id yet).</summary>
    public bool IsPending => PngData is not null;

    /// <summary>
    /// The small grid thumbnail, decoded on first access (see class note) - shown in
    /// the trade form's thumbnail row. Clicking it opens the saved image externally
    /// (<see cref="OpenFullSizeCommand"/>).
    /// </summary>
    public Bitmap? Thumbnail
    {
        get
        {
            // Later reads return the cached result, including a cached null.
            if (_thumbnailLoaded)
                return _thumbnail;
            // The flag is set before the fetch, so a failing fetch is not repeated on every
            // binding read.
            _thumbnailLoaded = true;

            if (_service is null)
                return null;

            try
            {
                // A null result and a thrown exception both leave the thumbnail null, so the card
                // shows no image instead of failing.
                var bytes = _service.GetThumbnail(Id);
                _thumbnail = bytes is null ? null : Decode(bytes);
            }
            catch
            {
                _thumbnail = null;
            }
            return _thumbnail;
        }
    }

    public IRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Opens the attachment's full-size image in the OS's default viewer (click
    /// the thumbnail) by writing it to a temp file and shell-executing it. Saved
    /// images only — for a still-pending attachment (no id yet) the command can't
    /// execute.
    /// </summary>
    public IRelayCommand OpenFullSizeCommand { get; }

    /// <summary>
    /// Returns null for any failure, so callers treat corrupt bytes the same as no image.
    /// </summary>
    private static Bitmap? Decode(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    private void OpenFullSize()
    {
        if (_service is null) return;
        try
        {
            // The full image is fetched from the service on every click, not cached on the card.
            var png = _service.GetImage(Id);
            if (png is null) return;

            var dir = Path.Combine(Path.GetTempPath(), "FendeNex");
            Directory.CreateDirectory(dir);
            // The name depends only on the id, so reopening the same screenshot overwrites its
            // earlier temp copy, e.g. id 42 always writes screenshot-42.png.
            var path = Path.Combine(dir, $"screenshot-{Id}.png");
            File.WriteAllBytes(path, png);

            // UseShellExecute hands the path to the OS, which picks the viewer by the .png
            // extension.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // Best-effort: a missing/undeletable temp file just doesn't open.
        }
    }
}
