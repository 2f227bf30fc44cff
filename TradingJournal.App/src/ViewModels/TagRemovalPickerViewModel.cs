/*
 * Builds the "Remove tags" picker by counting how many selected trades carry each tag, placing
 * each counted tag under its known group, and keeping only the groups that end up with at least
 * one row. Each row gets OnRowCheckedChanged as a callback, so checking or unchecking a row
 * refreshes HasSelection and the Confirm command's enabled state. Confirm sets IsConfirmed and
 * raises CloseRequested, while Cancel only raises CloseRequested. The caller therefore reads
 * IsConfirmed and SelectedTagIds after the close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Modal backing the destructive "Remove tags…" entry point
/// (tradingjournal-8pe): lists every tag currently carried by at least
/// one selected trade — seeded type tags included, since a manually
/// added seeded tag rides alongside its rule tag and is selectable here
/// independently (E01) — grouped by <see cref="TagGroup"/> so it
/// mirrors the management list's shape. Every choice carries the
/// trade count beside it (E04) so the pick is never made blind. The
/// view model is opened only once the confirmed batch's removal list
/// holds at least one tag: the FA4 "no common tag" empty state is
/// resolved by the shell and never reaches this picker.
///
/// Pre-checked rows are exactly the tags No-duplicate mode just added
/// (FA5): the mode already applied its choice, so the picker tells the
/// sharpest truth — "this is what would be removed if added now". The
/// screen only opens for an engaged, restrictive mode (FA2): this
/// picker has no mode-aware behaviour of its own, the shell simply
/// hands it the removal candidates.
/// </summary>
public sealed partial class TagRemovalPickerViewModel : ObservableObject
{
    public ObservableCollection<TagRemovalGroupViewModel> Groups { get; } = [];

    public TagRemovalPickerViewModel(
        IReadOnlyList<TagGroup> groups,
        IReadOnlyList<Tag> knownTags,
        IReadOnlyDictionary<int, IReadOnlyList<int>> manualTagsByTrade,
        IReadOnlySet<int> tagsBeingAdded)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(knownTags);
        ArgumentNullException.ThrowIfNull(manualTagsByTrade);
        ArgumentNullException.ThrowIfNull(tagsBeingAdded);

        // Distinct across the selected trades: a tag a trade carries
        // twice is still one removal candidate (the repository unties
        // each trade once regardless of how many selected rows named
        // the tag).
        var countByTagId = new Dictionary<int, int>();
        // Each trade adds one to the count of every distinct tag it names. For example, trades {1:
        // [3, 3, 5], 2: [3]} give tag 3 a count of 2 and tag 5 a count of 1.
        foreach (var tagIds in manualTagsByTrade.Values)
        {
            foreach (var tagId in tagIds.Distinct())
            {
                countByTagId[tagId] = countByTagId.GetValueOrDefault(tagId) + 1;
            }
        }

        // ToDictionary throws if knownTags holds two tags with the same Id.
        var tagsById = knownTags.ToDictionary(tag => tag.Id);

        foreach (var group in groups)
        {
            // Counted tag ids missing from knownTags, or belonging to a group not passed in,
            // produce no row. Rows are sorted by trade count, highest first, then by name ignoring
            // case. So names "b" and "A" with count 3, and "c" with count 1, order as A, b, c.
            var rows = countByTagId
                .Where(pair => tagsById.TryGetValue(pair.Key, out var tag) && tag.TagGroupId == group.Id)
                .Select(pair => new TagRemovalRowViewModel(
                    tagsById[pair.Key],
                    pair.Value,
                    tagsBeingAdded.Contains(pair.Key),
                    OnRowCheckedChanged))
                .OrderByDescending(row => row.TradeCount)
                .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Empty groups are skipped, so HasAnyTag is false when no counted tag matched a listed
            // group.
            if (rows.Count > 0)
            {
                Groups.Add(new TagRemovalGroupViewModel(group, rows));
            }
        }
    }

    /// <summary>
    /// Recomputed on every read. SelectedTagIds returns a new list each time, in group order and
    /// then row order.
    /// </summary>
    private IEnumerable<TagRemovalRowViewModel> AllRows => Groups.SelectMany(group => group.Rows);

    public bool HasAnyTag => Groups.Count > 0;

    public string DialogTitle => Strings.DialogTitleRemoveTags;

    public IReadOnlyList<int> SelectedTagIds =>
        AllRows.Where(row => row.IsChecked).Select(row => row.Id).ToList();

    public bool HasSelection => AllRows.Any(row => row.IsChecked);

    public bool IsConfirmed { get; private set; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Invoked by a row whenever its check state changes.
    /// </summary>
    private void OnRowCheckedChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Confirm stays disabled until at least one row is checked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Confirm()
    {
        IsConfirmed = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closing through Cancel leaves IsConfirmed false.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
