/*
 * Builds the per-trade picture switcher: each attachment of the panel becomes a slot with a role
 * label, numbered when that role repeats, and the first slot starts selected. A user click on a
 * slot reaches the owner through a callback into Select, while the owner sets highlights through
 * Tell so its own changes never come back as clicks. A picture is read only when MainImage is
 * first asked for or on a switch; the file read and decode run on a thread-pool thread and the
 * result is posted back to the UI thread. There it is cached by attachment id, so switching back
 * costs no second read, and any read or decode failure just leaves a null image.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// One switcher slot above the picture area. The base attachment
/// stays reachable so the full-size view still opens straight away.
/// </summary>
public sealed partial class TradeScreenshotViewModel : ObservableObject
{
    /// <summary>
    /// Owner callback; the only route by which a click on a slot becomes a picture switch.
    /// </summary>
    private readonly Action<TradeScreenshotViewModel> _select;
    /// <summary>
    /// True only while Tell runs, so the change handler can tell owner-driven changes from user
    /// clicks.
    /// </summary>
    private bool _telling;

    internal TradeScreenshotViewModel(AttachmentViewModel attachment, string label, Action<TradeScreenshotViewModel> select)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        ArgumentNullException.ThrowIfNull(select);
        Attachment = attachment;
        Label = label;
        _select = select;
    }

    /// <summary>The shared attachment this slot stands for.</summary>
    internal AttachmentViewModel Attachment { get; }

    /// <summary>Attachment id of this slot.</summary>
    public int Id => Attachment.Id;

    /// <summary>Role name, numbered when the role repeats.</summary>
    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Switch the highlight without asking the owner to switch the picture.</summary>
    internal void Tell(bool selected)
    {
        _telling = true;
        IsSelected = selected;
        _telling = false;
    }

    /// <summary>
    /// The toolkit calls this only when the value really changes; changes made through Tell return
    /// at once.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (_telling)
        {
            return;
        }

        if (!value)
        {
            // A checked button cannot clear itself: a second click comes back as
            // unchecked, and the picture stays where it was.
            Tell(true);
            return;
        }

        // A slot the user turned on goes to the owner, which clears the old highlight and switches
        // the picture.
        _select(this);
    }
}

/// <summary>
/// The pictures-and-notes layer of the trading tab: one picture at
/// a time in the middle of the page, switched from buttons above it, loaded on
/// demand and dropped with the record. The stored file name plays no part here.
/// </summary>
public sealed class TradeScreenshotsViewModel : ObservableObject
{
    /// <summary>
    /// With no service, LoadAsync returns before reading, so MainImage stays null and Reads stays
    /// 0.
    /// </summary>
    private readonly AttachmentService? _service;
    private Bitmap? _mainImage;
    /// <summary>
    /// Set by the first Request, so the MainImage getter starts at most one load by itself; after
    /// that only Select starts loads.
    /// </summary>
    private bool _imageRequested;
    /// <summary>
    /// Only successful decodes are stored, so a picture that failed is read again the next time its
    /// slot is selected.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _decodedById = new();
    /// <summary>
    /// Changed with Interlocked because ReadImage runs on a thread-pool thread.
    /// </summary>
    private int _reads;

    public TradeScreenshotsViewModel(AttachmentsPanelViewModel panel, AttachmentService? service = null)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _service = service;

        // Counts per role before the loop so it is already known whether to number a role: with
        // roles A, B, A, the two A slots get the numbered format with 1 and 2, while B keeps its
        // plain label.
        var roleCounts = panel.Attachments.GroupBy(a => a.Role).ToDictionary(group => group.Key, group => group.Count());
        var seen = new Dictionary<AttachmentRole, int>();
        var items = new List<TradeScreenshotViewModel>();
        foreach (var attachment in panel.Attachments)
        {
            var label = AttachmentRoleOption.LabelFor(attachment.Role);
            if (roleCounts[attachment.Role] > 1)
            {
                var number = seen.GetValueOrDefault(attachment.Role) + 1;
                seen[attachment.Role] = number;
                label = Strings.Format(Strings.FormatScreenshotNumbered, label, number);
            }

            items.Add(new TradeScreenshotViewModel(attachment, label, Select));
        }

        Items = items;
        // Tell rather than Select: the first slot is highlighted without starting a read, which
        // waits for the first MainImage get.
        Selected = items.Count > 0 ? items[0] : null;
        Selected?.Tell(true);
        // Can-execute depends on Selected, so Select raises NotifyCanExecuteChanged after each
        // switch.
        OpenSelectedFullSizeCommand = new RelayCommand(
            () => Selected?.Attachment.OpenFullSizeCommand.Execute(null),
            () => Selected is not null);
    }

    /// <summary>Every slot, in editor order.</summary>
    public IReadOnlyList<TradeScreenshotViewModel> Items { get; }

    /// <summary>Whether the area shows anything at all.</summary>
    public bool HasScreenshots => Items.Count > 0;

    /// <summary>Whether the switcher is worth drawing (one picture needs none).</summary>
    public bool HasSwitcher => Items.Count > 1;

    /// <summary>The slot whose picture is in the middle.</summary>
    public TradeScreenshotViewModel? Selected { get; private set; }

    /// <summary>Opens the selected picture at full size.</summary>
    public IRelayCommand OpenSelectedFullSizeCommand { get; }

    /// <summary>The picture in the middle, loaded the first time it is asked for.</summary>
    public Bitmap? MainImage
    {
        // A get with a side effect: the first get starts the load and returns null until Show
        // raises a change for MainImage.
        get
        {
            if (!_imageRequested)
            {
                Request(Selected);
            }

            return _mainImage;
        }
    }

    /// <summary>How many times a picture was read from its file.</summary>
    internal int Reads => _reads;

    /// <summary>Completion of the read requested last; finished already once shown.</summary>
    internal Task ImageLoad { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Picking the slot that is already selected is ignored, so it never rereads. Otherwise the old
    /// slot is cleared, the new one highlighted and announced, and then its picture is requested.
    /// </summary>
    private void Select(TradeScreenshotViewModel item)
    {
        if (ReferenceEquals(Selected, item))
        {
            return;
        }

        Selected?.Tell(false);
        Selected = item;
        item.Tell(true);
        OnPropertyChanged(nameof(Selected));
        OpenSelectedFullSizeCommand.NotifyCanExecuteChanged();
        Request(item);
    }

    /// <summary>
    /// Marks the request even for null (no attachments), so the getter does not try again.
    /// </summary>
    private void Request(TradeScreenshotViewModel? item)
    {
        _imageRequested = true;
        if (item is null)
        {
            return;
        }

        // A picture already read once is put up without a second file read.
        if (_decodedById.TryGetValue(item.Id, out var shown))
        {
            // A cache hit is shown at once, and ImageLoad is reported as already complete.
            _mainImage = shown;
            ImageLoad = Task.CompletedTask;
            OnPropertyChanged(nameof(MainImage));
            return;
        }

        // Callers can await ImageLoad for the latest read; an earlier read still running is not
        // stopped, and its result still goes through Show.
        ImageLoad = LoadAsync(item);
    }

    private async Task LoadAsync(TradeScreenshotViewModel item)
    {
        if (item is null || _service is null)
        {
            return;
        }

        var id = item.Id;
        // Read and decode both run off the UI thread; after ConfigureAwait(false) the code can
        // resume on any thread, so the result goes back to the UI thread with Post.
        var loaded = await Task.Run(() => Decode(ReadImage(id))).ConfigureAwait(false);
        Dispatcher.UIThread.Post(() => Show(item, loaded));
    }

    /// <summary>
    /// Caches a loaded picture even when its slot is no longer selected, so switching back finds
    /// it. When the slot is still selected, a null result clears the middle picture.
    /// </summary>
    private void Show(TradeScreenshotViewModel item, Bitmap? loaded)
    {
        if (loaded is not null)
        {
            _decodedById[item.Id] = loaded;
        }

        if (!ReferenceEquals(Selected, item))
        {
            // A switch that beat the read wins; nothing of the old pick is shown.
            return;
        }

        _mainImage = loaded;
        OnPropertyChanged(nameof(MainImage));
    }

    private byte[]? ReadImage(int id)
    {
        // Counted before the call, so every attempt counts, including ones that throw or return
        // null.
        System.Threading.Interlocked.Increment(ref _reads);
        try
        {
            return _service?.GetImage(id);
        }
        catch (Exception)
        {
            // Any exception from the service becomes null, handled the same way as a missing
            // picture.
            return null;
        }
    }

    /// <summary>
    /// Bytes that cannot be decoded also give null; the stream is disposed when the method returns.
    /// </summary>
    private static Bitmap? Decode(byte[]? data)
    {
        if (data is null)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
