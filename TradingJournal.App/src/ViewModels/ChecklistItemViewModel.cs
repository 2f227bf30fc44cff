/*
 * Read-only snapshot of a ChecklistItem for use while a checklist is run, where only IsChecked can
 * change and raise notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Un item visto durante l'esecuzione della checklist.
/// La checkbox e' l'unica parte mutabile: il testo e' uno snapshot.
/// </summary>
public sealed partial class ChecklistItemViewModel : ObservableObject
{
    public ChecklistItemViewModel(ChecklistItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Id = item.Id;
        Text = item.Text;
        IsRequired = item.IsRequired;
    }

    public int Id { get; }
    public string Text { get; }
    public bool IsRequired { get; }

    /// <summary>Testo per la UI: asterisco accanto ai required.</summary>
    public string DisplayText => IsRequired ? $"* {Text}" : Text;

    /// <summary>
    /// Starts false, so every newly built item begins unticked.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}
