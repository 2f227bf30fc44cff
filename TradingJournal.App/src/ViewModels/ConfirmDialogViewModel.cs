/*
 * Holds the caller's texts for a confirm overlay and reports the user's choice. Both buttons raise
 * CloseRequested, so whoever closes the overlay must read IsConfirmed to learn which one was
 * pressed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// ViewModel del dialog di conferma generico. Mostrato come finestra modale
/// sopra <c>MainWindow</c> (vedi <c>ConfirmDialog</c>) per le
/// conferme distruttive dell'app (delete trade/strategy/checklist, batch,
/// archivio/restore).
///
/// I testi arrivano gia' risolti dal caller (es. da <c>Strings.*</c>),
/// il dialog non conosce il dominio.
///
/// Lifecycle: l'utente clicca "Conferma"/"Annulla" -> <see cref="IsConfirmed"/>
/// e' settata e <see cref="CloseRequested"/> scatena la chiusura.
/// </summary>
public sealed partial class ConfirmDialogViewModel : ObservableObject
{
    public ConfirmDialogViewModel(string title, string message, string confirmLabel)
    {
        // Rejects whitespace and empty strings as well as null, so the dialog never shows a blank
        // title, message or button.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(confirmLabel);

        Title = title;
        Message = message;
        ConfirmLabel = confirmLabel;
    }

    /// <summary>Titolo mostrato nel dialog (risolto dal caller, es. delete.trade.title).</summary>
    public string Title { get; }

    /// <summary>Messaggio di conferma mostrato nel body (risolto dal caller).</summary>
    public string Message { get; }

    /// <summary>Etichetta bottone conferma (risolto dal caller, es. button.delete).</summary>
    public string ConfirmLabel { get; }

    /// <summary>True se l'utente ha cliccato "Conferma".</summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>Scatena la chiusura dell'overlay (su Conferma e su Annulla).</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Confirm()
    {
        // Set before the event so CloseRequested handlers already read true.
        IsConfirmed = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
