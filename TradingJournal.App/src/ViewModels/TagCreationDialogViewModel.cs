/*
 * Holds the state of the add-tag dialog. The selected group fills the list of existing names and
 * limits which tags the typed name is matched against. A single command then either returns the
 * matching existing tag or inserts a new one through the repository. The permit opened in the
 * constructor is checked before any insert, consumed only after the insert succeeds, and discarded
 * on cancel. Reusing an existing tag neither consumes nor discards it. Result is always set before
 * CloseRequested fires, so whoever handles the event can read it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Licensing;
using TradingJournal.Core.Tags;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Diàleg per crear o reutilitzar un tag des d'<see cref="TagPickerViewModel"/>. Només es crida
/// <see cref="TagRepository.Create"/> quan l'usuari confirma una creació nova. En canvi, si el valor
/// coincideix amb un tag ja existent del grup (segons <see cref="TagName.FindEquivalent"/>), la
/// confirmació <b>no</b> el torna a inserir i el botó passa a oferir l'ús del tag existent.
/// </summary>
public sealed partial class TagCreationDialogViewModel : ObservableObject
{
    private readonly IReadOnlyList<Tag> _allTags;
    private readonly int _accountId;
    private readonly TagRepository _tagRepository;
    private readonly JournalWriteGate _gate;
    private readonly OpenEditPermit _permit;

    public TagCreationDialogViewModel(
        int accountId,
        IReadOnlyList<TagGroup> groups,
        IReadOnlyList<Tag> allTags,
        TagRepository tagRepository,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(allTags);
        ArgumentNullException.ThrowIfNull(tagRepository);
        _accountId = accountId;
        _allTags = allTags;
        _tagRepository = tagRepository;
        _gate = gate ?? JournalWriteGate.Fixed(true);
        // Cada obertura del diàleg crea un nou permís d'edició (sempre que la llicència ho permeti).
        // El permís es consumeix en acceptar i es descarta en cancel·lar.
        _permit = _gate.TryOpenPermit(EditFormKind.TagCreationDialog);

        // The gate calls back here so that a change in its state re-evaluates CreateOrUseCommand,
        // which can enable or disable the button while the dialog is open.
        _gate.Watch(this, viewModel => viewModel.CreateOrUseCommand.NotifyCanExecuteChanged());

        foreach (var group in groups)
        {
            Groups.Add(group);
        }

        // Assigning the backing field instead of SelectedGroup bypasses the generated setter, so
        // OnSelectedGroupChanged and its notifications do not run during construction. That is why
        // the names list is filled explicitly on the next line.
        _selectedGroup = Groups.FirstOrDefault();
        RefreshAvailableNames();
    }

    public ObservableCollection<TagGroup> Groups { get; } = new();

    /// <summary>
    /// Names of every tag in the selected group, sorted case-insensitively by the current culture;
    /// it is empty when no group is selected.
    /// </summary>
    public ObservableCollection<string> AvailableNames { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SimilarTag))]
    [NotifyPropertyChangedFor(nameof(HasSimilarTag))]
    [NotifyPropertyChangedFor(nameof(CreateOrUseLabel))]
    [NotifyCanExecuteChangedFor(nameof(CreateOrUseCommand))]
    private TagGroup? _selectedGroup;

    [ObservableProperty]
    private string? _selectedName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SimilarTag))]
    [NotifyPropertyChangedFor(nameof(HasSimilarTag))]
    [NotifyPropertyChangedFor(nameof(CreateOrUseLabel))]
    [NotifyCanExecuteChangedFor(nameof(CreateOrUseCommand))]
    private string _inputName = string.Empty;

    public string DialogTitle => Strings.DialogTitleAddTag;

    /// <summary>Tag existent equivalent al nom + grup actuals (null si no n'hi ha cap).</summary>
    public Tag? SimilarTag => SelectedGroup is null
        ? null
        : TagName.FindEquivalent(
            InputName,
            SelectedGroup.Id,
            _allTags.Where(t => t.TagGroupId == SelectedGroup.Id).ToList());

    /// <summary>True quan el valor introduït coincideix amb un tag existent del grup actual.</summary>
    public bool HasSimilarTag => SimilarTag is not null;

    /// <summary>
    /// The button text follows HasSimilarTag, and it is re-raised whenever the group or the typed
    /// name changes.
    /// </summary>
    public string CreateOrUseLabel => HasSimilarTag
        ? Strings.ActionUseExisting
        : Strings.ActionCreateAndUse;

    /// <summary>
    /// Tag seleccionat o creat un cop s'ha acceptat el diàleg. <c>null</c> abans de cap confirmació i
    /// si l'usuari cancel·la. La vista el llegeix al tancament per afegir-lo al picker.
    /// </summary>
    public Tag? Result { get; private set; }

    public event EventHandler? CloseRequested;

    private bool CanCreateOrUse()
    {
        // A name made only of spaces, such as "   ", counts as empty and disables the command on
        // both paths.
        if (SelectedGroup is null || string.IsNullOrWhiteSpace(InputName))
        {
            return false;
        }

        // Reutilitzar un tag existent no escriu res; crear-ne un de nou necessita el permís.
        return HasSimilarTag || _gate.CanCommit(_permit, EditFormKind.TagCreationDialog);
    }

    [RelayCommand(CanExecute = nameof(CanCreateOrUse))]
    private void CreateOrUse()
    {
        // Diferim la persistència: només es crea el registre quan l'usuari confirma. Si el tag és
        // equivalent a un d'existent, retornem l'existent sense tornar-lo a inserir.
        if (SelectedGroup is null)
        {
            return;
        }

        // The reuse path writes nothing, so it does not touch the permit.
        if (HasSimilarTag)
        {
            Result = SimilarTag;
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // This is checked again at execution time because the gate's state may have changed since
        // CanExecute was last evaluated. Without the check, a stale button could insert a tag
        // without a usable permit.
        if (!_gate.CanCommit(_permit, EditFormKind.TagCreationDialog))
        {
            return;
        }

        // The stored and returned name is trimmed, so "  Scalp " is saved as "Scalp".
        var name = InputName.Trim();
        var id = _tagRepository.Create(_accountId, SelectedGroup.Id, name);

        // The permit is consumed only after Create returns. If Create throws, the permit stays
        // unconsumed and Result stays null.
        JournalWriteGate.Consume(_permit);

        // The tag is built from the values just written rather than read back from the database.
        Result = new Tag
        {
            Id = id,
            AccountId = _accountId,
            TagGroupId = SelectedGroup.Id,
            Name = name,
        };

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        JournalWriteGate.Discard(_permit);
        Result = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [SuppressMessage(
        "Performance",
        "CA1822:Mark members as static",
        Justification = "Invoked by the MVVM source generator in partial code; must remain an instance method.")]
    partial void OnSelectedGroupChanged(TagGroup? value)
    {
        // The name fields are cleared only when a name had been picked from the list. Text that
        // was only typed is kept and is matched again against the new group through the property
        // notifications.
        var hadSelection = SelectedName is not null;
        RefreshAvailableNames();
        if (hadSelection)
        {
            SelectedName = null;
            InputName = string.Empty;
        }
    }

    [SuppressMessage(
        "Performance",
        "CA1822:Mark members as static",
        Justification = "Invoked by the MVVM source generator in partial code; must remain an instance method.")]
    partial void OnSelectedNameChanged(string? value)
    {
        // A null value is ignored so that clearing the selection, as the group change does, leaves
        // the typed text alone. Setting InputName re-runs the match against existing tags.
        if (value is not null)
        {
            InputName = value;
        }
    }

    private void RefreshAvailableNames()
    {
        AvailableNames.Clear();
        if (SelectedGroup is null)
        {
            return;
        }

        var names = _allTags
            .Where(tag => tag.TagGroupId == SelectedGroup.Id)
            .Select(tag => tag.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase);

        foreach (var name in names)
        {
            AvailableNames.Add(name);
        }
    }
}
