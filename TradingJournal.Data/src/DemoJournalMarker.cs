/*
 * Marks a journal as generated demo data by storing one setting whose value joins a format
 * version, the UTC generation time and a language code with a separator. IsPresent accepts the
 * stamp only if it splits into exactly three fields and the first field is this version, so a
 * stamp of any other version reads as not demo.
 */
using System.Globalization;
using TradingJournal.Data.Repositories;

namespace TradingJournal.Data;

/// <summary>
/// Writes and reads the stamp that marks a database as generated demo data.
/// </summary>
public static class DemoJournalMarker
{
    /// <summary>The setting key that stamps a generated database.</summary>
    public const string SettingKey = "demo.journal";

    /// <summary>
    /// This host's format version. A stamp of any other version is not recognised.
    /// </summary>
    public const int CurrentFormatVersion = 1;

    private const char Separator = '|';

    // The same text form the DateTimeOffset handler writes.
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>
    /// Records that this database was generated, when, and in which language.
    /// </summary>
    public static void Stamp(AppSettingsRepository settings, DateTimeOffset generatedAt, string languageCode)
        => settings.Set(SettingKey, string.Join(Separator,
            CurrentFormatVersion.ToString(CultureInfo.InvariantCulture),
            generatedAt.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture),
            languageCode));

    /// <summary>
    /// Whether the database carries a demo stamp of the current format.
    /// </summary>
    public static bool IsPresent(AppSettingsRepository settings)
        => IsPresent(settings.Get(SettingKey));

    /// <summary>
    /// NumberStyles.None rejects signs and surrounding spaces, so " 1" and "+1" fail while "1"
    /// passes; a value with two or four fields also fails.
    /// </summary>
    internal static bool IsPresent(string? value)
        => !string.IsNullOrWhiteSpace(value)
           // Fails closed on anything that is not this encoding, including another format version.
           && value.Split(Separator) is [{ } format, _, _]
           && int.TryParse(format, NumberStyles.None, CultureInfo.InvariantCulture, out var version)
           && version == CurrentFormatVersion;
}
