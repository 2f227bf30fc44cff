/*
 * Drives the column layout dialog by building one row per key in the given order. Each row
 * forwards its visibility toggles to the dialog, which refreshes its counters and raises
 * LayoutChanged. MoveRowTo handles every move and ignores targets that are out of range or
 * unchanged. BeginQuietChanges and EndQuietChanges nest through a depth counter, so a batch such
 * as Reset yields at most one LayoutChanged. Save and Cancel both raise CloseRequested, but only
 * Save sets IsConfirmed; the caller then reads OrderedKeys and VisibleKeys.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Una riga del dialog: visibilita' togglabile e reordering (✋/↑/↓).
/// </summary>
public sealed partial class ColumnLayoutRowViewModel : ObservableObject
{
    private readonly Action _onVisibilityChanged;

    public ColumnLayoutRowViewModel(string key, string label, bool isVisible,
        Action onVisibilityChanged)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(onVisibilityChanged);
        Key = key;
        Label = label;
        // Setting the backing field directly means the initial value does not invoke the callback
        // during construction.
        _isVisible = isVisible;
        _onVisibilityChanged = onVisibilityChanged;
    }

    /// <summary>Chiave canonica della colonna (stessa del save/load del layout).</summary>
    public string Key { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isVisible;

    /// <summary>
    /// The generated setter calls this only on a real change, so setting an already visible row to
    /// true raises nothing.
    /// </summary>
    partial void OnIsVisibleChanged(bool value) => _onVisibilityChanged();
}

/// <summary>
/// ViewModel del dialog di configurazione layout colonne.
/// </summary>
public sealed partial class ColumnLayoutViewModel : ObservableObject
{
    private readonly IReadOnlyList<string> _defaultOrder;
    /// <summary>
    /// Nesting depth of quiet batches; LayoutChanged is held back while it is above zero.
    /// </summary>
    private int _quietDepth;
    /// <summary>
    /// Records that a change was suppressed, so the outermost EndQuietChanges fires exactly one
    /// event.
    /// </summary>
    private bool _changedWhileQuiet;

    public ColumnLayoutViewModel(
        IReadOnlyList<string> orderedKeys,
        IReadOnlyDictionary<string, string> labels,
        IReadOnlySet<string> visibleKeys,
        IReadOnlyList<string> defaultOrder)
    {
        ArgumentNullException.ThrowIfNull(orderedKeys);
        ArgumentNullException.ThrowIfNull(labels);
        ArgumentNullException.ThrowIfNull(visibleKeys);
        ArgumentNullException.ThrowIfNull(defaultOrder);
        _defaultOrder = defaultOrder;
        foreach (var key in orderedKeys)
        {
            // The labels lookup throws if a key has no label; keys absent from visibleKeys start
            // hidden.
            Rows.Add(new ColumnLayoutRowViewModel(key, labels[key],
                visibleKeys.Contains(key), OnRowVisibilityChanged));
        }
    }

    public ObservableCollection<ColumnLayoutRowViewModel> Rows { get; } = [];

    /// <summary>Titolo con il contatore visibili/totali ("3 di 5 visibili").</summary>
    public string DialogTitle => string.Format(
        CultureInfo.CurrentCulture, Strings.DialogTitleColumnLayout, VisibleCount, Rows.Count);

    public event EventHandler? CloseRequested;
    /// <summary>Layout modificato dall'utente (anche solo visibilita', niente reorder).</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>True se l'utente ha premuto "Salva" (non "Annulla").</summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>Chiavi dell'ordine corrente (per il save del persister).</summary>
    public IReadOnlyList<string> OrderedKeys
        => Rows.Select(r => r.Key).ToList();

    /// <summary>Chiavi visibili dell'ordine corrente (per il save del persister).</summary>
    public IReadOnlySet<string> VisibleKeys
        => Rows.Where(r => r.IsVisible).Select(r => r.Key).ToHashSet();

    public int VisibleCount => Rows.Count(r => r.IsVisible);

    /// <summary>Applica una serie di modifiche rumorose con una sola notifica.</summary>
    public void BeginQuietChanges()
        => _quietDepth++;

    public void EndQuietChanges()
    {
        // An unmatched call is ignored, which keeps the counter from going negative and cancelling
        // a later Begin.
        if (_quietDepth == 0)
            return;

        // Example: Begin, Begin, End leaves depth 1 and returns; the second End reaches 0 and
        // fires only if something changed.
        if (--_quietDepth > 0)
            return;

        if (!_changedWhileQuiet)
            return;

        _changedWhileQuiet = false;
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnRowVisibilityChanged()
    {
        // Both values are computed on demand, so they need explicit notifications.
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(DialogTitle));
        RaiseLayoutChanged();
    }

    private void RaiseLayoutChanged()
    {
        if (_quietDepth > 0)
        {
            _changedWhileQuiet = true;
            return;
        }

        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyMoveCommands()
    {
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private ColumnLayoutRowViewModel? _selectedRow;

    partial void OnSelectedRowChanged(ColumnLayoutRowViewModel? value) => NotifyMoveCommands();

    private int SelectedIndex => SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow);
    private bool CanMoveUp => SelectedIndex > 0;
    /// <summary>
    /// Example: with five rows, index 4 cannot move down and index 0 cannot move up; -1 (nothing
    /// selected) disables both.
    /// </summary>
    private bool CanMoveDown => SelectedIndex >= 0 && SelectedIndex < Rows.Count - 1;

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp() => Move(-1);

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown() => Move(1);

    private void Move(int offset)
    {
        if (SelectedRow is not { } row) return;
        MoveRowTo(row, SelectedIndex + offset);
    }

    public void MoveRowTo(ColumnLayoutRowViewModel row, int index)
    {
        ArgumentNullException.ThrowIfNull(row);
        var oldIndex = Rows.IndexOf(row);
        // Example: with five rows, a move to index 5, or to the row's own index, is ignored.
        if (oldIndex < 0 || index < 0 || index >= Rows.Count || oldIndex == index)
            return;
        Rows.Move(oldIndex, index);
        // Reassigning the same row does not trigger the selection hook, so the commands are
        // refreshed explicitly because the row's index changed.
        SelectedRow = row;
        NotifyMoveCommands();
        RaiseLayoutChanged();
    }

    /// <summary>Ripristina ordine di default e tutte le visibilita'.</summary>
    [RelayCommand]
    private void Reset()
    {
        // Suppresses per-row events, so making several rows visible yields at most one
        // LayoutChanged at the end.
        BeginQuietChanges();

        // ToDictionary throws if two rows share a key.
        var byKey = Rows.ToDictionary(r => r.Key);
        for (var i = 0; i < _defaultOrder.Count; i++)
        {
            // Every default key must exist among the rows. Rows not in the default order end up
            // after those that are, in their existing relative order.
            var row = byKey[_defaultOrder[i]];
            var index = Rows.IndexOf(row);
            if (index != i)
            {
                Rows.Move(index, i);
                RaiseLayoutChanged();
            }
            // Example: default [A,B,C] with rows [C,A,B]. At i=0, A moves from 1 to 0, giving
            // [A,C,B]. At i=1, B moves from 2 to 1, giving [A,B,C]. At i=2 nothing moves.
            row.IsVisible = true;
        }
        SelectedRow = null;
        EndQuietChanges();
    }

    [RelayCommand]
    private void Save()
    {
        // Set before the event so handlers that close the dialog already see the confirmation.
        IsConfirmed = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
