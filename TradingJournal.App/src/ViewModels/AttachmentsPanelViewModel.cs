/*
 * Collects one trade's screenshots from the clipboard or a file picker. Each image is normalised
 * to PNG and checked against the panel's cards by hash, so exact duplicates are turned away. New
 * images sit as pending cards until FlushPending or Commit writes them through the service.
 * Persisted cards come from LoadForTrade and call back into OnDelete and OnRoleChanged. In
 * Immediate mode those callbacks write at once. In Deferred mode they fill the staged removal and
 * role collections that Commit later applies. LoadForTrade and Clear reset that staging. Without a
 * service, a panel can only add pending cards and drop them again.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

/// <summary>The labels offered when choosing an attachment's role.</summary>
public sealed record AttachmentRoleOption(AttachmentRole Role, string Label)
{
    /// <summary>
    /// A new list is built on every read, because the expression-bodied property has no backing
    /// field. The order here is the order the dropdown shows.
    /// </summary>
    public static IReadOnlyList<AttachmentRoleOption> All =>
    [
        new(AttachmentRole.Context, LabelFor(AttachmentRole.Context)),
        new(AttachmentRole.Entry, LabelFor(AttachmentRole.Entry)),
        new(AttachmentRole.Management, LabelFor(AttachmentRole.Management)),
        new(AttachmentRole.Exit, LabelFor(AttachmentRole.Exit)),
    ];

    /// <summary>The display label for a role — the dropdown option text, which the
    /// card header reuses so the two never drift apart.</summary>
    public static string LabelFor(AttachmentRole role) => role switch
    {
        AttachmentRole.Context => Strings.ScreenshotRoleContext,
        AttachmentRole.Entry => Strings.ScreenshotRoleEntry,
        AttachmentRole.Management => Strings.ScreenshotRoleManagement,
        AttachmentRole.Exit => Strings.ScreenshotRoleExit,
        _ => role.ToString()
    };
}

/// <summary>
/// One file picked through the open-file interaction, with its content stream, so
/// the attachment flow stays unit-testable without a real window.
/// </summary>
public sealed record PickedFile(string Name, Stream Content);

/// <summary>
/// The "Screenshots" section of the trade form. Holds the image list and the two
/// ways into it — paste from the clipboard and browse for a file — and turns
/// whatever it gets into a PNG-normalised, in-memory
/// <see cref="AttachmentViewModel"/>.
///
/// Editing happens in one of two modes:
/// - <see cref="AttachmentEditMode.Immediate"/> (default): UpdateRole / Remove run
///   as separate operations the moment they're triggered.
/// - <see cref="AttachmentEditMode.Deferred"/>: role changes and removals are staged
///   in memory and only hit the DB on <see cref="Commit"/>, so closing the window
///   without saving leaves attachments unchanged.
/// </summary>
public sealed partial class AttachmentsPanelViewModel : ObservableObject
{
    /// <summary>
    /// Null only when the clipboard-only constructor is used; every persisting path checks for that
    /// and either returns early or changes the cards in memory only.
    /// </summary>
    private readonly AttachmentService? _service;
    private readonly IClipboardImageService _clipboard;
    /// <summary>
    /// Chosen once at construction and never changed afterwards; it decides whether OnDelete and
    /// OnRoleChanged write at once or stage for Commit.
    /// </summary>
    private readonly AttachmentEditMode _mode;

    /// <summary>Staged-for-deletion attachment ids (Deferred mode) - removed from the
    /// collection already, but only actually deleted on Commit.</summary>
    private readonly List<int> _stagedRemovals = new();

    /// <summary>Staged-for-role-change attachment ids → new role (Deferred mode) -
    /// already reflected in <see cref="AttachmentViewModel.Role"/> for display, but
    /// only actually persisted on Commit.</summary>
    private readonly Dictionary<int, AttachmentRole> _stagedRoles = new();

    /// <summary>
    /// The panel's thumbnail row — bound to the "Screenshots" section of the trade
    /// form. `public` (not `internal`) because the Avalonia XAML compiler only
    /// reliably resolves binding source property access to public members even
    /// across assemblies.
    /// </summary>
    public ObservableCollection<AttachmentViewModel> Attachments { get; } = [];

    /// <summary>
    /// The role combo box's backing list. `public` for the same reason as
    /// <see cref="Attachments"/>.
    /// </summary>
    public IReadOnlyList<AttachmentRoleOption> RoleOptions => AttachmentRoleOption.All;

    /// <summary>
    /// The role assigned to the next attachment this panel gets (paste or file
    /// picker). Defaults to the Entry chart.
    /// </summary>
    [ObservableProperty]
    private AttachmentRole _selectedRole = AttachmentRole.Entry;

    /// <summary>
    /// The open-file picker behind the "Add from file" button, injected rather than
    /// wired straight to the storage provider so the Add-from-file flow can be
    /// driven from tests.
    /// </summary>
    public Func<Task<IReadOnlyList<PickedFile>>>? OpenFileInteraction { get; set; }

    /// <summary>True when at least one attachment card is shown.</summary>
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>User-visible message from the last failed attachment action, or null when none.</summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Both dependencies are required here; a null argument throws ArgumentNullException before any
    /// field is assigned.
    /// </summary>
    public AttachmentsPanelViewModel(AttachmentService service, IClipboardImageService clipboard,
        AttachmentEditMode mode = AttachmentEditMode.Immediate)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(clipboard);
        _service = service;
        _clipboard = clipboard;
        _mode = mode;
    }

    /// <summary>Used by unit tests that only exercise paste-from-clipboard without a DB.</summary>
    public AttachmentsPanelViewModel(IClipboardImageService clipboard)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        _clipboard = clipboard;
    }

    /// <summary>Loads a trade's already-persisted attachments as thumbnail-only cards.</summary>
    public void LoadForTrade(int tradeId)
    {
        // Without a service there is nothing to load, and the current cards and staging are left
        // untouched.
        if (_service is null) return;
        // The staging is cleared together with the cards; otherwise an id staged while showing
        // another trade would still be removed or updated on the next Commit.
        Attachments.Clear();
        _stagedRemovals.Clear();
        _stagedRoles.Clear();
        // Each loaded card gets this panel's OnDelete and OnRoleChanged, so its buttons follow the
        // panel's edit mode.
        foreach (var attachment in _service.GetForTrade(tradeId))
            Attachments.Add(new AttachmentViewModel(attachment, _service, OnDelete, OnRoleChanged));
    }

    /// <summary>
    /// The role combo box routes through here: in Immediate mode it writes straight
    /// to the service; in Deferred mode it stages the role change for
    /// <see cref="Commit"/>. Pending (not-yet-saved) attachments have no id, so their
    /// change just stays on the in-memory card.
    ///
    /// Returns whether the change was actually accepted, so the card can revert its
    /// own selection when it wasn't.
    /// </summary>
    private bool OnRoleChanged(AttachmentViewModel vm, AttachmentRole role)
    {
        ErrorMessage = null;
        // Pending cards and service-less panels accept any role, because the role travels on the
        // card and FlushPending saves it with the image.
        if (vm.IsPending || _service is null) return true;

        if (_mode == AttachmentEditMode.Deferred)
        {
            // The indexer keeps only the latest choice, e.g. picking Entry then Exit on id 7
            // stages just 7 → Exit.
            _stagedRoles[vm.Id] = role;
            return true;
        }

        try
        {
            // If this write throws, false is returned and the card puts its previous role back.
            _service.UpdateRole(vm.Id, role);
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format(Strings.ErrorScreenshotRoleChange, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Saves every still-pending attachment (no id yet) to the database and swaps its
    /// card for one carrying the new id — without touching any card that's already
    /// persisted. <see cref="Commit"/> includes this flush.
    /// </summary>
    public void FlushPending(int tradeId)
    {
        if (_service is null) return;

        // ToList takes a snapshot because the loop replaces items in Attachments, which would
        // break a live enumeration of the same collection.
        var pending = Attachments.Where(a => a.IsPending).ToList();
        // Sort order counts only the pending cards, in display order, e.g. three pending cards
        // after two saved ones are given 0, 1 and 2.
        var sortOrder = 0;
        foreach (var item in pending)
        {
            try
            {
                // The null-forgiving operators rely on IsPending meaning PngData is set; the
                // pending constructor also requires ThumbnailData.
                var saved = _service.Add(tradeId, item.PngData!, item.ThumbnailData!,
                    item.Role, item.OriginalName, sortOrder++);
                // The saved card replaces the pending one at the same index, so the row keeps its
                // order. A failed save leaves the pending card in place, so a later flush tries it
                // again.
                var index = Attachments.IndexOf(item);
                if (index >= 0)
                    Attachments[index] = new AttachmentViewModel(saved, _service, OnDelete, OnRoleChanged);
            }
            catch (Exception ex)
            {
                // Each failure overwrites the message, so only the last failed save is shown, and
                // the loop still carries on with the remaining cards.
                ErrorMessage = Strings.Format(Strings.ErrorScreenshotSaveFailed, ex.Message);
            }
        }
    }

    /// <summary>
    /// Deferred mode's single flush point: applies every staged removal, every
    /// staged role change, and every still-pending add in one pass, without aborting
    /// the rest on a failure. Returns a representative error (or null when everything
    /// succeeded) for the caller to log.
    /// </summary>
    public string? Commit(int tradeId)
    {
        // A panel without a service never stages anything, so there is nothing to apply.
        if (_service is null) return null;

        string? firstError = null;

        // Removals run first; the role loop below then skips any id that was staged for deletion.
        foreach (var id in _stagedRemovals)
        {
            try { _service.Remove(id); }
            catch (Exception ex)
            {
                // ??= keeps the first failure's text; later operations still run, but their
                // failures are not reported.
                firstError ??= Strings.Format(Strings.ErrorScreenshotRemove, ex.Message);
            }
        }
        foreach (var (id, role) in _stagedRoles)
        {
            if (_stagedRemovals.Contains(id)) continue; // removed already-staged, skip
            try { _service.UpdateRole(id, role); }
            catch (Exception ex)
            {
                firstError ??= Strings.Format(Strings.ErrorScreenshotRoleChange, ex.Message);
            }
        }

        // Staging is cleared even after failed operations, so a removal or role change that failed
        // here is not retried by a later Commit.
        _stagedRemovals.Clear();
        _stagedRoles.Clear();

        // Pending adds run last, after the staged edits; their failures go to ErrorMessage rather
        // than firstError.
        FlushPending(tradeId);
        // A staged-edit error takes precedence; otherwise whatever ErrorMessage holds at this
        // point is returned, including a save failure from the flush.
        return firstError ?? ErrorMessage;
    }

    /// <summary>
    /// Empties the collection, drops anything staged and resets the error message and
    /// the selected role — the "fresh trade entry" path where a previous trade's
    /// attachments shouldn't carry over.
    /// </summary>
    public void Clear()
    {
        Attachments.Clear();
        _stagedRemovals.Clear();
        _stagedRoles.Clear();
        ErrorMessage = null;
        // Goes back to Entry, the same value the field starts with.
        SelectedRole = AttachmentRole.Entry;
    }

    /// <summary>
    /// Reads the current clipboard image (Win PrintScreen/Snipping Tool copy,
    /// browser "Copy image") and adds it as a new attachment. Does nothing if the
    /// clipboard has no image.
    /// </summary>
    [RelayCommand]
    private async Task PasteFromClipboardAsync()
    {
        // The previous error is cleared first, so a successful paste leaves no stale message.
        ErrorMessage = null;
        byte[]? pngData;
        try
        {
            // The bytes are passed to Accept as they are, with no ConvertToPngAsync step as on the
            // file path.
            pngData = await _clipboard.TryGetImageAsPngAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format(Strings.ErrorClipboardRead, ex.Message);
            return;
        }
        // A null result means the clipboard held no image; that case is silent and sets no error.
        if (pngData is null) return;
        Accept(pngData, originalName: null);
    }

    /// <summary>
    /// Opens the file-picker for one or more image files, reads each as PNG-
    /// normalised data, and adds each as its own attachment.
    /// </summary>
    [RelayCommand]
    private async Task AddFromFileAsync()
    {
        ErrorMessage = null;
        // With no picker assigned, the command does nothing at all.
        if (OpenFileInteraction is null) return;

        IReadOnlyList<PickedFile> picked;
        try
        {
            picked = await OpenFileInteraction();
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format(Strings.ErrorFilePickerOpen, ex.Message);
            return;
        }
        // Each file is handled on its own: a failure records an error naming that file and the
        // loop moves on, so ErrorMessage ends up holding the last failure.
        foreach (var file in picked)
        {
            try
            {
                byte[] pngData;
                // await using disposes each picked stream as soon as it has been converted, even
                // when decoding throws, so this loop owns the streams the picker returns.
                await using (var stream = file.Content)
                    pngData = await ConvertToPngAsync(stream, file.Name);
                Accept(pngData, file.Name);
            }
            catch (Exception ex)
            {
                ErrorMessage = Strings.Format(Strings.ErrorScreenshotLoad, file.Name, ex.Message);
            }
        }
    }

    /// <summary>
    /// AttachmentViewModel's delete button routes through here: pending attachments
    /// (not yet on disk) are simply dropped from the list — there's nothing to
    /// delete yet; Immediate mode hits the service right away; Deferred just stages
    /// the id for Commit.
    /// </summary>
    private void OnDelete(AttachmentViewModel vm)
    {
        // A pending card has no database row, so dropping it from the list is the whole delete.
        if (vm.IsPending)
        {
            Attachments.Remove(vm);
            return;
        }
        // Without a service, a persisted card can only be dropped from view; nothing is deleted.
        if (_service is null)
        {
            Attachments.Remove(vm);
            return;
        }

        if (_mode == AttachmentEditMode.Deferred)
        {
            _stagedRemovals.Add(vm.Id);
            // Any role staged for this id is discarded too, since its row is going to be deleted.
            _stagedRoles.Remove(vm.Id);
            Attachments.Remove(vm);
            return;
        }

        try
        {
            // The card is removed only after the service call succeeds, so a failed delete leaves
            // it visible next to the error.
            _service.Remove(vm.Id);
            Attachments.Remove(vm);
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format(Strings.ErrorScreenshotRemove, ex.Message);
        }
    }

    /// <summary>
    /// Hashes the image, rejects an exact duplicate of one already in this panel, and
    /// otherwise adds it as a new in-memory (pending) attachment.
    /// </summary>
    private void Accept(byte[] pngData, string? originalName)
    {
        // The hash is computed once and stored on the new card, so later additions can be compared
        // against it.
        var hash = AttachmentService.ComputeHash(pngData); // static - no service instance needed

        if (IsAlreadyOnThisTrade(hash))
        {
            // duplicate check: don't add it (the first copy saved is enough).
            ErrorMessage = Strings.ErrorScreenshotAlreadyAdded;
            return;
        }

        // The card takes whatever SelectedRole is at this moment, and later changes to
        // SelectedRole do not affect it. It gets no role callback, so role edits on it stay on the
        // card until it is saved.
        Attachments.Add(new AttachmentViewModel(
            pngData,
            MakeThumbnail(pngData),
            SelectedRole,
            originalName,
            OnDelete,
            hash));
    }

    /// <summary>
    /// Compares each card's FileHash ordinally. Cards with no hash never match. Cards already
    /// removed, including staged Deferred removals, are out of the list, so the same image can be
    /// added again.
    /// </summary>
    private bool IsAlreadyOnThisTrade(string hash) =>
        Attachments.Any(a => string.Equals(a.FileHash, hash, StringComparison.Ordinal));

    /// <summary>Builds the grid thumbnail; falls back to the full PNG on any failure.</summary>
    private static byte[] MakeThumbnail(byte[] pngData)
    {
        try
        {
            // Whatever the thumbnail builder throws is caught, so a pending card always gets
            // non-null thumbnail bytes.
            return AttachmentThumbnail.Create(pngData);
        }
        catch
        {
            return pngData;
        }
    }

    /// <summary>
    /// Decodes a user-picked image (JPEG/PNG/BMP/GIF/WebP) and re-encodes it as PNG,
    /// so the rest of the pipeline only ever deals with one format.
    /// </summary>
    internal static async Task<byte[]> ConvertToPngAsync(Stream stream, string fileName)
    {
        // Avalonia.Media.Imaging.Bitmap reads the container (JPEG/PNG/BMP/GIF/WebP/
        // TIFF…) by content, so the original extension plays no part in decoding.
        using var raw = new MemoryStream();
        // The picked stream is copied into memory and rewound to 0 below, so the decoder always
        // reads a seekable copy from its start.
        await stream.CopyToAsync(raw).ConfigureAwait(false);
        raw.Position = 0;

        try
        {
            using var bitmap = new Bitmap(raw);
            using var pngStream = new MemoryStream();
            // Re-encoded with default PNG options, whatever container the input was.
            bitmap.Save(pngStream, PngBitmapEncoderOptions.Default);
            return pngStream.ToArray();
        }
        catch (Exception ex)
        {
            // Any decode or encode failure is rethrown with the file name, keeping the cause as
            // the inner exception; AddFromFileAsync catches it per file.
            throw new InvalidOperationException($"'{fileName}' could not be decoded as an image.", ex);
        }
    }
}
