/*
 * Wraps a trade entry editor in a modal dialog with Save and Cancel. The save delegate returns an
 * error message or null. Null marks the trade as saved and asks the view to close. An error is
 * shown and the dialog stays open, so the user can correct it and try again.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Owns a modal TradeEntryDialog's lifetime: the same entry editing surface presented as a dialog.
/// </summary>
public sealed partial class TradeEntryDialogViewModel : ObservableObject
{
    private readonly Func<Task<string?>> _save;

    [ObservableProperty]
    private string? _errorMessage;

    public TradeEntryDialogViewModel(TradeEntryViewModel entry, Func<Task<string?>> save)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(save);
        Entry = entry;
        _save = save;
    }

    public TradeEntryViewModel Entry { get; }

    /// <summary>True when the trade was saved before the dialog closed; false on Cancel/dismiss.</summary>
    public bool IsSaved { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The previous error is cleared before the save is awaited, so an old message does not
        // stay visible on a retry.
        ErrorMessage = null;
        var error = await _save();
        if (error is not null)
        {
            ErrorMessage = error;
            return;
        }

        IsSaved = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closing leaves IsSaved false.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
