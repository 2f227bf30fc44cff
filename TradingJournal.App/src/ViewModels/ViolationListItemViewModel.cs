/*
 * Shows one active rule violation as a read-only card with a Dismiss command, the twin of
 * AutoTagListItemViewModel. Its display strings are computed once in the constructor. Dismissing
 * writes through the repository and then calls back so the owner can drop the card.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Discipline;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.ViewModels;

/// <summary>ViewModel for one active rule violation, with a Dismiss button.</summary>
public sealed partial class ViolationListItemViewModel
{
    private readonly RuleViolationRepository _violations;
    private readonly Action _onDismissed;
    private readonly Func<bool> _canWrite;

    public ViolationListItemViewModel(RuleViolation violation, RuleViolationRepository violations, Action onDismissed,
        Func<bool>? canWrite = null)
    {
        ArgumentNullException.ThrowIfNull(violation);
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(onDismissed);
        _violations = violations;
        _onDismissed = onDismissed;
        // Without a canWrite delegate, dismissing is always allowed.
        _canWrite = canWrite ?? (() => true);

        Id = violation.Id;
        RuleName = violation.RuleName;
        Severity = violation.Severity;
        // Same display form as the auto-tag cards and the dismissed-violation rows.
        DetectedAt = violation.DetectedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        DetailSummary = ViolationDetailFormatter.Format(violation.Detail);
    }

    public int Id { get; }

    public string RuleName { get; }

    public string Severity { get; }

    public bool IsWarning => Severity == "warning";

    public bool IsCritical => Severity == "critical";

    /// <summary>Local-time detection timestamp, formatted for display.</summary>
    public string DetectedAt { get; }

    /// <summary>What triggered the violation (<see cref="ViolationDetailFormatter.Format"/>).</summary>
    public string DetailSummary { get; }

    /// <summary>Dismisses this violation and asks the owner to remove the card.</summary>
    [RelayCommand]
    private void Dismiss()
    {
        // When writes are not allowed, the command does nothing and the card stays.
        if (!_canWrite())
            return;
        _violations.Dismiss(Id);
        _onDismissed();
    }
}
