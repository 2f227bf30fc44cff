/*
 * Turns a profile's column-map JSON into a field-to-column-index dictionary, and reads the
 * underscore-prefixed option flags kept in the same JSON object. Each public parser deserialises
 * the text again through Deserialise, so the mapping and the options can be read in any order with
 * no shared state. MapRow then uses the parsed dictionary to pick cells out of one raw row.
 * DetectAlgorithm inspects the same dictionary to choose between "direct" and "fifo" handling.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TradingJournal.Core.Import;
namespace TradingJournal.Import;
/// <summary>
/// Parses ImportProfile.ColumnMapJson (and underscore-prefixed option keys) into typed values.
/// The JSON format is: { "field": 0, "field2": "Column Name", "_option": true }
/// </summary>
public static class ColumnMapper
{
    /// <summary>
    /// Names are matched against headers after trimming, ignoring case, and numbers are taken as
    /// indices unchanged. For example, {"symbol":"Ticker","quantity":3,"_skip":true} with headers
    /// ["Date"," ticker "] gives symbol=1 and quantity=3. JSON that deserialises to null raises
    /// ArgumentException. The returned dictionary uses the default case-sensitive comparer.
    /// </summary>
    public static Dictionary<string, int> ParseColumnMap(string columnMapJson, IReadOnlyList<string>? headers = null)
    {
        ArgumentNullException.ThrowIfNull(columnMapJson);
        var raw = Deserialise(columnMapJson)
            ?? throw new ArgumentException("column_map JSON is null or empty.", nameof(columnMapJson));

        var map = new Dictionary<string, int>();
        foreach (var (key, value) in raw)
        {
            // Option keys live in the same object but are not columns, so ParseBoolOption and
            // ParseStringOption read them instead.
            if (key.StartsWith('_')) continue;
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    var idx = IndexOfHeader(headers, value.GetString());
                    // A name with no matching header drops the field silently, as does any name
                    // when headers is null, so the row later just lacks that key.
                    if (idx < 0) continue;
                    map[key] = idx;
                    break;
                case JsonValueKind.Number:
                    // The index is not range-checked here; MapRow skips indices that fall outside
                    // the row.
                    map[key] = value.GetInt32();
                    break;
                default:
                    // Booleans, null, arrays and objects cannot locate a column, so the whole map
                    // is rejected.
                    throw new ArgumentException(
                        $"column_map field '{key}' must be a column name or index, not {value.ValueKind}.",
                        nameof(columnMapJson));
            }
        }
        return map;
    }

    private static int IndexOfHeader(IReadOnlyList<string>? headers, string? name)
    {
        // When headers repeat, the first match wins; -1 means not found.
        if (headers is null || string.IsNullOrWhiteSpace(name)) return -1;
        for (var i = 0; i < headers.Count; i++)
            if (string.Equals(headers[i]?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }
    public static bool ParseBoolOption(string columnMapJson, string key)
    {
        ArgumentNullException.ThrowIfNull(columnMapJson);
        ArgumentNullException.ThrowIfNull(key);
        var raw = Deserialise(columnMapJson);
        if (raw is null || !raw.TryGetValue(key, out var value)) { return false; }
        // Only a JSON true or a non-zero number counts as set; a string such as "true", a missing
        // key or a null document all give false.
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.GetInt32() != 0,
            JsonValueKind.True => true,
            _ => false,
        };
    }
    public static string? ParseStringOption(string columnMapJson, string key)
    {
        ArgumentNullException.ThrowIfNull(columnMapJson);
        ArgumentNullException.ThrowIfNull(key);
        var raw = Deserialise(columnMapJson);
        if (raw is null || !raw.TryGetValue(key, out var value)) { return null; }
        if (value.ValueKind != JsonValueKind.String) { return null; }
        var str = value.GetString();
        // An empty or whitespace-only string is reported the same way as an absent key.
        return string.IsNullOrWhiteSpace(str) ? null : str;
    }
    /// <summary>
    /// A JSON literal null deserialises to null, which the callers treat as an empty map.
    /// </summary>
    private static Dictionary<string, JsonElement>? Deserialise(string columnMapJson) => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(columnMapJson);

    
    /// <summary>
    /// Converts a raw CSV row into a field-name-keyed dictionary using the parsed column mapping.
    /// Out-of-range column indices are skipped (defensive: malformed mapping).
    /// </summary>
    public static Dictionary<string, string> MapRow(string[] rawRow, Dictionary<string, int> map)
    {
        ArgumentNullException.ThrowIfNull(rawRow);
        ArgumentNullException.ThrowIfNull(map);
        // Case-insensitive keys let later lookups such as "symbol" match however the profile
        // spelled the field.
        var result = new Dictionary<string, string>(map.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (field, columnIndex) in map)
        {
            // A row shorter than the mapping simply lacks those fields, so the row parser later
            // reports them as missing and this method does not throw.
            if (columnIndex >= 0 && columnIndex < rawRow.Length)
                result[field] = rawRow[columnIndex];
        }
        return result;
    }

    /// <summary>
    /// Detects whether a profile's column map uses "direct" import (has exit_price or exit_datetime) or "fifo" (has neither).
    /// </summary>
    public static string DetectAlgorithm(Dictionary<string, int> map)
    {
        ArgumentNullException.ThrowIfNull(map);
        // Either exit key alone is enough for "direct". Keys are compared ignoring case, as MapRow
        // does, whatever comparer the map itself uses.
        if (!map.Keys.Any(k => string.Equals(k, "exit_price", StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, "exit_datetime", StringComparison.OrdinalIgnoreCase)))
            return "fifo";
        return "direct";
    }
}
