/*
 * Turns the imported trades into per-tag metric rows for one chosen tag group or for all groups,
 * and works out two combined figures: a summary over the union of checked rows and a confluence
 * row over trades carrying every picked tag. The constructor fixes the group order and selects the
 * synthetic All group. Refresh must then be called with trades, the trade-to-tag and
 * trade-to-currency maps and the active tags. It buckets trades by tag, then rebuilds the table
 * and the confluence picker. Row checkbox changes update the disabled-tag set, report it through
 * the callback and recompute the summary. Picker toggles recompute only the confluence row.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Analytics;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// ViewModel behind the Slices group-drilldown screen. A "tag group" here is a
/// dimension (Setup, Instrument, Killzone …); selecting one lists every one of its tags as a row with
/// that tag's aggregate metrics across the currently imported trades. The multi-select "include in
/// total" checkboxes recompute a combined summary row for whatever subset of tags is currently checked.
/// </summary>
public sealed partial class SlicesViewModel : ObservableObject
{
    /// <summary>
    /// Tag ids whose rows start unchecked in the summary. The set lives across Refresh and group
    /// switches, so a row keeps its unchecked state whenever it is rebuilt.
    /// </summary>
    private readonly HashSet<int> _disabledTagIds;
    /// <summary>
    /// Optional callback that receives the whole disabled set after every row toggle.
    /// </summary>
    private readonly Action<IReadOnlySet<int>>? _onDisabledTagIdsChanged;

    /// <summary>
    /// Snapshot from the last Refresh, with each trade's TagIds filled from the tag map. Until the
    /// first Refresh these are empty, so every rebuild yields no rows.
    /// </summary>
    private IReadOnlyList<Trade> _trades = Array.Empty<Trade>();
    private IReadOnlyDictionary<int, IReadOnlyList<int>> _tradeTagMap = new Dictionary<int, IReadOnlyList<int>>();
    private IReadOnlyDictionary<int, string> _tradeCurrencyMap = new Dictionary<int, string>();
    private IReadOnlyList<Tag> _activeTags = Array.Empty<Tag>();

    // Per-tag lookups used when ordering tags: each tag's trades and trade count (rebuilt on
    // every Refresh), and each group's position in the sort order (fixed at construction).
    private IReadOnlyDictionary<int, List<Trade>> _tradesByTagId = new Dictionary<int, List<Trade>>();
    private IReadOnlyDictionary<int, int> _tradeCountByTagId = new Dictionary<int, int>();
    private readonly Dictionary<int, int> _groupRankById = new();

    /// <summary>
    /// Ids ticked in the confluence picker. Refresh keeps this set and only prunes it, so a
    /// selection survives new data.
    /// </summary>
    private readonly HashSet<int> _selectedConfluenceTagIds = new();
    /// <summary>
    /// Id -1 marks the synthetic All option, and IsAllGroupSelected compares against it. It is
    /// never added to AvailableGroups, so it gets no rank and no confluence section.
    /// </summary>
    private readonly TagGroup _allGroup = new() { Id = -1, Code = "all", Name = Strings.SlicesGroupAll };

    public ObservableCollection<TagGroup> AvailableGroups { get; } = new();

    /// <summary>
    /// The group-selector's dropdown source: a synthetic "All" entry pinned to the front, followed
    /// by the real groups. Kept separate from <see cref="AvailableGroups"/> so adding the All
    /// entry here doesn't disturb the unrelated "does this group have tags?" filter on the
    /// Confluence group list.
    /// </summary>
    public ObservableCollection<TagGroup> GroupFilterOptions { get; } = new();
    public ObservableCollection<SliceRowViewModel> SliceRows { get; } = new();
    public ObservableCollection<ConfluenceTagGroupViewModel> ConfluenceGroups { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllGroupSelected))]
    private TagGroup? _selectedGroup;

    /// <summary>
    /// True whenever the synthetic "All groups" option is the selected one. In that case each
    /// row also carries the name of the group its tag belongs to.
    /// </summary>
    public bool IsAllGroupSelected => SelectedGroup?.Id == _allGroup.Id;

    /// <summary>
    /// Aggregate metrics across every tag row the user has checked. <c>null</c> when nothing is
    /// checked (the summary section is hidden in that case rather than rendered as an empty row).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCrossTagSummary))]
    private SliceRowViewModel? _crossTagSummary;

    /// <summary>
    /// True when no rows currently exist in the grid.
    /// </summary>
    public bool IsEmpty => SliceRows.Count == 0;

    public bool HasCrossTagSummary => CrossTagSummary is not null;

    /// <summary>
    /// Metrics for the set of trades carrying <em>every</em> selected tag — i.e. the confluence
    /// cluster itself. <c>null</c> when nothing is selected <em>or</em> the intersection is empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfluenceResult))]
    [NotifyPropertyChangedFor(nameof(ShowNoConfluenceMatchesHint))]
    private SliceRowViewModel? _confluenceResult;

    /// <summary>True when at least one tag is checked in the cross-setup panel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoConfluenceMatchesHint))]
    private bool _hasConfluenceSelection;

    public bool HasConfluenceResult => ConfluenceResult is not null;

    /// <summary>The "your selection matches no trades" hint — distinguishes an empty intersection
    /// from the normal idle state (nothing picked yet).</summary>
    public bool ShowNoConfluenceMatchesHint => HasConfluenceSelection && !HasConfluenceResult;

    public SlicesViewModel(
        IReadOnlyList<TagGroup> tagGroups,
        IReadOnlySet<int>? disabledTagIds = null,
        Action<IReadOnlySet<int>>? onDisabledTagIdsChanged = null)
    {
        ArgumentNullException.ThrowIfNull(tagGroups);

        // The incoming set is copied, so toggling rows never mutates the caller's set; a null
        // argument means every row starts checked.
        _disabledTagIds = disabledTagIds is null ? new HashSet<int>() : new HashSet<int>(disabledTagIds);
        _onDisabledTagIdsChanged = onDisabledTagIdsChanged;

        GroupFilterOptions.Add(_allGroup);

        // The rank recorded is the group's position after sorting by SortOrder and then Id. For
        // example, groups with SortOrder 2, 1 and 1 (ids 7, 9, 4) rank as id 4 → 0, id 9 → 1, id 7
        // → 2.
        foreach (var group in tagGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Id))
        {
            _groupRankById[group.Id] = AvailableGroups.Count;
            AvailableGroups.Add(group);
            GroupFilterOptions.Add(group);
        }

        // Setting the property runs OnSelectedGroupChanged and therefore Rebuild, which finds no
        // trades yet and leaves the grid empty.
        SelectedGroup = _allGroup;
    }

    public void Refresh(
        IReadOnlyList<Trade> trades,
        IReadOnlyDictionary<int, IReadOnlyList<int>> tradeTagMap,
        IReadOnlyDictionary<int, string> tradeCurrencyMap,
        IReadOnlyList<Tag> activeTags)
    {
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(tradeTagMap);
        ArgumentNullException.ThrowIfNull(tradeCurrencyMap);
        ArgumentNullException.ThrowIfNull(activeTags);

        // Trades missing from the tag map get an empty tag list, so confluence matching sees them
        // as untagged rather than failing.
        _trades = trades.Select(trade => trade with { TagIds = tradeTagMap.TryGetValue(trade.Id, out var tagIds) ? tagIds : Array.Empty<int>() }).ToList();
        _tradeTagMap = tradeTagMap;
        _tradeCurrencyMap = tradeCurrencyMap;
        _activeTags = activeTags;

        var byTagId = new Dictionary<int, List<Trade>>();
        foreach (var trade in _trades)
        {
            // A trade without an entry in the tag map belongs to no bucket and never appears in
            // any row.
            if (!_tradeTagMap.TryGetValue(trade.Id, out var tagIds)) continue;
            foreach (var tagId in tagIds)
            {
                if (!byTagId.TryGetValue(tagId, out var bucket))
                {
                    byTagId[tagId] = bucket = new List<Trade>();
                }
                bucket.Add(trade);
            }
        }
        _tradesByTagId = byTagId;
        // These counts drive the most-used-first step of InSliceOrder. They are computed before
        // Rebuild and RebuildConfluence because both sort by them.
        _tradeCountByTagId = byTagId.ToDictionary(pair => pair.Key, pair => TradeMetrics.Calculate(pair.Value).TradeCount);

        Rebuild();
        RebuildConfluence();
    }

    /// <summary>
    /// Keyed on the <c>partial void On&lt;PropertyName&gt;Changed</c> hook the source generator emits
    /// for every <see cref="ObservableProperty"/>: the rows are rebuilt whenever the group changes.
    /// </summary>
    partial void OnSelectedGroupChanged(TagGroup? value) => Rebuild();

    private void Rebuild()
    {
        SliceRows.Clear();
        if (SelectedGroup is null)
        {
            // IsEmpty is computed from the collection and has no generated notification, so it is
            // raised by hand on both paths.
            OnPropertyChanged(nameof(IsEmpty));
            RecomputeCrossTagSummary();
            return;
        }

        // The table and the confluence picker share the same ordering.
        var groupTags = IsAllGroupSelected
            ? InSliceOrder(_activeTags)
            : InSliceOrder(_activeTags.Where(t => t.TagGroupId == SelectedGroup.Id));

        foreach (var tag in groupTags)
        {
            // Active tags with no trades produce no row at all.
            if (!_tradesByTagId.TryGetValue(tag.Id, out var tagTrades)) continue;
            // The group name is only shown in the cross-group view.
            var groupName = IsAllGroupSelected ? GroupNameFor(tag.TagGroupId) : null;
            if (BuildRow(tag.Name, tagTrades, groupName, tag.Id) is { } row)
            {
                SliceRows.Add(row);
            }
        }

        OnPropertyChanged(nameof(IsEmpty));
        RecomputeCrossTagSummary();
    }

    private void RecomputeCrossTagSummary()
    {
        // A trade carrying two checked tags is counted once. For example, tag A with trades {1,2}
        // and tag B with trades {2,3} give a summary over three trades, not four.
        var includedTrades = SliceRows
            .Where(r => r.IsIncludedInSummary)
            .SelectMany(r => r.Trades)
            .DistinctBy(t => t.Id)
            .ToList();

        CrossTagSummary = includedTrades.Count == 0
            ? null
            : BuildRow(Strings.LabelSliceSummaryTotal, includedTrades);
    }

    /// <summary>
    /// Repopulates the cross-setup panel's tag picker from the latest
    /// tag set / disabled flags. The user's check-state is preserved across Refresh calls so
    /// editing a tag elsewhere doesn't reset their in-progress confluence hunt.
    /// </summary>
    private void RebuildConfluence()
    {
        // Drops picks for tags that are no longer active, so a deleted or deactivated tag cannot
        // silently narrow the intersection.
        var activeIds = _activeTags.Select(t => t.Id).ToHashSet();
        _selectedConfluenceTagIds.RemoveWhere(id => !activeIds.Contains(id));

        ConfluenceGroups.Clear();
        foreach (var group in AvailableGroups)
        {
            // "In slice order", not entity order: the same ranking the Slicing table uses, so
            // the checkbox panel and the table it feeds back agree on which tag leads.
            var options = InSliceOrder(_activeTags.Where(t => t.TagGroupId == group.Id))
                .Select(tag => new ConfluenceTagOptionViewModel(
                    tag,
                    _selectedConfluenceTagIds.Contains(tag.Id),
                    OnConfluenceTagToggled))
                .ToList();
            // Groups with no active tags get no section in the picker.
            if (options.Count > 0)
            {
                ConfluenceGroups.Add(new ConfluenceTagGroupViewModel(group, options));
            }
        }

        RecomputeConfluenceResult();
    }

    private void OnConfluenceTagToggled(int tagId, bool isSelected)
    {
        if (isSelected) _selectedConfluenceTagIds.Add(tagId);
        else _selectedConfluenceTagIds.Remove(tagId);

        RecomputeConfluenceResult();
    }

    private void RecomputeConfluenceResult()
    {
        // This is set before the result so both notifications reach ShowNoConfluenceMatchesHint. A
        // non-empty selection with a null result shows the no-matches hint.
        HasConfluenceSelection = _selectedConfluenceTagIds.Count > 0;
        if (!HasConfluenceSelection)
        {
            ConfluenceResult = null;
            return;
        }

        // The row is labelled with the selected tag names joined by " + ", in slice order so the
        // cluster reads the same way as the table it came from.
        var comboLabel = string.Join(" + ", InSliceOrder(_activeTags.Where(t => _selectedConfluenceTagIds.Contains(t.Id))).Select(t => t.Name));

        // Passes the live selection set, so the trades must carry every selected id.
        var intersection = TradeSlicer.WithAllTags(_trades, _selectedConfluenceTagIds, null);

        // BuildRow returns null when the metrics count zero trades, which is how an empty
        // intersection becomes a null result. Without a tag id, the row has no include toggle.
        ConfluenceResult = BuildRow(comboLabel, intersection.ToList(), null);
    }

    /// <summary>
    /// "Tags in slice order": by their group's rank, then group id, then most-used tags first,
    /// then by tag id.
    /// </summary>
    private IOrderedEnumerable<Tag> InSliceOrder(IEnumerable<Tag> tags) =>
        tags.OrderBy(t => _groupRankById.TryGetValue(t.TagGroupId, out var rank) ? rank : int.MaxValue)
            .ThenBy(t => t.TagGroupId)
            .ThenByDescending(t => _tradeCountByTagId.GetValueOrDefault(t.Id))
            .ThenBy(t => t.Id);

    /// <summary>
    /// A tag whose group is not among the known groups shows an empty group name.
    /// </summary>
    private string GroupNameFor(int tagGroupId) => AvailableGroups.FirstOrDefault(g => g.Id == tagGroupId)?.Name ?? string.Empty;

    /// <summary>
    /// Only rows built with a tag id are wired to this handler, so the summary and confluence rows
    /// never touch the disabled set.
    /// </summary>
    private void OnRowIncludedChanged(int tagId, bool isIncluded)
    {
        if (isIncluded)
        {
            _disabledTagIds.Remove(tagId);
        }
        else
        {
            _disabledTagIds.Add(tagId);
        }

        _onDisabledTagIdsChanged?.Invoke(_disabledTagIds);
        RecomputeCrossTagSummary();
    }

    /// <summary>
    /// Returns null rather than an empty row when the metrics report no trades. Callers use that to
    /// skip rows or to clear the summary and confluence results.
    /// </summary>
    private SliceRowViewModel? BuildRow(string tagName, List<Trade> trades, string? groupName = null, int? tagId = null)
    {
        var metrics = TradeMetrics.Calculate(trades);
        if (metrics.TradeCount == 0) return null;

        // A rate of 0.5 renders as "50.00%". Invariant culture keeps the decimal point fixed
        // regardless of the user's locale.
        var winRateText = metrics.WinRate.HasValue
            ? (metrics.WinRate.Value * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%"
            : Strings.NotAvailable;

        // Currency and average R look only at trades with a realized P&L. Trades without one still
        // count toward the metrics from TradeMetrics.
        var tradesWithCurrency = trades.Where(t => t.RealizedPnl is not null).ToList();
        // Currencies compare case-insensitively, so "usd" and "USD" count as one currency. Trades
        // missing from the currency map add nothing.
        var distinctCurrencies = tradesWithCurrency
            .Select(t => _tradeCurrencyMap.TryGetValue(t.Id, out var c) ? c : null)
            .Where(c => c is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        string netPnlText;
        // Net P&L across more than one currency is replaced by a label instead of a summed amount.
        // With one currency the code is appended, and with none the bare amount is shown.
        if (distinctCurrencies.Count > 1)
        {
            netPnlText = Strings.SlicesMixedCurrencies;
        }
        else if (distinctCurrencies.Count == 1)
        {
            netPnlText = $"{MinorUnits.Format(metrics.NetPnlMinor)} {distinctCurrencies[0]}";
        }
        else
        {
            netPnlText = MinorUnits.Format(metrics.NetPnlMinor);
        }

        var rMultiples = tradesWithCurrency.Where(t => t.RMultiple is not null).Select(t => t.RMultiple!.Value).ToList();
        // A plain mean of the R values: 1.5 and -0.5 give 0.5, shown as "0.50R".
        var avgRText = rMultiples.Count == 0
            ? null
            : (rMultiples.Sum() / rMultiples.Count).ToString("0.00", CultureInfo.InvariantCulture);
        // A small negative mean such as -0.001 formats as "-0.00", so it is shown as "0.00R"
        // instead.
        var avgRMultipleText = avgRText is null
            ? Strings.NotAvailable
            : (avgRText == "-0.00" ? "0.00" : avgRText) + "R";

        // Rows without a tag id are always included and have no callback, so their checkbox
        // changes nothing.
        return new SliceRowViewModel(
            isIncludedInSummary: !tagId.HasValue || !_disabledTagIds.Contains(tagId.Value),
            onIncludedInSummaryChanged: tagId is null ? null : OnRowIncludedChanged)
        {
            TagName = tagName,
            TradeCount = metrics.TradeCount,
            WinRate = winRateText,
            NetPnl = netPnlText,
            AvgRMultiple = avgRMultipleText,
            GroupName = groupName,
            TagId = tagId,
            Trades = trades,
        };
    }
}
