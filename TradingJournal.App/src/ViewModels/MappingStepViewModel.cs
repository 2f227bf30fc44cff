/*
 * The import wizard's mapping step: how the chosen file is read (algorithm, delimiter, skipped
 * rows, header, date format, decimal separator, source time zone, symbol options, status filter)
 * and which file column feeds each journal field. SetHeaders gives it the file's columns,
 * PopulateFromProfile lays a profile over them, and BuildImportProfile turns the current state
 * back into a profile. Column-map keys the step does not show (account, ...) are carried over
 * from the populated profile unchanged.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>Mapping step of the import wizard (shown by ImportMappingStepView).</summary>
public sealed partial class MappingStepViewModel : ObservableObject
{
    private const string Fifo = "fifo";
    private const string Direct = "direct";
    private static readonly char[] Delimiters = [',', ';', '\t'];

    /// <summary>The profile the step was last populated from; its other settings carry over.</summary>
    private ImportProfile _baseProfile = new();
    private IReadOnlyList<string> _headers = [];
    /// <summary>The status filter of the populated profile, kept for the values offered later.</summary>
    private string? _profileStatus;

    public MappingStepViewModel()
    {
        Timezones = TimeZonePicker.CreateWithInherit(Strings.LabelTimezoneUnset);
        _selectedTimezone = Timezones[0];
        StatusOptions.Add(Strings.LabelNoStatusFilter);
        _selectedRequiredStatus = Strings.LabelNoStatusFilter;
        RebuildRows();
    }

    /// <summary>0 = FIFO (the file lists executions), 1 = direct (one row per trade).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AlgorithmTooltip))]
    private int _algorithmIndex;

    public string AlgorithmTooltip => AlgorithmIndex == 1 ? Strings.HintAlgorithmDirect : Strings.HintAlgorithmFifo;

    /// <summary>0 = comma, 1 = semicolon, 2 = tab.</summary>
    [ObservableProperty] private int _delimiterIndex;
    [ObservableProperty] private int _skipRows;
    [ObservableProperty] private bool _hasHeader = true;
    [ObservableProperty] private string? _dateFormat;
    [ObservableProperty] private string _decimalSeparator = ".";
    [ObservableProperty] private bool _stripFuturesExpiry;
    [ObservableProperty] private bool _useTradingViewSymbol;

    /// <summary>The source time zone choices; the first one ("not set") reads the times as UTC.</summary>
    public ObservableCollection<TimeZoneOption> Timezones { get; }

    [ObservableProperty] private TimeZoneOption _selectedTimezone;

    /// <summary>A hint about the source time zone (the probe's advice or its failure), or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTimeZoneNotice))]
    private string? _timeZoneNotice;

    public bool HasTimeZoneNotice => !string.IsNullOrEmpty(TimeZoneNotice);

    /// <summary>The timestamps are read as UTC by explicit choice, so no zone is proposed over it.</summary>
    public bool ExplicitUtc => SelectedTimezone.Id is "UTC" or "Etc/UTC";

    /// <summary>The zone picked so far is this machine's, so the machine's zone is tried first.</summary>
    public bool PrefersSystemTimeZone =>
        SelectedTimezone.Id is { } id && id == TimeZonePicker.ToCurrentIanaId(LocalIanaId());

    /// <summary>"(all rows)" and the status values found in the file.</summary>
    public ObservableCollection<string> StatusOptions { get; } = new();

    [ObservableProperty] private string? _selectedRequiredStatus;

    /// <summary>A status filter can be chosen once the file offers status values.</summary>
    public bool IsRequiredStatusEnabled => StatusOptions.Count > 1;

    /// <summary>The required fields, in the order the pipeline reads them.</summary>
    public ObservableCollection<ColumnMappingRowViewModel> LeftMappings { get; } = new();

    /// <summary>The optional fields.</summary>
    public ObservableCollection<ColumnMappingRowViewModel> RightMappings { get; } = new();

    /// <summary>Profile columns that the file lacks, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMappingWarning))]
    private string? _mappingWarning;

    public bool HasMappingWarning => !string.IsNullOrEmpty(MappingWarning);

    [ObservableProperty] private bool _saveAsNewProfile;
    [ObservableProperty] private string _newProfileName = string.Empty;

    /// <summary>Every required field has a column.</summary>
    public bool CanProceed => LeftMappings.All(row => HeaderOf(row) is not null);

    private string Algorithm => AlgorithmIndex == 1 ? Direct : Fifo;

    /// <summary>
    /// Takes the chosen file's columns and detected delimiter and starts a new pass without a
    /// profile; mapped fields keep a column that still exists.
    /// </summary>
    public void SetHeaders(IReadOnlyList<string> headers, char delimiter)
    {
        ArgumentNullException.ThrowIfNull(headers);
        _headers = headers;
        _baseProfile = new ImportProfile();
        _profileStatus = null;
        var index = Array.IndexOf(Delimiters, delimiter);
        DelimiterIndex = index < 0 ? 0 : index;
        TimeZoneNotice = null;
        MappingWarning = null;
        RebuildRows();
    }

    /// <summary>Lays a profile's settings and column map over the file's columns.</summary>
    public void PopulateFromProfile(ImportProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _baseProfile = profile;
        AlgorithmIndex = profile.Algorithm == Direct ? 1 : 0;
        var index = Array.IndexOf(Delimiters, profile.Delimiter);
        DelimiterIndex = index < 0 ? 0 : index;
        SkipRows = profile.SkipRows;
        HasHeader = profile.HasHeader;
        DateFormat = profile.DateFormat;
        DecimalSeparator = profile.DecimalSeparator.ToString();
        // A profile without a zone leaves the zone picked so far; the wizard proposes one.
        if (!string.IsNullOrWhiteSpace(profile.SourceTimezone))
            SelectSourceTimeZone(profile.SourceTimezone);

        var map = ParseMap(profile.ColumnMap);
        StripFuturesExpiry = map["_strip_expiry"]?.GetValueKind() == JsonValueKind.True;
        UseTradingViewSymbol = map["_tv_symbol"]?.GetValueKind() == JsonValueKind.True;
        _profileStatus = map["_status_keep"]?.GetValueKind() == JsonValueKind.String
            ? map["_status_keep"]!.GetValue<string>()
            : null;

        RebuildRows();
        var missing = 0;
        foreach (var row in LeftMappings.Concat(RightMappings))
        {
            // The profile decides every shown field: a field it leaves out, or names a column the
            // file lacks, is not mapped.
            var column = ColumnOf(map[row.FieldKey]);
            if (column is { Length: 0 })
                missing++;
            row.SelectedHeader = string.IsNullOrEmpty(column) ? Strings.LabelNotMapped : column;
        }

        MappingWarning = missing switch
        {
            0 => null,
            1 => Strings.HintProfileColumnNotFound,
            _ => Strings.HintProfileColumnsNotFound,
        };
    }

    /// <summary>Offers the file's status values; the profile's filter is kept when the file has it.</summary>
    public void SetStatusValues(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        StatusOptions.Clear();
        StatusOptions.Add(Strings.LabelNoStatusFilter);
        foreach (var value in values)
            StatusOptions.Add(value);
        SelectedRequiredStatus = values.FirstOrDefault(value =>
                string.Equals(value, _profileStatus, StringComparison.OrdinalIgnoreCase))
            ?? Strings.LabelNoStatusFilter;
        OnPropertyChanged(nameof(IsRequiredStatusEnabled));
    }

    /// <summary>Selects a source zone by id; null selects "not set".</summary>
    public void SelectSourceTimeZone(string? timeZoneId)
    {
        SelectedTimezone = string.IsNullOrWhiteSpace(timeZoneId)
            ? Timezones[0]
            : TimeZonePicker.FindOrAdd(Timezones, TimeZonePicker.ToCurrentIanaId(timeZoneId));
    }

    /// <summary>The populated profile with this step's settings and mapping.</summary>
    public ImportProfile BuildImportProfile()
    {
        var map = ParseMap(_baseProfile.ColumnMap);
        foreach (var row in LeftMappings.Concat(RightMappings))
        {
            if (HeaderOf(row) is { } header)
                map[row.FieldKey] = header;
            else
                map.Remove(row.FieldKey);
        }

        SetOption(map, "_strip_expiry", StripFuturesExpiry ? true : null);
        SetOption(map, "_tv_symbol", UseTradingViewSymbol ? true : null);
        SetOption(map, "_status_keep",
            SelectedRequiredStatus is { } status && status != Strings.LabelNoStatusFilter ? status : null);

        return _baseProfile with
        {
            Algorithm = Algorithm,
            Delimiter = Delimiters[Math.Clamp(DelimiterIndex, 0, Delimiters.Length - 1)],
            SkipRows = SkipRows,
            HasHeader = HasHeader,
            DateFormat = string.IsNullOrWhiteSpace(DateFormat) ? null : DateFormat,
            DecimalSeparator = string.IsNullOrEmpty(DecimalSeparator) ? '.' : DecimalSeparator[0],
            SourceTimezone = SelectedTimezone.Id,
            ColumnMap = map.ToJsonString(),
        };
    }

    partial void OnAlgorithmIndexChanged(int value) => RebuildRows();

    partial void OnSelectedTimezoneChanged(TimeZoneOption value)
    {
        OnPropertyChanged(nameof(ExplicitUtc));
        OnPropertyChanged(nameof(PrefersSystemTimeZone));
    }

    /// <summary>
    /// Builds the rows of the current algorithm over the current columns; a field keeps its column
    /// when the column still exists.
    /// </summary>
    private void RebuildRows()
    {
        var kept = LeftMappings.Concat(RightMappings)
            .Where(row => HeaderOf(row) is not null)
            .ToDictionary(row => row.FieldKey, row => row.SelectedHeader);
        foreach (var row in LeftMappings.Concat(RightMappings))
            row.PropertyChanged -= OnRowChanged;
        LeftMappings.Clear();
        RightMappings.Clear();

        var options = new List<string> { Strings.LabelNotMapped };
        options.AddRange(_headers);
        foreach (var (key, label, required) in Fields(Algorithm))
        {
            var row = new ColumnMappingRowViewModel
            {
                FieldKey = key,
                Label = label,
                IsRequired = required,
                AvailableOptions = options,
            };
            row.SelectedHeader = kept.TryGetValue(key, out var header) && _headers.Contains(header)
                ? header
                : Strings.LabelNotMapped;
            row.PropertyChanged += OnRowChanged;
            (required ? LeftMappings : RightMappings).Add(row);
        }

        OnPropertyChanged(nameof(CanProceed));
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => OnPropertyChanged(nameof(CanProceed));

    /// <summary>The column-map keys each pipeline reads, with their captions; required ones first.</summary>
    private static IEnumerable<(string Key, string Label, bool Required)> Fields(string algorithm) =>
        algorithm == Direct
            ?
            [
                ("symbol", Strings.MapFieldSymbol, true),
                ("direction", Strings.MapFieldDirection, true),
                ("entry_datetime", Strings.MapFieldEntryDateTime, true),
                ("entry_price", Strings.MapFieldEntryPrice, true),
                ("quantity", Strings.MapFieldQuantity, true),
                ("exit_datetime", Strings.MapFieldExitDateTime, false),
                ("exit_price", Strings.MapFieldExitPrice, false),
                ("commission", Strings.MapFieldCommission, false),
                ("pnl", Strings.MapFieldGrossPnl, false),
                ("currency", Strings.MapFieldCurrency, false),
            ]
            :
            [
                ("symbol", Strings.MapFieldSymbol, true),
                ("side", Strings.MapFieldSide, true),
                ("datetime", Strings.MapFieldDateTime, true),
                ("quantity", Strings.MapFieldQuantity, true),
                ("price", Strings.MapFieldPrice, true),
                ("commission", Strings.MapFieldCommission, false),
                ("external_id", Strings.MapFieldTradeId, false),
                ("status", Strings.MapFieldStatus, false),
                ("currency", Strings.MapFieldCurrency, false),
            ];

    /// <summary>The row's column, or null for "not mapped".</summary>
    private static string? HeaderOf(ColumnMappingRowViewModel row) =>
        row.SelectedHeader is { } header && header != Strings.LabelNotMapped ? header : null;

    /// <summary>
    /// The file column a map value names (matched as ColumnMapper does: trimmed, any case), "" when
    /// the file lacks it, or null when the profile maps nothing there.
    /// </summary>
    private string? ColumnOf(JsonNode? value)
    {
        if (value is null)
            return null;
        if (value.GetValueKind() == JsonValueKind.Number)
        {
            var index = value.GetValue<int>();
            return index >= 0 && index < _headers.Count ? _headers[index] : string.Empty;
        }

        if (value.GetValueKind() != JsonValueKind.String)
            return null;
        var name = value.GetValue<string>().Trim();
        return _headers.FirstOrDefault(h => string.Equals(h?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            ?? string.Empty;
    }

    private static JsonObject ParseMap(string columnMap) =>
        JsonNode.Parse(string.IsNullOrWhiteSpace(columnMap) ? "{}" : columnMap) as JsonObject ?? new JsonObject();

    private static void SetOption(JsonObject map, string key, JsonNode? value)
    {
        if (value is null)
            map.Remove(key);
        else
            map[key] = value;
    }

    private static string? LocalIanaId()
    {
        var local = TimeZoneInfo.Local;
        if (local.HasIanaId)
            return local.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : null;
    }
}
