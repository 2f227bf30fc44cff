/*
 * Collects everything the trade details panel shows for one trade. Each section has a Has flag
 * that the view can use to hide empty sections. All inputs are required, and only the strategy
 * name may be null, which is replaced by a localized placeholder.
 */
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Read-only context for the trade that has screenshots open.
/// </summary>
public sealed class TradeDetailsViewModel
{
    public TradeDetailsViewModel(
        TradeScreenshotsViewModel screenshots,
        string? strategyName,
        IReadOnlyList<ChecklistItemViewModel> checklistItems,
        IReadOnlyList<TradeDetailsTagGroup> tagGroups,
        string? notes,
        TradeViolationsViewModel violations,
        TradeAutoTagsViewModel autoTags)
    {
        ArgumentNullException.ThrowIfNull(screenshots);
        ArgumentNullException.ThrowIfNull(checklistItems);
        ArgumentNullException.ThrowIfNull(tagGroups);
        // Notes cannot be null. A blank value is still allowed and shows up as HasNotes being
        // false.
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(autoTags);

        Screenshots = screenshots;
        // This flag is taken from the raw argument before the placeholder replaces a null name, so
        // the view can tell a real strategy from the fallback text. An empty string still counts
        // as a strategy.
        HasStrategy = strategyName is not null;
        StrategyName = strategyName ?? Strings.LabelStrategyNotSelected;
        ChecklistItems = checklistItems;
        TagGroups = tagGroups;
        Notes = notes;
        Violations = violations;
        AutoTags = autoTags;
    }

    public TradeScreenshotsViewModel Screenshots { get; }
    public string StrategyName { get; }
    public bool HasStrategy { get; }
    public IReadOnlyList<ChecklistItemViewModel> ChecklistItems { get; }
    /// <summary>
    /// These counts are read from the lists on every access, and the lists are fixed when the
    /// object is built.
    /// </summary>
    public bool HasChecklist => ChecklistItems.Count > 0;
    public IReadOnlyList<TradeDetailsTagGroup> TagGroups { get; }
    public bool HasTags => TagGroups.Count > 0;
    public string Notes { get; }
    /// <summary>
    /// Notes made only of whitespace count as no notes.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    public TradeViolationsViewModel Violations { get; }
    public TradeAutoTagsViewModel AutoTags { get; }
}
