/*
 * Collects up to three switchable bulk edits (strategy, tags to add, tags to remove) and turns
 * them into one BulkTradeEdit for all selected trades. Tag pickers, the staged removal chips and
 * the section switches each call OnEditChanged when they change, and that method raises change
 * notifications for every computed summary property and for the Apply command's enabled state. The
 * summary counts are worked out on each read from the per-trade manual tag lists passed in at
 * construction. The view must set the two interaction delegates before the pick and add commands
 * do anything. Apply or Cancel raises CloseRequested, and only Apply sets IsConfirmed, so the
 * caller reads BuildEdit after a confirmed close.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using TradingJournal.Core.Domain;
using TradingJournal.Data;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// The bulk edit dialog: up to three independently-switchable edits (strategy, tags to add, tags to
/// remove) that combine into a single <see cref="BulkTradeEdit"/> for every selected trade.
/// </summary>
/// <remarks>
/// Each section is off by default; the built edit holds only the switched-on ones. Tags to remove
/// are chosen from the trades' existing manual tags.
/// </remarks>
public sealed partial class BulkTradeEditDialogViewModel : ObservableObject
{
    /// <summary>
    /// Holds one entry of manual tag ids per trade that has tags on record. Trades with no entry
    /// count as carrying no tags, so the gain count assumes there are no more entries than
    /// TradeCount.
    /// </summary>
    private readonly IReadOnlyDictionary<int, IReadOnlyList<int>> _manualTagsByTrade;
    /// <summary>
    /// Used to build the removal picker and to turn its chosen ids back into chips. Chosen ids not
    /// found here are skipped.
    /// </summary>
    private readonly IReadOnlyList<Tag> _knownTags;
    private readonly IReadOnlyList<TagGroup> _groups;

    public BulkTradeEditDialogViewModel(
        int tradeCount,
        StrategyPickerViewModel strategyPicker,
        IReadOnlyList<TagPickerViewModel> tagPickers,
        IReadOnlyDictionary<int, IReadOnlyList<int>> manualTagsByTrade,
        IReadOnlyList<Tag> knownTags,
        IReadOnlyList<TagGroup> groups)
    {
        // Every reference argument is required; tradeCount is stored as given.
        ArgumentNullException.ThrowIfNull(strategyPicker);
        ArgumentNullException.ThrowIfNull(tagPickers);
        ArgumentNullException.ThrowIfNull(manualTagsByTrade);
        ArgumentNullException.ThrowIfNull(knownTags);
        ArgumentNullException.ThrowIfNull(groups);

        TradeCount = tradeCount;
        StrategyPicker = strategyPicker;
        TagPickers = tagPickers;
        _manualTagsByTrade = manualTagsByTrade;
        _knownTags = knownTags;
        _groups = groups;

        // Any pick in a group picker or change to the removal list refreshes the summary.
        foreach (var picker in TagPickers)
        {
            // Chip selection changes fire these handlers, but the section switches fire their own
            // generated change callbacks.
            picker.SelectedChips.CollectionChanged += (_, _) => OnEditChanged();
        }
        TagsToRemove.CollectionChanged += (_, _) => OnEditChanged();
    }

    /// <summary>How many trades this edit will be applied to — read out in the heading and summary.</summary>
    public int TradeCount { get; }

    /// <summary>
    /// A fixed resource string, so OnEditChanged never raises a change for it.
    /// </summary>
    public string DialogTitle => Resources.Strings.DialogTitleBulkEdit;

    /// <summary>
    /// Formats the resource text with the count using the current culture, and it stays fixed for
    /// the life of the dialog.
    /// </summary>
    public string TradeCountText => string.Format(
        CultureInfo.CurrentCulture, Resources.Strings.LabelTradesSelected, TradeCount);

    /// <summary>The shared strategy picker; its result applies only when <see cref="IsStrategySectionOn"/>.</summary>
    public StrategyPickerViewModel StrategyPicker { get; }

    /// <summary>One picker per tag group.</summary>
    public IReadOnlyList<TagPickerViewModel> TagPickers { get; }

    /// <summary>Tags to remove, staged as chips.</summary>
    public ObservableCollection<TagChipViewModel> TagsToRemove { get; } = new();

    /// <summary>Specific tags can't be picked for removal while "remove all except added" is on.</summary>
    public bool CanPickTagsToRemove => !RemoveAllExceptAdded;

    /// <summary>Whether any specific tags are staged for removal.</summary>
    public bool HasTagsToRemove => TagsToRemove.Count > 0;

    /// <summary>
    /// Asks the view to run the tag-removal picker window and returns the tags the user chose — empty
    /// if they cancelled. Set by the view after construction.
    /// </summary>
    public Func<TagRemovalPickerViewModel, Task<IReadOnlyList<int>>>? RemovalPickerInteraction { get; set; }

    /// <summary>
    /// Asks the view to run the create-tag dialog and returns the tag that was created, or
    /// <see langword="null"/> if cancelled. Set by the view after construction.
    /// </summary>
    public Func<IReadOnlyList<TagGroup>, IReadOnlyList<Tag>, Task<Tag?>>? AddTagInteraction { get; set; }

    [RelayCommand]
    private async Task PickTagsToRemoveAsync()
    {
        // Clears any warning left by an earlier add-tag attempt before anything else can happen.
        Warning = null;
        if (RemovalPickerInteraction is null || !CanPickTagsToRemove)
        {
            return;
        }

        // Passes in the tags currently being added along with the groups, the known tags and the
        // per-trade tag data.
        var viewModel = new TagRemovalPickerViewModel(_groups, _knownTags, _manualTagsByTrade, TagIdsBeingAdded);
        var chosen = await RemovalPickerInteraction(viewModel);
        // An empty result, including a cancel, leaves the staged chips and the section switches
        // unchanged.
        if (chosen.Count == 0)
        {
            return;
        }

        // ToDictionary throws if two known tags share an Id.
        var tagsById = _knownTags.ToDictionary(tag => tag.Id);
        foreach (var tagId in chosen)
        {
            if (TagsToRemove.Any(chip => chip.Id == tagId))
            {
                continue; // re-confirming a tag already staged just leaves it staged
            }
            if (!tagsById.TryGetValue(tagId, out var tag))
            {
                continue;
            }
            // The remove callback looks its chip up by id when it runs, because the chip does not
            // exist yet when the lambda is built. Removing it fires CollectionChanged, which
            // refreshes the summary.
            TagsToRemove.Add(new TagChipViewModel(tag, () =>
            {
                var chip = TagsToRemove.FirstOrDefault(c => c.Id == tagId);
                if (chip is not null)
                {
                    TagsToRemove.Remove(chip);
                }
            }));
        }

        // Staging specific tags switches the dialog into specific-removal mode and turns the
        // removal section on, so the choice takes effect without any further toggle.
        RemoveAllExceptAdded = false;
        IsRemoveSectionOn = true;
    }

    /// <summary>
    /// Runs the create-tag dialog and attaches what it makes to its own group's picker. A tag that is
    /// staged for removal is not attached; a warning is shown instead, since adding and removing the
    /// same tag are mutually exclusive.
    /// </summary>
    [RelayCommand]
    private async Task AddTagAsync()
    {
        Warning = null;
        if (AddTagInteraction is null)
        {
            return;
        }
        // This list of known tags comes from the pickers' available tags, not from the list passed
        // to the constructor.
        var knownTags = TagPickers.SelectMany(picker => picker.AvailableTags).ToList();
        var created = await AddTagInteraction(
            TagPickers.Select(picker => picker.Group).ToList(), knownTags);
        if (created is null)
        {
            return;
        }
        // A tag already staged for removal is never attached. The warning shows its name and the
        // add section stays as it was.
        if (TagsToRemove.Any(chip => chip.Id == created.Id))
        {
            Warning = string.Format(
                CultureInfo.CurrentCulture, Resources.Strings.WarningTagStagedForRemoval, created.Name);
            return;
        }
        // If no picker's group matches the new tag's group, nothing is attached, but the add
        // section is still switched on.
        TagPickers.FirstOrDefault(picker => picker.Group.Id == created.TagGroupId)?.Attach(created);
        IsAddSectionOn = true;
    }

    /// <summary>The tag ids selected across all group pickers.</summary>
    private IReadOnlySet<int> TagIdsBeingAdded => TagPickers.SelectMany(picker => picker.SelectedTagIds).ToHashSet();

    /// <summary>The strategy edit applies only when its section is on.</summary>
    private bool AppliesStrategy => IsStrategySectionOn;

    /// <summary>An add section switched on but empty applies nothing, and counts as not switched — so Apply stays disabled.</summary>
    private bool AppliesAddedTags => IsAddSectionOn && TagIdsBeingAdded.Count > 0;

    /// <summary>A removal section switched on but with nothing chosen to remove — and not "all except added" — applies nothing.</summary>
    private bool AppliesRemovedTags => IsRemoveSectionOn && (RemoveAllExceptAdded || TagsToRemove.Count > 0);

    /// <summary>At least one active section switches something on.</summary>
    public bool CanApply => AppliesStrategy || AppliesAddedTags || AppliesRemovedTags;

    /// <summary>
    /// The strategy count is always the full TradeCount, because every selected trade receives the
    /// strategy change.
    /// </summary>
    public bool ShowsStrategyCount => AppliesStrategy;

    public string StrategyCountText => string.Format(
        CultureInfo.CurrentCulture, Resources.Strings.SummaryBulkStrategy, TradeCount);

    /// <summary>
    /// Trades the add-edit changes, counted against the actual manual-tag data. A trade whose
    /// existing tags already include every added tag is not counted. A trade with no manual tags
    /// on record gains the added set outright, so it counts in full.
    /// </summary>
    public int TradesGainingTags
    {
        get
        {
            if (!AppliesAddedTags)
            {
                return 0;
            }
            var adding = TagIdsBeingAdded;
            // Example: adding {1,2}. A trade holding [1,2,3] leaves nothing after Except and is
            // not counted, while a trade holding [1] is missing 2 and is counted.
            var carryingSome = _manualTagsByTrade.Count(pair => adding.Except(pair.Value).Any());
            // Example: TradeCount 10 with 4 trades on record gives 6 trades with no tags, each
            // gaining the whole added set.
            var carryingNone = TradeCount - _manualTagsByTrade.Count;
            return carryingSome + carryingNone;
        }
    }

    /// <summary>
    /// Trades the removal-edit changes, counted against the actual manual-tag data — specific
    /// tags: a trade holding any of the chosen tags loses what it holds, others untouched;
    /// remove-all-except-added: a trade holding any tag beyond the added (kept) ones loses those.
    /// </summary>
    public int TradesLosingTags
    {
        get
        {
            if (!AppliesRemovedTags)
            {
                return 0;
            }
            if (RemoveAllExceptAdded)
            {
                var keeping = TagIdsBeingAdded;
                // Example: keeping {1}. A trade holding [1] is not counted and one holding [1,5]
                // is. Trades with no entry are never counted here.
                return _manualTagsByTrade.Count(pair => pair.Value.Except(keeping).Any());
            }
            var going = TagsToRemove.Select(chip => chip.Id).ToHashSet();
            // A trade is counted if it holds at least one chosen tag, whatever else it holds.
            return _manualTagsByTrade.Count(pair => pair.Value.Any(going.Contains));
        }
    }

    /// <summary>Shown only when the add-edit changes at least one trade.</summary>
    public bool ShowsAddCount => TradesGainingTags > 0;

    /// <summary>Shown only when the removal-edit changes at least one trade.</summary>
    public bool ShowsRemoveCount => TradesLosingTags > 0;

    public string AddCountText => string.Format(
        CultureInfo.CurrentCulture, Resources.Strings.SummaryBulkTagsAdded, TradesGainingTags);

    public string RemoveCountText => string.Format(
        CultureInfo.CurrentCulture, Resources.Strings.SummaryBulkTagsRemoved, TradesLosingTags);

    /// <summary>Remove-all-except-added with nothing kept strips every trade bare — surfaced before submit, not after.</summary>
    public bool ShowsStripWarning => AppliesRemovedTags && RemoveAllExceptAdded && TagIdsBeingAdded.Count == 0;

    /// <summary>
    /// Each property is null when its section does not apply, so a switched-on but empty section
    /// adds nothing to the edit. TagsToAdd and the specific removal ids are copied into new lists.
    /// </summary>
    public BulkTradeEdit BuildEdit() =>
        new()
        {
            Strategy = AppliesStrategy
                ? new StrategyChange(StrategyPicker.SelectedStrategyId, StrategyPicker.ChecklistResults)
                : null,
            TagsToAdd = AppliesAddedTags ? TagIdsBeingAdded.ToList() : null,
            TagsToRemove = !AppliesRemovedTags ? null
                : RemoveAllExceptAdded ? new TagRemoval.AllExceptAdded()
                : new TagRemoval.Specific(TagsToRemove.Select(chip => chip.Id).ToList()),
        };

    /// <summary>
    /// The generated properties call the matching OnIs…Changed partial methods below, which are
    /// what feed the summary refresh.
    /// </summary>
    [ObservableProperty] private bool _isStrategySectionOn;
    [ObservableProperty] private bool _isAddSectionOn;
    [ObservableProperty] private bool _isRemoveSectionOn;

    /// <summary>
    /// Set only by the add and pick-removal commands, and cleared at the start of each.
    /// </summary>
    [ObservableProperty] private string? _warning;

    partial void OnIsStrategySectionOnChanged(bool value) => OnEditChanged();
    partial void OnIsAddSectionOnChanged(bool value) => OnEditChanged();
    partial void OnIsRemoveSectionOnChanged(bool value) => OnEditChanged();

    [ObservableProperty] private bool _removeAllExceptAdded;

    /// <summary>
    /// Turning this on clears the staged chips, and that clear also triggers OnEditChanged through
    /// CollectionChanged. Turning it off leaves the chip list empty until tags are picked again.
    /// </summary>
    partial void OnRemoveAllExceptAddedChanged(bool value)
    {
        if (value)
        {
            TagsToRemove.Clear(); // "all except added" stages nothing by construction
        }
        OnPropertyChanged(nameof(CanPickTagsToRemove));
        OnEditChanged();
    }

    /// <summary>
    /// Stays false after Cancel or after any close not made through Apply.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// CanApply is checked again only when NotifyCanExecuteChanged runs, which OnEditChanged does.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        IsConfirmed = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The summary properties are computed with no backing fields, so each one must be raised by
    /// name here. Any new derived property that depends on the sections, pickers or chips has to be
    /// added to this list, or the view will show a stale value.
    /// </summary>
    private void OnEditChanged()
    {
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(ShowsStrategyCount));
        OnPropertyChanged(nameof(StrategyCountText));
        OnPropertyChanged(nameof(TradesGainingTags));
        OnPropertyChanged(nameof(TradesLosingTags));
        OnPropertyChanged(nameof(ShowsAddCount));
        OnPropertyChanged(nameof(ShowsRemoveCount));
        OnPropertyChanged(nameof(AddCountText));
        OnPropertyChanged(nameof(RemoveCountText));
        OnPropertyChanged(nameof(ShowsStripWarning));
        OnPropertyChanged(nameof(HasTagsToRemove));
        // Without this call the Apply button would keep the enabled state it had when the command
        // was first bound.
        ApplyCommand.NotifyCanExecuteChanged();
    }
}
