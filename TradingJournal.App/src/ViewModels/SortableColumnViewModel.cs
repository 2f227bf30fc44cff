/*
 * Represents one clickable column header holding a label, a key, and active and descending flags.
 * A click is turned into a call of the owner's callback with that key. The owner decides the sort
 * order and writes IsActive and IsDescending back. SortGlyph is re-raised whenever either flag
 * changes, so the marker follows those writes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TradingJournal.App.ViewModels;

// Activeable, invertible column header. Shared by the trade list (add-on
// enrichment columns) and the strategies checklist table: both surfaces must
// present header sorting the same way.
public sealed partial class SortableColumnViewModel<TKey> : ObservableObject
{
    private readonly TKey _key;
    private readonly Action<TKey> _onClicked;

    [ObservableProperty]
    private string _label;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortGlyph))]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortGlyph))]
    private bool _isDescending;

    public SortableColumnViewModel(string label, TKey key, Action<TKey> onClicked)
    {
        ArgumentNullException.ThrowIfNull(onClicked);
        _label = label;
        _key = key;
        _onClicked = onClicked;
    }

    // Inactive columns show the more discreet "promptable" marker instead of
    // an arrow: the header advertises it sorts without implying an order.
    public string SortGlyph => IsActive ? (IsDescending ? "▼" : "▲") : "●";

    /// <summary>
    /// The generated SortCommand only reports the key. It never flips IsActive or IsDescending
    /// itself, so the header shows nothing new until the owner updates them.
    /// </summary>
    [RelayCommand]
    private void Sort() => _onClicked(_key);
}
