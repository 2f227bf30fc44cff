/*
 * One copy of protected licence data: a registry value (RegistryStore) or a file (FileStore). The
 * file copies live in the user's roaming data folder, apart from the journal's own folder.
 */
namespace TradingJournal.App.Licensing;

/// <summary>A place that keeps one opaque byte array.</summary>
internal interface IProtectedStore
{
    /// <summary>The stored bytes, or null when missing or unreadable.</summary>
    byte[]? Read();

    /// <summary>Whether the bytes were stored.</summary>
    bool Write(byte[] content);
}

/// <summary>The file leg of the twin: one file, replaced whole on every write.</summary>
internal sealed class FileStore : IProtectedStore
{
    private readonly string _path;

    public FileStore(string path) => _path = path;

    /// <summary>The user's licensing data folder.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Selbeno",
        "Proof");

    /// <summary>A file of that name in <see cref="DefaultDirectory"/>.</summary>
    public static string PathFor(string fileName) => Path.Combine(DefaultDirectory, fileName);

    public byte[]? Read()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public bool Write(byte[] content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the target and moved over it, so a reader never meets half a file.
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, content);
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
