/*
 * Holds the export help dialog: an ordered collection with one entry per platform, the selected
 * entry, a title, a close label and a close command. Each entry carries a profile name, a title,
 * its steps and separate notes, all raising change notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// État de la boîte d'aide à l'export : un onglet par plateforme.
/// </summary>
public partial class ExportHelpDialogViewModel : ObservableObject
{
    public ExportHelpDialogViewModel()
    {
        CloseCommand = new RelayCommand(() => RaiseClosed());
    }

    /// <summary>Les onglets, dans cet ordre.</summary>
    public ObservableCollection<ExportHelp> Platforms { get; } = [];

    /// <summary>
    /// The generated Selected property is not tied to Platforms, so it can be null or hold an entry
    /// that is not in the collection.
    /// </summary>
    [ObservableProperty] private ExportHelp? selected;
    [ObservableProperty] private string title = "";
    [ObservableProperty] private string closeLabel = "";
    public IRelayCommand CloseCommand { get; }
}

/// <summary>Une plateforme sur laquelle expliquer l'export.</summary>
public partial class ExportHelp : ObservableObject
{
    [ObservableProperty] private string profileName = "";
    [ObservableProperty] private string title = "";
    /// <summary>
    /// Steps and notes are read-only lists, so only assigning a whole new list raises a change
    /// notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> steps = [];

    /// <summary>Précisions séparées des étapes.</summary>
    [ObservableProperty] private IReadOnlyList<string> notes = [];
}
