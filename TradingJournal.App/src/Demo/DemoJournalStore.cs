/*
 * Keeps the DemoJournalRecord as a small JSON file beside the default journal under the local
 * application data folder, where the generated demo journal itself is written too. Load reads a
 * missing or unreadable file as no record.
 */
using System.Text.Json;
using TradingJournal.Data;

namespace TradingJournal.App.Demo;

/// <summary>Where the demo journal and its record are kept.</summary>
public sealed class DemoJournalStore
{
    public const string RecordFileName = "demo-journal.json";
    public const string JournalFileName = "demo-journal.db";

    private readonly string _recordPath;

    public DemoJournalStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _recordPath = Path.Combine(Path.GetFullPath(directory), RecordFileName);
        JournalPath = Path.Combine(Path.GetFullPath(directory), JournalFileName);
    }

    /// <summary>The store of the current user, beside the default journal.</summary>
    public static DemoJournalStore Default() => new(DbPathResolver.DefaultDirectory);

    /// <summary>Where a newly generated demo journal is written.</summary>
    public string JournalPath { get; }

    /// <summary>The stored record, or null when none was saved or it cannot be read.</summary>
    public DemoJournalRecord? Load()
    {
        if (!File.Exists(_recordPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<DemoJournalRecord>(File.ReadAllText(_recordPath));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(DemoJournalRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
        File.WriteAllText(_recordPath, JsonSerializer.Serialize(record));
    }
}
