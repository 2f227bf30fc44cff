/*
 * Maps severity, import-batch status and trade direction to localised labels, as plain methods and
 * as Avalonia value converters that wrap those same methods for XAML bindings.
 */
using Avalonia.Data.Converters;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Translates stable internal tokens (rule-violation severities, import-batch statuses, trade
/// directions) into localised display labels, also as bindable <see cref="IValueConverter"/>s.
/// Unknown tokens are shown as they are.
/// </summary>
public static class DisplayLabels
{
    /// <summary>
    /// The token must match exactly, so "Warning" falls through. An unmatched token is returned as
    /// it is, and null becomes an empty string.
    /// </summary>
    public static string Severity(string? severity) => severity switch
    {
        "info" => Strings.SeverityInfo,
        "warning" => Strings.SeverityWarning,
        "critical" => Strings.SeverityCritical,
        _ => severity ?? string.Empty,
    };

    /// <summary>
    /// This follows the same pattern as Severity. For example, "rolled_back" becomes the localised
    /// label, "failed" stays "failed", and null becomes empty.
    /// </summary>
    public static string BatchStatus(string? status) => status switch
    {
        "ok" => Strings.BatchStatusOk,
        "partial" => Strings.BatchStatusPartial,
        "rolled_back" => Strings.BatchStatusRolledBack,
        _ => status ?? string.Empty,
    };

    /// <summary>
    /// Translates a <see cref="TradeDirection"/> for display.
    /// </summary>
    public static string Direction(TradeDirection direction) => direction == TradeDirection.Long
        ? Strings.DirectionLong
        : Strings.DirectionShort;

    /// <summary>
    /// These are built once and shared. Each converter only forwards to the method above, so both
    /// paths always give the same label.
    /// </summary>
    public static readonly IValueConverter SeverityConverter =
        new FuncValueConverter<string?, string>(Severity);

    public static readonly IValueConverter BatchStatusConverter =
        new FuncValueConverter<string?, string>(BatchStatus);

    public static readonly IValueConverter DirectionConverter =
        new FuncValueConverter<TradeDirection, string>(Direction);
}
