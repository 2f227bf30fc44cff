using CommunityToolkit.Mvvm.ComponentModel;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Una riga del wizard di mapping: un campo canonico (<see cref="Label"/>) con il menu
/// a tendina delle intestazioni rilevate nel .csv. Il valore scelto viene poi
/// mappato 1:1 nell'<see cref="CsvColumnMapping"/> del connettore (GenericCsvImportSource).
/// </summary>
public sealed partial class ColumnMappingRowViewModel : ObservableObject
{
    /// <summary>
    /// Chiave canonica del campo (es. "Direction"),
    /// usata per popolare il mapping alla conferma. Attributo C# (non stringa UI),
    /// quindi esente da i18n: NON va localizzata.
    /// </summary>
    public string FieldKey { get; init; } = string.Empty;

    /// <summary>
    /// Etichetta UI del campo, gia' localizzata (da <c>Strings</c>). Si setta
    /// all'istanziazione del VM: il wizard e' modale, quindi basta che venga costruita
    /// nella lingua corrente dell'utente.
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>True per i campi obbligatori: l'apply del wizard e' bloccato finche'
    /// non hanno una intestazione selezionata.</summary>
    public bool IsRequired { get; init; }

    /// <summary>Opzioni XAML-binded sulla ComboBox: "(nessuna)" + intestazioni del .csv.</summary>
    public IReadOnlyList<string> AvailableOptions { get; set; } = Array.Empty<string>();

    /// <summary>Intestazione selezionata per questo campo (null = "(nessuna)").</summary>
    [ObservableProperty]
    private string? _selectedHeader;
}
