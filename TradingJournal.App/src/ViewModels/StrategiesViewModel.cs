/*
 * Manages the strategy list of one account and the checklist of the selected strategy, reading and
 * writing through the two repositories. Reload rebuilds Items and restores the selection by Id.
 * SetSelection then works out usage, raises the dependent flags and rebuilds ChecklistItems
 * through LoadChecklist. Every write is gated by the write gate: dialog edits open a permit before
 * the form is shown and consume or discard it afterwards, while direct actions check
 * CanWriteJournal. After each change the owner is told through the callback, whose argument is
 * true only when a checklist item's required state may have changed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Licensing;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

public sealed partial class StrategiesViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because SetAccount swaps the account and reloads everything for it.
    /// </summary>
    private int _accountId;
    private readonly StrategyRepository _strategies;
    private readonly ChecklistRepository _checklists;
    private readonly Action<bool> _onStrategiesChanged;
    /// <summary>
    /// When no gate is passed in, a fixed gate built from canWriteJournal is used, so write access
    /// never changes during this instance's life.
    /// </summary>
    private readonly JournalWriteGate _gate;

    [ObservableProperty]
    private bool _showArchived;

    /// <summary>
    /// Cached once per SetSelection call from IsUsedByAnyTrade. Nothing else refreshes it, so it
    /// reflects usage at the moment of selection.
    /// </summary>
    private bool _selectionIsUsed;

    public ObservableCollection<StrategyListItemViewModel> Items { get; } = [];

    public ObservableCollection<ChecklistEditorItemViewModel> ChecklistItems { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddChecklistItemCommand))]
    private string _newChecklistItemText = string.Empty;

    public StrategiesViewModel(
        int accountId,
        StrategyRepository strategies,
        ChecklistRepository checklists,
        Action<bool> onStrategiesChanged,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(strategies);
        ArgumentNullException.ThrowIfNull(checklists);
        ArgumentNullException.ThrowIfNull(onStrategiesChanged);
        _accountId = accountId;
        _strategies = strategies;
        _checklists = checklists;
        _onStrategiesChanged = onStrategiesChanged;
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        // The callback receives the view model as an argument, so the lambda captures nothing.
        _gate.Watch(this, static viewModel => viewModel.OnWriteAccessChanged());
        Reload();
    }

    public bool CanWriteJournal => _gate.CanStartWrite;

    /// <summary>
    /// Re-raises every member that reads CanWriteJournal. CanEditSelection does not depend on it
    /// and is left out.
    /// </summary>
    private void OnWriteAccessChanged()
    {
        OnPropertyChanged(nameof(CanWriteJournal));
        OnPropertyChanged(nameof(CanEditChecklist));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(DeleteTooltip));
        AddChecklistItemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Lo asigna la vista para mostrar el formulario de estrategia; sin él,
    /// crear y editar no hacen nada.
    /// </summary>
    public System.Func<StrategyFormDialogViewModel, Task<bool>>? FormInteraction { get; set; }

    public StrategyListItemViewModel? SelectedStrategy { get; private set; }

    public bool HasSelection => SelectedStrategy is not null;

    /// <summary>
    /// Only Reload raises a change for this property.
    /// </summary>
    public bool HasNoStrategies => Items.Count == 0;

    /// <summary>
    /// False with no selection, so the empty-checklist state only shows for a selected strategy.
    /// </summary>
    public bool HasNoChecklistItems => HasSelection && ChecklistItems.Count == 0;

    public bool HasChecklistItems => ChecklistItems.Count > 0;

    public string SelectedStrategyName => SelectedStrategy?.Name ?? string.Empty;

    public bool CanEditSelection => SelectedStrategy is { IsArchived: false };

    public bool CanEditChecklist => CanWriteJournal && CanEditSelection;

    /// <summary>
    /// Example: with write access and a selected strategy that some trade uses, _selectionIsUsed is
    /// true, so deleting is blocked and DeleteTooltip switches to the blocked text.
    /// </summary>
    public bool CanDeleteSelection => CanWriteJournal && HasSelection && !_selectionIsUsed;

    // Todo control explica por qué no se puede pulsar: un auxiliar nunca queda
    // silencioso y cesa en cuanto se corrige la causa.
    public string DeleteTooltip => CanDeleteSelection
        ? Strings.ActionDeleteStrategy
        : Strings.TooltipDeleteStrategyBlocked;

    internal void SetAccount(int accountId)
    {
        _accountId = accountId;
        Reload();
    }

    /// <summary>
    /// The selected Id is kept before clearing because Items is refilled with new instances, so the
    /// old reference could not be matched. If the strategy is no longer listed, the lookup yields
    /// null and the selection and checklist clear. Examples are a deleted strategy, or an archived
    /// one while ShowArchived is false, since GetActive then leaves it out.
    /// </summary>
    public void Reload()
    {
        var selectedId = SelectedStrategy?.Id;
        Items.Clear();
        var strategies = ShowArchived
            ? _strategies.GetAll(_accountId)
            : _strategies.GetActive(_accountId);
        foreach (var strategy in strategies)
        {
            Items.Add(new StrategyListItemViewModel(strategy, Select));
        }

        OnPropertyChanged(nameof(HasNoStrategies));
        var selected = selectedId is { } id ? Items.FirstOrDefault(item => item.Id == id) : null;
        SetSelection(selected);
    }

    partial void OnShowArchivedChanged(bool value) => Reload();

    // El diálogo no nace vivo. Solo el permiso le da ese derecho.
    [RelayCommand]
    private async Task AddStrategyAsync()
    {
        if (FormInteraction is null)
        {
            return;
        }

        // Passing null includes every name in the account, archived ones too, each mapped to its
        // archived flag.
        var form = new StrategyFormDialogViewModel(TakenNames(null), null, null)
        {
            Permit = _gate.TryOpenPermit(EditFormKind.Strategy),
        };
        // Without a permit the dialog is never shown.
        if (form.Permit is null)
        {
            return;
        }

        // The permit is checked again after the dialog closes, since access can change while it is
        // open. A cancel or a failed check discards the permit, and nothing is written.
        if (!await FormInteraction(form)
            || !_gate.CanCommit(form.Permit, EditFormKind.Strategy))
        {
            JournalWriteGate.Discard(form.Permit);
            return;
        }

        var id = _strategies.Create(_accountId, form.ResultName, form.ResultDescription);
        JournalWriteGate.Consume(form.Permit);
        Reload();
        // Recién creada no está usada: no exige reintegridad.
        SetSelection(Items.FirstOrDefault(item => item.Id == id));
        _onStrategiesChanged(false);
    }

    [RelayCommand]
    private async Task EditStrategyAsync()
    {
        if (FormInteraction is null
            || SelectedStrategy is not { IsArchived: false } selected)
        {
            return;
        }

        var form = new StrategyFormDialogViewModel(
            TakenNames(selected.Id),
            selected.Name,
            selected.Description)
        {
            Permit = _gate.TryOpenPermit(EditFormKind.Strategy, selected.Id),
        };
        if (form.Permit is null)
        {
            return;
        }

        if (!await FormInteraction(form)
            || !_gate.CanCommit(form.Permit, EditFormKind.Strategy, selected.Id))
        {
            JournalWriteGate.Discard(form.Permit);
            return;
        }

        _strategies.Update(selected.Id, form.ResultName, form.ResultDescription);
        JournalWriteGate.Consume(form.Permit);
        Reload();
        // Solo renombrar o describir no cambia la reintegridad.
        _onStrategiesChanged(false);
    }

    [RelayCommand]
    private void ArchiveStrategy()
    {
        // Archiving has no dialog, so it checks CanWriteJournal directly instead of opening a
        // permit.
        if (!CanWriteJournal || SelectedStrategy is not { IsArchived: false } selected)
        {
            return;
        }

        _strategies.Archive(selected.Id);
        Reload();
        // Archivar quita la opción del selector, así que exige que el detalle vuelva a renderizar.
        _onStrategiesChanged(false);
    }

    // Elimina de verdad: la fila desaparece de la BD y de la lista. Las
    // operaciones que la usen quedan con la etiqueta huérfana (editable y
    // reasignable desde el detalle). Los checks de checklist de sus operaciones
    // caen en cascada. Solo está habilitado cuando ninguna operación la usa.
    [RelayCommand]
    private void DeleteStrategy()
    {
        if (!CanWriteJournal || SelectedStrategy is not { } selected)
        {
            return;
        }

        // After the delete, Reload finds no row with the old Id, so the selection and checklist
        // clear.
        _strategies.Delete(selected.Id);
        Reload();
        _onStrategiesChanged(false);
    }

    [RelayCommand(CanExecute = nameof(CanAddChecklistItem))]
    private void AddChecklistItem()
    {
        if (!CanWriteJournal || SelectedStrategy is not { IsArchived: false } selected)
        {
            return;
        }

        // The sort order is the current count, which appends the item. For example, with rows at
        // 0, 1 and 2, the new item gets 3.
        _checklists.AddItem(selected.Id, NewChecklistItemText.Trim(), false, ChecklistItems.Count);
        // Clearing the text also re-evaluates AddChecklistItemCommand, disabling it until new text
        // is typed.
        NewChecklistItemText = string.Empty;
        // The list is rebuilt from the repository rather than patched locally, so the new row
        // carries its stored Id.
        LoadChecklist();
        _onStrategiesChanged(false);
    }

    /// <summary>
    /// Selection is not part of this check; the command body rejects a missing or archived
    /// strategy.
    /// </summary>
    private bool CanAddChecklistItem() => CanWriteJournal && !string.IsNullOrWhiteSpace(NewChecklistItemText);

    private void Select(StrategyListItemViewModel item) => SetSelection(item);

    private void SetSelection(StrategyListItemViewModel? item)
    {
        foreach (var strategy in Items)
        {
            // Reference comparison marks exactly one row, or none when item is null.
            strategy.IsSelected = ReferenceEquals(strategy, item);
        }

        SelectedStrategy = item;
        _selectionIsUsed = item is not null && _strategies.IsUsedByAnyTrade(item.Id);
        OnPropertyChanged(nameof(SelectedStrategy));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedStrategyName));
        OnPropertyChanged(nameof(CanEditSelection));
        OnPropertyChanged(nameof(CanEditChecklist));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(DeleteTooltip));
        LoadChecklist();
    }

    /// <summary>
    /// Each editor row gets callbacks into this view model, so edits, moves and archives from a row
    /// come back here to be persisted.
    /// </summary>
    private void LoadChecklist()
    {
        ChecklistItems.Clear();
        if (SelectedStrategy is not null)
        {
            foreach (var item in _checklists.GetItemsForStrategy(SelectedStrategy.Id))
            {
                ChecklistItems.Add(new ChecklistEditorItemViewModel(
                    item,
                    OnChecklistItemEdited,
                    MoveChecklistItem,
                    ArchiveChecklistItem));
            }
        }

        RefreshMoveAvailability();
        OnPropertyChanged(nameof(HasNoChecklistItems));
        OnPropertyChanged(nameof(HasChecklistItems));
    }

    private void OnChecklistItemEdited(ChecklistEditorItemViewModel item, bool requiredChanged)
    {
        // Blindaje: el control ya va deshabilitado, pero un binding en curso nunca debe escribir.
        if (!CanWriteJournal)
        {
            var stored = _checklists.GetItemsForStrategy(item.StrategyId)
                .FirstOrDefault(candidate => candidate.Id == item.Id);
            if (stored is not null)
            {
                item.SetTextSilently(stored.Text);
                item.IsRequired = stored.IsRequired;
            }

            return;
        }

        // Blank text reverts to the stored text and is never saved.
        if (string.IsNullOrWhiteSpace(item.Text))
        {
            var original = _checklists.GetItemsForStrategy(item.StrategyId)
                .FirstOrDefault(candidate => candidate.Id == item.Id);
            if (original is not null)
            {
                item.SetTextSilently(original.Text);
            }

            return;
        }

        // Only the stored text is trimmed; the row's own Text keeps what was typed.
        _checklists.UpdateItem(item.Id, item.Text.Trim(), item.IsRequired, item.SortOrder);
        _onStrategiesChanged(requiredChanged);
    }

    /// <summary>
    /// Example: in a four-row list, moving row 0 by -1 gives index -1, and moving row 3 by +1 gives
    /// index 4. Both are ignored. A row not in the list gives fromIndex -1 and is ignored too.
    /// </summary>
    private void MoveChecklistItem(ChecklistEditorItemViewModel item, int offset)
    {
        if (!CanWriteJournal)
        {
            return;
        }

        var fromIndex = ChecklistItems.IndexOf(item);
        var toIndex = fromIndex + offset;
        if (fromIndex < 0 || toIndex < 0 || toIndex >= ChecklistItems.Count)
        {
            return;
        }

        ChecklistItems.Move(fromIndex, toIndex);
        RenumberChecklist();
        RefreshMoveAvailability();
        _onStrategiesChanged(false);
    }

    private void ArchiveChecklistItem(ChecklistEditorItemViewModel item)
    {
        if (!CanWriteJournal)
        {
            return;
        }

        _checklists.ArchiveItem(item.Id);
        ChecklistItems.Remove(item);
        RenumberChecklist();
        RefreshMoveAvailability();
        OnPropertyChanged(nameof(HasNoChecklistItems));
        OnPropertyChanged(nameof(HasChecklistItems));
        // The owner is told a required change happened only when the archived item was required.
        _onStrategiesChanged(item.IsRequired);
    }

    /// <summary>
    /// Only rows whose SortOrder differs from their index are written. Example: moving c from index
    /// 2 to 1 in a0, b1, c2 gives a, c, b. Then c is saved as 1 and b as 2, while a is untouched:
    /// two writes.
    /// </summary>
    private void RenumberChecklist()
    {
        for (var i = 0; i < ChecklistItems.Count; i++)
        {
            var item = ChecklistItems[i];
            if (item.SortOrder != i)
            {
                item.SortOrder = i;
                _checklists.UpdateItem(item.Id, item.Text.Trim(), item.IsRequired, i);
            }
        }
    }

    /// <summary>
    /// The first row cannot move up and the last cannot move down. A single row gets both flags
    /// false.
    /// </summary>
    private void RefreshMoveAvailability()
    {
        for (var i = 0; i < ChecklistItems.Count; i++)
        {
            ChecklistItems[i].CanMoveUp = i > 0;
            ChecklistItems[i].CanMoveDown = i < ChecklistItems.Count - 1;
        }
    }

    /// <summary>
    /// Names must be unique within the account, because ToDictionary throws on a repeated key. The
    /// key comparison is the default, case-sensitive one.
    /// </summary>
    private Dictionary<string, bool> TakenNames(int? exceptId) =>
        _strategies.GetAll(_accountId)
            .Where(strategy => strategy.Id != exceptId)
            .ToDictionary(static strategy => strategy.Name, static strategy => strategy.IsArchived);
}
