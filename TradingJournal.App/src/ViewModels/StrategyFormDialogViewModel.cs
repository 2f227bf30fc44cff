/*
 * Collects a strategy name and optional description for creating or renaming a strategy, and
 * checks the name before the dialog may close. Save trims the name and sets FormError if the name
 * is blank or already taken. Otherwise it sets IsConfirmed and raises CloseRequested. Cancel
 * raises the same event without confirming, so after closing the caller reads IsConfirmed and then
 * ResultName and ResultDescription. Any edit to the name clears the error message.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Licensing;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// ViewModel for the new/edit strategy dialog.
/// </summary>
public sealed partial class StrategyFormDialogViewModel : ObservableObject
{
    /// <summary>
    /// Each taken name maps to whether that strategy is archived, which decides which rejection
    /// message Save shows.
    /// </summary>
    private readonly IReadOnlyDictionary<string, bool> _takenNames;

    /// <param name="takenNames">Already-used strategy name → archived flag (OrdinalIgnoreCase).</param>
    public StrategyFormDialogViewModel(
        IReadOnlyDictionary<string, bool> takenNames, string? name = null, string? description = null)
    {
        ArgumentNullException.ThrowIfNull(takenNames);
        // The copy forces case-insensitive lookup whatever comparer the caller used, so "Scalp"
        // blocks "scalp". Keys that differ only by case make this copy throw.
        _takenNames = new Dictionary<string, bool>(takenNames, StringComparer.OrdinalIgnoreCase);
        // Only a null name means create mode; an empty string still opens the dialog in edit mode.
        IsNew = name is null;
        _name = name ?? string.Empty;
        _description = description ?? string.Empty;
    }

    public bool IsNew { get; }
    /// <summary>Edit entitlement captured when the dialog was built.</summary>
    public OpenEditPermit? Permit { get; init; }

    public string DialogTitle => IsNew ? Strings.DialogTitleNewStrategy : Strings.DialogTitleEditStrategy;

    public string SaveLabel => IsNew ? Strings.ActionCreate : Strings.ActionSaveStrategy;

    /// <summary>Whether the dialog was confirmed (not cancelled/closed).</summary>
    public bool IsConfirmed { get; private set; }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private string? _formError;

    /// <summary>Trimmed name.</summary>
    public string ResultName => Name.Trim();

    /// <summary>Trimmed description; null when blank.</summary>
    public string? ResultDescription
        => string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Save()
    {
        // Trimming first means "  " counts as blank and " Breakout " is checked as "Breakout".
        var name = Name.Trim();
        if (name.Length == 0)
        {
            FormError = Strings.ValidationStrategyNameRequired;
            return;
        }

        // Reject a name matching ANY existing strategy, archived included.
        if (_takenNames.TryGetValue(name, out var isArchived))
        {
            // The formatted message includes the trimmed name.
            FormError = Strings.Format(
                isArchived ? Strings.ValidationStrategyNameTakenArchived : Strings.ValidationStrategyNameTaken,
                name);
            return;
        }

        // IsConfirmed is set before the event, so a handler that closes the dialog already sees
        // the confirmed state.
        IsConfirmed = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Clears a stale validation message once the user edits the field.</summary>
    partial void OnNameChanged(string value)
        => FormError = null;
}
