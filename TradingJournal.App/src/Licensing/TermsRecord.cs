/*
 * Records which Terms text the buyer accepted, in a registry string and a JSON file. Load reads
 * both copies, swallowing access failures, and hands the raw text to Merge, which parses each copy
 * independently.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;

namespace TradingJournal.App.Licensing;

// Proof that the buyer accepted a named Terms text. Either copy is apt by itself, so Load chooses the one accepted later and falls back to the other. The text accepted is never persisted, only named here through its agreement revision, language and file.
public sealed partial record TermsRecord(string AgreementVersion, string Language, DateTimeOffset AcceptedAt, string TextFile)
{

    public const string ValueName = "Terms";

    public const string FileName = "terms.json";

    public const string TextFolder = "Terms";

    /// <summary>
    /// Prefers an .html file with the same base name over the named file itself. For example, a
    /// TextFile of "terms.txt" resolves to "terms.html" when that exists beside the program.
    /// </summary>
    public string? TextPath
    {
        get
        {
            var source = Path.Combine(AppContext.BaseDirectory, TextFolder, TextFile);
            var html = Path.ChangeExtension(source, ".html");
            return File.Exists(html) ? html : File.Exists(source) ? source : null;
        }
    }

    public static TermsRecord? Load()
    {
        string? fromRegistry = null; string? fromFile = null;
        // A registry value of a kind other than string is treated as absent.
        try { using var key = Registry.CurrentUser.OpenSubKey(RegistryStore.DefaultKeyPath); fromRegistry = key?.GetValue(ValueName) as string; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        try { var path = FileStore.PathFor(FileName); if (File.Exists(path)) { fromFile = File.ReadAllText(path); } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // With both copies unreadable, both inputs are null and Merge returns null.
        return Merge(fromRegistry, fromFile);
    }

    // Either copy alone is apt; where both are present the later acceptance wins, the registry copy on a tie.
    public static TermsRecord? Merge(string? fromRegistry, string? fromFile)
    {
        var registry = Parse(fromRegistry);
        var file = Parse(fromFile);
        if (registry is null) { return file; }
        if (file is null) { return registry; }
        // The comparison is strict, so equal AcceptedAt times keep the registry copy.
        return file.AcceptedAt > registry.AcceptedAt ? file : registry;
    }
}
