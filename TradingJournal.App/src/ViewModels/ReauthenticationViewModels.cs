/*
 * Holds the bindable state of two reauthentication wizard steps. The first is choosing a file and
 * an account, with error and duplicate flags. The second is confirming, with a summary, an
 * importing flag and a status message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>Étape fichier de l'assistant de reconnexion.</summary>
public partial class FileStepViewModel : ObservableObject
{
    [ObservableProperty] private string? filePath;
    /// <summary>
    /// NotifyPropertyChangedFor makes each FileError change also notify HasFileError, which is
    /// computed from it. Without it, bindings to HasFileError would not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFileError))]
    private string? fileError;
    [ObservableProperty] private bool isDuplicateFile;
    public IRelayCommand BrowseCommand { get; }
    public IRelayCommand ShowHelpCommand { get; }
    /// <summary>
    /// Null and empty both count as no error.
    /// </summary>
    public bool HasFileError => !string.IsNullOrEmpty(FileError);

    public IReadOnlyList<Account> Accounts => [];
    public Account? SelectedAccount { get; set; }
}

/// <summary>Étape de confirmation de l'assistant de reconnexion.</summary>
public partial class ConfirmStepViewModel : ObservableObject
{
    public string Summary { get; private set; } = "";
    [ObservableProperty] private bool isImporting;
    [ObservableProperty] private string? statusMessage;
}
