/*
 * Builds the time zone choices for account settings as sorted, de-duplicated IANA ids, normalizing
 * renamed zones to their current names. The id list is computed once from the machine's zones, and
 * every collection handed out is a fresh copy, so callers can insert or append rows without
 * affecting each other. A stored id that the machine does not list still gets a row through
 * FindOrAdd, so a saved account setting is never dropped.
 */
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

using System.Collections.ObjectModel;

/// <summary>Time zone dropdown options and helpers shared by New Account and Edit Account.</summary>
public static class TimeZonePicker
{
    // Zones whose IANA identifiers were renamed. The list shows the current name only, so the
    // picker carries no duplicates.
    private static readonly Dictionary<string, string> RenamedZones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Europe/Kiev"] = "Europe/Kyiv",
    };

    public static string ToCurrentIanaId(string? id)
    {
        // Null, blank and unrenamed ids come back unchanged, and a null input returns null.
        if (string.IsNullOrWhiteSpace(id) ||
            !RenamedZones.TryGetValue(id, out var renamed))
            return id!;
        // The new name is used only if this machine can load it. Otherwise the old id stays,
        // because it is the one the system can resolve.
        try
        {
            // TimeZoneNotFoundException: zone not on this machine; InvalidTimeZoneException:
            // its timezone data is corrupt.
            TimeZoneInfo.FindSystemTimeZoneById(renamed);
            return renamed;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return id; // keep the stored identifier rather than guessing a replacement
        }
    }

    /// <summary>
    /// All time zones registered on this machine as IANA ids, sorted ordinally. Windows ids are
    /// converted to IANA names on modern Windows (.NET 6+). Computed once per process.
    /// </summary>
    public static IReadOnlyList<string> SystemIanaIds { get; } = BuildIanaIds();

    /// <summary>All system time zone identifiers in a fresh collection for a ComboBox ItemsSource.</summary>
    public static ObservableCollection<TimeZoneOption> Create()
    {
        // Each call builds a new collection, so rows added by CreateWithInherit or FindOrAdd stay
        // local to one picker.
        var options = new ObservableCollection<TimeZoneOption>();
        foreach (var option in SystemIanaIds.Select(id => new TimeZoneOption(id, id)))
            options.Add(option);
        return options;
    }

    /// <summary>
    /// System time zones led by an "account uses default" sentinel row (TimeZone = null), which is
    /// inserted ahead of the IANA ids. Edit Account uses this so reverting to the default actually saves.
    /// </summary>
    public static ObservableCollection<TimeZoneOption> CreateWithInherit(string inheritLabel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inheritLabel);
        var options = Create();
        // The sentinel goes at index 0, ahead of the sorted ids.
        options.Insert(0, new TimeZoneOption(null, inheritLabel));
        return options;
    }

    /// <summary>
    /// Returns the option with the given id, appending it when the id is not a known time zone on
    /// this machine. A stored id therefore always resolves to an option, including the rare case of
    /// an account pointed at a zone this Windows install does not ship.
    /// </summary>
    public static TimeZoneOption FindOrAdd(ObservableCollection<TimeZoneOption> options, string id)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        // Matching uses ordinal, case-sensitive string equality. The null-id sentinel row can
        // never match, because id has already been checked as non-blank.
        var existing = options.FirstOrDefault(option => option.Id == id);
        if (existing is not null)
            return existing;

        var added = new TimeZoneOption(id, id);
        // The added id goes at the end rather than in sorted order.
        options.Add(added);
        return added;
    }

    private static List<string> BuildIanaIds()
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var info in TimeZoneInfo.GetSystemTimeZones())
        {
            // Each Windows id becomes its IANA name when conversion succeeds and is kept as is
            // otherwise, then renamed zones are mapped forward. The SortedSet merges ids that end
            // up equal, so two zones that both resolve to Europe/Kyiv yield one entry.
            ids.Add(ToCurrentIanaId(TimeZoneInfo.TryConvertWindowsIdToIanaId(info.Id, out var iana) ? iana : info.Id));
        }

        return ids.ToList();
    }
}
