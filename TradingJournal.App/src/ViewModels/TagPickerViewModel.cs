/*
 * Keeps an ordered selection of tags from a single group as removable chips, next to the options
 * shown in the dropdown. Chips are only ever added through AddChip, which skips ids already
 * present, so each id appears at most once and SelectedTagIds follows insertion order. Any change
 * to the chip collection raises HasSelection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Domain;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Chip d'un tag seleccionat al picker: mostra el nom del tag (<see cref="Tag"/>) i té una
/// ordre per treure'l de la selecció.
/// </summary>
public sealed class TagChipViewModel
{
    public TagChipViewModel(Tag tag, Action remove)
    {
        Tag = tag;
        // The chip only wraps the action it is given; the picker decides what removal does.
        RemoveCommand = new RelayCommand(remove);
    }

    public Tag Tag { get; }

    public int Id => Tag.Id;

    public string Name => Tag.Name;

    public IRelayCommand RemoveCommand { get; }
}

/// <summary>
/// Un <c>ComboBox</c> i els chips per a triar més d'un tag del mateix grup mentre es manté
/// l'ordre de la selecció.
/// </summary>
public sealed class TagPickerViewModel : ObservableObject
{
    public TagPickerViewModel(TagGroup group, IEnumerable<Tag> activeTags)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(activeTags);

        Group = group;

        foreach (var tag in activeTags.Where(tag => tag.TagGroupId == Group.Id))
        {
            AvailableTags.Add(tag);
        }

        // HasSelection is computed, so this subscription is what tells bindings to re-read it
        // after an add, a remove or a clear.
        SelectedChips.CollectionChanged += (_, _) =>
            OnPropertyChanged(nameof(HasSelection));
    }

    public ObservableCollection<Tag> AvailableTags { get; } = [];

    public ObservableCollection<TagChipViewModel> SelectedChips { get; } = [];

    public bool HasSelection => SelectedChips.Count > 0;

    public TagGroup Group { get; }

    /// <summary>Els id de la selecció, en l'ordre en què han entrat.</summary>
    public IReadOnlyList<int> SelectedTagIds =>
        SelectedChips.Select(c => c.Id).ToList();

    public void ClearSelection()
    {
        SelectedChips.Clear();
    }

    /// <summary>
    /// Substitueix la selecció per <paramref name="tags"/> dins de l'ordre donat i ignora els
    /// tags que no són d'este grup.
    /// </summary>
    public void SetSelectedTags(IEnumerable<Tag> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);

        // Duplicates collapse to their first occurrence, so the input [A, B, A] gives the chips A,
        // B. These tags are not checked against AvailableTags.
        SelectedChips.Clear();
        foreach (var tag in tags.Where(t => t.TagGroupId == Group.Id))
        {
            AddChip(tag);
        }
    }

    /// <summary>
    /// Buida la selecció i torna a omplir el menú desplegable amb els tags de
    /// <paramref name="activeTags"/> que són d'este grup.
    /// </summary>
    public void SyncAvailableTags(IEnumerable<Tag> activeTags)
    {
        ArgumentNullException.ThrowIfNull(activeTags);

        // The selection is emptied even when the selected tags are still among the new options.
        SelectedChips.Clear();
        AvailableTags.Clear();
        foreach (var tag in activeTags.Where(tag => tag.TagGroupId == Group.Id))
        {
            AvailableTags.Add(tag);
        }
    }

    public void Attach(Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);

        // A tag missing from the dropdown, such as one just returned by the creation dialog, is
        // added to it first. Unlike the other entry points, this path applies no group filter.
        if (AvailableTags.All(t => t.Id != tag.Id))
        {
            AvailableTags.Add(tag);
        }

        AddChip(tag);
    }

    private void AddChip(Tag tag)
    {
        if (SelectedChips.Any(c => c.Id == tag.Id))
        {
            return;
        }

        // The remove action looks the chip up by id when it runs instead of holding the chip
        // instance, so running it after the chip is already gone does nothing.
        SelectedChips.Add(new TagChipViewModel(tag, remove: () =>
        {
            var existing = SelectedChips.FirstOrDefault(c => c.Id == tag.Id);
            if (existing is not null)
            {
                SelectedChips.Remove(existing);
            }
        }));
    }
}
