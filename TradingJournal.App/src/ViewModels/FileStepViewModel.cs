/*
 * Loads a chosen CSV for preview and flags whether the same file content was already imported into
 * the selected account. LoadFile sniffs the delimiter, reads the header plus at most ten rows with
 * it, then hashes the whole file with SHA-256 into _fileHash. RefreshDuplicateFlag checks that
 * hash against the batch repository for the current account, and runs both after a load and on
 * every account change, so the flag follows either input. Any failure empties the preview, drops
 * the hash and sets FileError, which keeps CanProceed false.
 */
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Data.Repositories;
using TradingJournal.Import;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// O passo "Arquivo" do assistente: escolha do arquivo, da conta de destino e pré-visualização das
/// primeiras linhas. Ler o cabeçalho só pré-visualiza — o import ainda não gravou nada.
/// </summary>
public sealed partial class FileStepViewModel : ObservableObject
{
    private readonly ImportBatchRepository _batches;

    // O hash do arquivo escolhido. Como a conta de destino também decide se o lote conta como
    // duplicado, vale guardar o hash em vez de recalculá-lo a cada troca de conta.
    private string? _fileHash;

    /// <summary>Abre o seletor de arquivos nativo; a view fica dona do diálogo.</summary>
    public event EventHandler? BrowseFileRequested;

    /// <summary>Pede que a ajuda deste passo seja mostrada.</summary>
    public event EventHandler? HelpRequested;

    public FileStepViewModel(
        IReadOnlyList<Account> accounts,
        ImportBatchRepository batches,
        int initialAccountId)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(batches);
        // _batches must be assigned before SelectedAccount, because setting the account runs
        // OnSelectedAccountChanged and that calls RefreshDuplicateFlag. With no file loaded yet,
        // _fileHash is null, so the flag just stays false. An empty accounts list leaves
        // SelectedAccount null.
        _batches = batches;
        Accounts = accounts;

        // Sem a conta pedida, a primeira da lista é a escolha padrão.
        SelectedAccount = accounts.FirstOrDefault(account => account.Id == initialAccountId)
                          ?? accounts.FirstOrDefault();
    }

    public IReadOnlyList<Account> Accounts { get; }

    /// <summary>Nomes das colunas do arquivo escolhido — vão para o seletor de formato do mapeamento.</summary>
    public IReadOnlyList<string> CsvHeaders { get; private set; } = [];

    /// <summary>O delimitador que o arquivo realmente usa (indicado pelo sniffer e usado na pré-visualização).</summary>
    public char DetectedDelimiter { get; private set; } = ',';

    /// <summary>O arquivo que o usuário apontou.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFileSelected), nameof(CanProceed))]
    private string _filePath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceed))]
    private Account? _selectedAccount;

    /// <summary>As primeiras linhas do arquivo, sem aplicar skin — só para mostrar o que foi escolhido.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _previewColumns = Array.Empty<string>();

    [ObservableProperty]
    private IReadOnlyList<string[]> _previewRows = Array.Empty<string[]>();

    /// <summary>O mesmo arquivo já entrou nesta conta antes — o import vai pular tudo como duplicata.</summary>
    [ObservableProperty]
    private bool _isDuplicateFile;

    /// <summary>Arquivo inacessível ou ilegível, com a mensagem pronta para a interface.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFileError), nameof(CanProceed))]
    private string? _fileError;

    public bool HasFileError => !string.IsNullOrEmpty(FileError);

    public bool IsFileSelected => !string.IsNullOrEmpty(FilePath);

    /// <summary>Só dá para avançar com um arquivo legível e uma conta escolhida.</summary>
    public bool CanProceed => IsFileSelected && SelectedAccount is not null && !HasFileError;

    [RelayCommand]
    private void Browse() => BrowseFileRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ShowHelp() => HelpRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Escolhe o arquivo e mostra as primeiras linhas dele, sem aplicar skin.</summary>
    public void LoadFile(string path)
    {
        // FilePath is left as it was, so IsFileSelected stays true after a failure, but
        // HasFileError still blocks CanProceed.
        void Clear(string message)
        {
            CsvHeaders = Array.Empty<string>();
            PreviewColumns = Array.Empty<string>();
            PreviewRows = Array.Empty<string[]>();
            _fileHash = null;
            IsDuplicateFile = false;
            FileError = message;
        }

        // The path is set before the try so a failed file is still shown. The error is cleared so
        // a message from an earlier file doesn't linger after a good load.
        FilePath = path;
        FileError = null;
        try
        {
            // Sniffer: detecta o delimitador do arquivo; a pré-visualização (e o import) usam esse delimitador.
            DetectedDelimiter = CsvReader.DetectDelimiter(path, new CsvReaderOptions { HasHeader = false, SkipRows = 0 });

            // HasHeader = true turns the first line into the column names, and 10 caps the preview
            // rows.
            var result = CsvReader.ReadPreview(path, new CsvReaderOptions { Delimiter = DetectedDelimiter, HasHeader = true, SkipRows = 0 }, 10);
            CsvHeaders = result.Headers;
            PreviewColumns = result.Headers;
            PreviewRows = result.Rows;

            // The hash is only taken after the preview succeeds, so a file that can't be parsed
            // never gets a hash or a duplicate check.
            using var algorithm = SHA256.Create();
            // FileShare total: o arquivo pode estar aberto no Excel e o hash ainda tem que sair.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The 32-byte digest becomes 64 lowercase hex characters, and that is the form passed
            // to FileHashExists.
            _fileHash = Convert.ToHexString(algorithm.ComputeHash(stream)).ToLowerInvariant();
            RefreshDuplicateFlag();
        }
        catch (IOException)
        {
            // A lock or a missing permission both surface as the same "file in use" message.
            Clear(Strings.ErrorFileInUse);
        }
        catch (UnauthorizedAccessException)
        {
            Clear(Strings.ErrorFileInUse);
        }
        catch (Exception exception)
        {
            // Any other failure embeds the exception's own message in the unreadable-file text.
            Clear(Strings.Format(Strings.ErrorFileUnreadable, exception.Message));
        }
    }

    partial void OnSelectedAccountChanged(Account? value) => RefreshDuplicateFlag();

    /// <summary>
    /// This is false whenever there is no hash or no account; otherwise it queries the repository
    /// on each call.
    /// </summary>
    private void RefreshDuplicateFlag()
        => IsDuplicateFile = _fileHash is not null
                             && SelectedAccount is not null
                             && _batches.FileHashExists(SelectedAccount.Id, _fileHash);
}
