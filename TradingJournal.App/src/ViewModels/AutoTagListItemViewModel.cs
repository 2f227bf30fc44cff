/*
 * Shows one auto-tag detection result as a read-only card with a Dismiss command. Its display
 * strings are computed once in the constructor. Dismissing writes through the repository and then
 * calls back so the owner can drop the card.
 */
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Tagging;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// ViewModel for one active auto-tag detection result, with a simple Dismiss
/// button.
/// </summary>
public sealed partial class AutoTagListItemViewModel
{
    private readonly AutoTagResultRepository _results;
    private readonly Action _onDismissed;
    private readonly Func<bool> _canWrite;

    /// <param name="result">The active detection result to display.</param>
    /// <param name="results">Repository used to dismiss the result.</param>
    /// <param name="onDismissed">
    /// Invoked after a successful Dismiss so the owning ViewModel can drop this
    /// card from its collection.
    /// </param>
    public AutoTagListItemViewModel(AutoTagResult result, AutoTagResultRepository results, Action onDismissed,
        Func<int, string, string>? displayName = null, Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(onDismissed);
        _results = results;
        _onDismissed = onDismissed;
        // Without a canWrite delegate, dismissing is always allowed.
        _canWrite = canWrite ?? (() => true);

        Id = result.Id;
        // Caller-supplied display name when available; the stored snapshot is the fallback.
        RuleName = displayName?.Invoke(result.TagRuleId, result.RuleName) ?? result.RuleName;
        // Converted to local time and formatted with the invariant culture, so the text does not
        // change with the user's regional settings.
        DetectedAt = result.DetectedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        DetailSummary = TagRuleResultDetailFormatter.Format(result.Detail);
    }

    public int Id { get; }

    public string RuleName { get; }

    /// <summary>Local-time detection timestamp, formatted for display.</summary>
    public string DetectedAt { get; }

    /// <summary>
    /// Short, human-readable evidence summary ("what triggered it") - see
    /// <see cref="TagRuleResultDetailFormatter.Format"/>.
    /// </summary>
    public string DetailSummary { get; }

    /// <summary>Dismisses this result and asks the owner to remove the card.</summary>
    [RelayCommand]
    private void Dismiss()
    {
        // When writes are not allowed, the command does nothing and the card stays.
        if (!_canWrite())
            return;
        // The owner is notified only after Dismiss returns; if Dismiss throws, the card stays in
        // its collection.
        _results.Dismiss(Id);
        _onDismissed();
    }
}
