/*
 * Loads an account's tags into grouped sections and runs the add, rename, archive and delete
 * commands against the tag repository. After every write, Reload rebuilds Groups from the
 * repository and reselects the previous tag by id. Reload also sets each tag's display name from
 * its seeded rule and counts its usage. Write access from the gate is checked in the Can*
 * properties and again inside each command, and its Watch callback refreshes those properties when
 * access changes. A successful write ends by calling onTagsChanged, and detaching a tag from
 * trades also recalculates discipline results.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tagging;
using TradingJournal.Core.Tags;
using TradingJournal.Data;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

public sealed partial class TagsViewModel : ObservableObject
{
    private readonly TagRepository _tags;
    private readonly TagRuleRepository _tagRules;
    private readonly DisciplineService _discipline;
    private readonly Action _onTagsChanged;
    private readonly JournalWriteGate _gate;
    private int _accountId;

    public ObservableCollection<TagGroupSectionViewModel> Groups { get; } = new();

    /// <summary>
    /// Every property derived from the selection is notified with it, so buttons, labels and
    /// tooltips stay in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanRename), nameof(CanArchive), nameof(CanDelete), nameof(DeleteLabel), nameof(DeleteTooltip), nameof(RenameTooltip))]
    private TagListItemViewModel? _selectedTag;

    [ObservableProperty]
    private string? _formError;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Changing this calls Reload through OnShowArchivedChanged, which switches between GetAll and
    /// GetActive.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoTags))]
    private bool _showArchived;

    /// <summary>
    /// Holds the rename text; Select fills it with the selected tag's display name, or empties it
    /// when nothing is selected.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    public TagsViewModel(int accountId, TagRepository tags, TagRuleRepository tagRules, DisciplineService discipline, Action onTagsChanged, bool canWriteJournal = true, JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(tagRules);
        ArgumentNullException.ThrowIfNull(discipline);
        ArgumentNullException.ThrowIfNull(onTagsChanged);

        // Without a gate, a fixed gate built from canWriteJournal is used.
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        _gate.Watch(this, static viewModel => viewModel.OnWriteAccessChanged());

        _accountId = accountId;
        _tags = tags;
        _tagRules = tagRules;
        _discipline = discipline;
        _onTagsChanged = onTagsChanged;

        // Reload comes last because it reads every field assigned above.
        Reload();
    }

    /// <summary>
    /// Computed from Groups on each read, so it has no change notification of its own; Reload
    /// raises one by hand.
    /// </summary>
    public IEnumerable<TagListItemViewModel> Items => Groups.SelectMany(group => group.Items);

    public bool HasSelection => SelectedTag is not null;
    public bool HasNoTags => !Items.Any();

    /// <summary>
    /// With nothing selected no section contains it, so the result is an empty string.
    /// </summary>
    public string SelectedGroupName =>
        Groups.FirstOrDefault(group => group.Items.Contains(SelectedTag!))?.Header ?? string.Empty;

    public bool CanWriteJournal => _gate.CanStartWrite;

    /// <summary>
    /// Only the properties that read CanWriteJournal are raised; labels and tooltips depend on the
    /// selection alone.
    /// </summary>
    private void OnWriteAccessChanged()
    {
        OnPropertyChanged(nameof(CanWriteJournal));
        OnPropertyChanged(nameof(CanRename));
        OnPropertyChanged(nameof(CanArchive));
        OnPropertyChanged(nameof(CanDelete));
    }

    /// <summary>
    /// Tags whose name is fixed by a rule cannot be renamed, and neither can archived ones.
    /// </summary>
    public bool CanRename => CanWriteJournal && SelectedTag is { IsArchived: false, IsWrittenByARule: false };

    public bool CanArchive => CanWriteJournal && SelectedTag is { IsArchived: false };

    /// <summary>
    /// A tag with no usage can go; a tag used only by trades can go after detaching; any other
    /// usage blocks deletion.
    /// </summary>
    public bool CanDelete => CanWriteJournal && SelectedTag is { } tag && (!tag.Usage.Any || tag.OnlyTradesPointAtIt);

    public string DeleteLabel => SelectedTag is { OnlyTradesPointAtIt: true } tag
        ? Strings.Format(Strings.ActionDeleteTagWithTrades, tag.Usage.Trades)
        : Strings.ActionDeleteTag;

    /// <summary>
    /// Order matters: unused first, then trades only, then the blocked text with all three counts;
    /// no selection falls back to the free hint.
    /// </summary>
    public string DeleteTooltip => SelectedTag switch
    {
        { Usage.Any: false } => Strings.HintTagDeleteFree,
        { OnlyTradesPointAtIt: true } tag => Strings.Format(Strings.HintTagDeleteWithTrades, tag.Usage.Trades),
        { } tag => Strings.Format(Strings.HintTagDeleteBlocked, tag.Usage.Trades, tag.Usage.AutoTagRules, tag.Usage.MergedFrom),
        _ => Strings.HintTagDeleteFree
    };

    public string RenameTooltip => SelectedTag is { IsWrittenByARule: true }
        ? Strings.HintTagRenameBlocked
        : Strings.HintTagRename;

    /// <summary>
    /// Set by the view (needs Avalonia scaffolding to build). Returns the new
    /// tag, or null if the user cancelled.
    /// </summary>
    public Func<Task<Tag?>>? AddTagInteraction { get; set; }

    /// <summary>
    /// Asks the user to confirm detaching a tag from a set of trades before it
    /// is deleted. Parameters are the tag's display name and the number of
    /// trades that would lose it. Returns true only if the user confirmed;
    /// left unset in headless scenarios, where no deletion of an in-use tag
    /// can take place.
    /// </summary>
    public Func<string, int, Task<bool>>? ConfirmRemoveFromTradesInteraction { get; set; }

    /// <summary>
    /// The same account only refreshes, keeping selection and messages; a new account clears them
    /// first, so Reload finds no old id to reselect.
    /// </summary>
    internal void SetAccount(int accountId)
    {
        if (accountId == _accountId)
        {
            Reload();
            return;
        }

        _accountId = accountId;
        SelectedTag = null;
        StatusMessage = null;
        FormError = null;
        Reload();
    }

    partial void OnShowArchivedChanged(bool value) => Reload();

    public void Reload()
    {
        var previouslySelectedId = SelectedTag?.Id; // tag ids are unique across the database, so the id alone identifies it
        var tags = ShowArchived ? _tags.GetAll(_accountId) : _tags.GetActive(_accountId);

        // A seeded rule counts as "writing" the tag — that tag's name is fixed.
        var ruleTypeByTagId = _tagRules.GetAll(_accountId)
            .GroupBy(rule => rule.TagId)
            .ToDictionary(group => group.Key, group => group.First().RuleType);

        // Every group from GetGroups gets a section, even one with no tags; IsEmpty reports that
        // case.
        Groups.Clear();
        foreach (var group in _tags.GetGroups())
        {
            // Within a group, tags are sorted by name ignoring case in the current culture; a tag
            // with a rule takes its name from SeededTypeNames and the first rule's type.
            var items = tags
                .Where(tag => tag.TagGroupId == group.Id)
                .OrderBy(tag => tag.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(tag => new TagListItemViewModel(
                    tag,
                    ruleTypeByTagId.TryGetValue(tag.Id, out var ruleType) ? SeededTypeNames.For(ruleType, tag.Name) : tag.Name,
                    _tags.CountUsage(tag.Id),
                    Select))
                .ToList();
            Groups.Add(new TagGroupSectionViewModel(SeededTypeNames.ForGroup(group.Code, group.Name), items));
        }

        OnPropertyChanged(nameof(Items)); // the keyboard summary reads every tag, not just the selected one
        OnPropertyChanged(nameof(HasNoTags));

        // Reload built new item objects, so the old selection is found again by id; if the tag is
        // gone, for example archived while archived tags are hidden, the selection clears.
        var keep = previouslySelectedId is { } id ? Items.FirstOrDefault(item => item.Id == id) : null;
        Select(keep);
    }

    [RelayCommand]
    private async Task AddTagAsync()
    {
        // Nothing happens without the view's interaction or write access.
        if (AddTagInteraction is null || !CanWriteJournal)
        {
            return;
        }

        FormError = null;
        StatusMessage = null;

        var created = await AddTagInteraction();
        if (created is null)
        {
            return;
        }

        // Reload must run first so the new tag has an item to select.
        Reload();
        Select(Items.FirstOrDefault(item => item.Id == created.Id));
        StatusMessage = Strings.MessageTagCreated;
        _onTagsChanged();
    }

    [RelayCommand]
    private void Rename()
    {
        if (SelectedTag is not { } selected || !CanRename)
        {
            return;
        }

        FormError = null;
        StatusMessage = null;

        // Surrounding spaces are dropped, so a name made only of spaces is rejected.
        var name = Name.Trim();
        if (name.Length == 0)
        {
            FormError = Strings.ValidationTagName;
            return;
        }

        // The tag itself is left out, so a rename that only changes the case of its own name is
        // not reported as taken.
        var siblings = _tags.GetAll(_accountId).Where(tag => tag.Id != selected.Id).ToList();
        var equivalent = TagName.FindEquivalent(name, selected.Tag.TagGroupId, siblings);
        if (equivalent is not null)
        {
            FormError = Strings.Format(Strings.ValidationTagNameTaken, equivalent.Name);
            return;
        }

        _tags.Rename(selected.Id, name);
        Reload();
        StatusMessage = Strings.MessageTagRenamed;
        _onTagsChanged();
    }

    [RelayCommand]
    private void Archive()
    {
        if (SelectedTag is not { } selected || !CanArchive)
        {
            return;
        }

        FormError = null;
        // With archived tags hidden, the Reload that follows drops this tag and clears the
        // selection.
        _tags.Archive(selected.Id);
        Reload();
        StatusMessage = Strings.MessageTagArchived;
        _onTagsChanged();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedTag is not { } selected || !CanDelete)
        {
            return;
        }

        FormError = null;
        StatusMessage = null;
        // Trades-only tags take the confirmation path; tags with no usage are deleted directly.
        if (selected.OnlyTradesPointAtIt)
        {
            await RemoveFromTradesAndDeleteAsync(selected);
            return;
        }

        // Delete returning false means the repository refused; the error replaces the status and
        // the change callback is skipped.
        var deleted = _tags.Delete(selected.Id);
        Reload();
        StatusMessage = deleted ? Strings.MessageTagDeleted : null;
        FormError = deleted ? null : Strings.MessageTagDeleteRefused;
        if (deleted)
        {
            _onTagsChanged();
        }
    }

    private async Task RemoveFromTradesAndDeleteAsync(TagListItemViewModel selected)
    {
        // Without a confirmation interaction the tag is never detached.
        if (ConfirmRemoveFromTradesInteraction is null)
        {
            return;
        }

        if (!await ConfirmRemoveFromTradesInteraction(selected.DisplayName, selected.Usage.Trades))
        {
            return;
        }

        // Checked again after the await, because write access can change while the dialog is open.
        if (!CanWriteJournal)
        {
            FormError = _gate.RefusalText;
            return;
        }

        // A null count means the repository refused; the list reloads either way so it shows the
        // stored state.
        var detached = _tags.RemoveFromTradesAndDelete(selected.Id);
        Reload();
        if (detached is not { } count)
        {
            FormError = Strings.MessageTagDeleteRefused;
            return;
        }

        // Detaching changes which trades count as matching each discipline
        // rule, so the results are recalculated rather than left pointing at a
        // tag no trade carries any more.
        _discipline.RecalculateForAccount(_accountId);

        StatusMessage = Strings.Format(Strings.MessageTagRemovedFromTrades, count);
        _onTagsChanged();
    }

    /// <summary>
    /// Selection is matched by reference, so only an item from the current Items is highlighted.
    /// </summary>
    private void Select(TagListItemViewModel? item)
    {
        foreach (var candidate in Items)
        {
            candidate.IsSelected = ReferenceEquals(candidate, item);
        }

        SelectedTag = item;
        Name = item?.DisplayName ?? string.Empty;
        // SelectedGroupName has no generated notification, so it is raised here.
        OnPropertyChanged(nameof(SelectedGroupName));
    }
}

/// <summary>
/// Holds one group's header and its tags; the list is fixed once built, and Reload replaces whole
/// sections instead.
/// </summary>
public sealed class TagGroupSectionViewModel
{
    public TagGroupSectionViewModel(string header, IReadOnlyList<TagListItemViewModel> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        Header = header;
        Items = items;
    }

    public string Header { get; }
    public IReadOnlyList<TagListItemViewModel> Items { get; }
    public bool IsEmpty => Items.Count == 0;
}
