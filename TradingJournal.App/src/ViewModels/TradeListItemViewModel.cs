/*
 * Turns one trade plus its separately looked-up labels into display-ready strings for a row of the
 * trading list. It also keeps a few raw values (instants, quantity, prices, net PnL in minor
 * units) as internal properties for code that groups rows or works out open-lane averages.
 * Everything is computed once in the constructor and the row never changes afterwards, so an
 * edited trade needs a new row. Optional values that are missing fall back to one shared "not
 * available" text, and the edit command hands the trade id back to the owner.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;
using TradingJournal.Core.Domain;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Preformatted row shown in the trading tab list. All money is
/// integer minor units rendered with the helpers; R-multiple two
/// decimals; times in the display market time.
/// </summary>
public sealed class TradeListItemViewModel
{
    /// <summary>
    /// One empty set shared by every row built without severities, so ViolationSeverities is never
    /// null and the checks below need no null test.
    /// </summary>
    private static readonly IReadOnlySet<string> NoViolations = new HashSet<string>();

    /// <summary>Direction display text; never null once built.</summary>
    public string Direction { get; }

    /// <summary>Whether the trade is long; used to tint the Direction text.</summary>
    public bool IsLong { get; }

    /// <summary>Entry price formatted at the symbol's tick granularity.</summary>
    public string EntryPrice { get; }

    public int TradeId { get; }

    public string TradingDay { get; }

    public string OpenedAtText { get; }

    public string ClosedAtText { get; }

    public string Symbol { get; }

    public string Quantity { get; }

    public string ExitPrice { get; }

    public string NetPnl { get; }

    public string RMultiple { get; }

    public string StopLoss { get; }

    public string TakeProfit { get; }

    public string Commission { get; }

    public string Notes { get; }

    public string Gross { get; }

    public string Risk { get; }

    public string? Pattern { get; }

    public string? Mistake { get; }

    public string? Market { get; }

    public string? Emotion { get; }

    public string Strategy { get; }

    public bool CanEdit { get; }

    public IRelayCommand EditCommand { get; }

    /// <summary>Whether this trade has at least one stored picture.</summary>
    public bool HasScreenshots { get; }

    /// <summary>Whether this trade carries at least one auto-applied tag.</summary>
    public bool HasAutoTags { get; }

    /// <summary>Whether this trade is still open.</summary>
    public bool IsOpen { get; }

    /// <summary>Whether the row belongs in the profitable lane.</summary>
    public bool IsProfit { get; }

    /// <summary>Whether the row belongs in the losing lane.</summary>
    public bool IsLoss { get; }

    /// <summary>
    /// Severity checks are exact lookups of "info", "warning" and "critical" in the set, using
    /// whatever comparer the caller's set was built with.
    /// </summary>
    public bool HasInfoViolation => ViolationSeverities.Contains("info");

    public bool HasWarningViolation => ViolationSeverities.Contains("warning");

    public bool HasCriticalViolation => ViolationSeverities.Contains("critical");

    /// <summary>
    /// Counts every entry, so a severity other than the three named ones makes this true while all
    /// three specific flags stay false.
    /// </summary>
    public bool HasAnyViolation => ViolationSeverities.Count > 0;

    /// <summary>Active violation severities fetched from the repository.</summary>
    public IReadOnlySet<string> ViolationSeverities { get; }

    /// <summary>Opening instant used by grouping and history navigation.</summary>
    internal DateTimeOffset OpenedAt { get; }

    /// <summary>Closing instant, or null while the trade remains open.</summary>
    internal DateTimeOffset? ClosedAt { get; }

    /// <summary>Signed quantity used for open-lane average cost.</summary>
    internal double QuantityValue { get; }

    /// <summary>Entry price used for open-lane average cost.</summary>
    internal double EntryPriceValue { get; }

    /// <summary>Average exit price, or null when there is none.</summary>
    internal double? ExitPriceValue { get; }

    /// <summary>Trade-level net PnL, or null when there is none.</summary>
    internal long? NetPnlMinorValue { get; }

    /// <summary>Builds the row from the trade and its looked-up labels.</summary>
    public TradeListItemViewModel(
        Trade trade,
        string symbol,
        TimeZoneInfo displayTimeZone,
        long? riskMinor,
        string? pattern,
        string? mistake,
        string? market,
        string? emotion,
        string? strategyName,
        Func<int, Task> onEditRequested,
        double? tickSize = null,
        bool hasScreenshots = false,
        IReadOnlySet<string>? violationSeverities = null,
        bool hasAutoTags = false,
        bool canWriteJournal = true)
    {
        ArgumentNullException.ThrowIfNull(trade);
        ArgumentNullException.ThrowIfNull(displayTimeZone);
        ArgumentNullException.ThrowIfNull(onEditRequested);

        // The command has no can-execute check of its own; write permission reaches the view
        // separately through CanEdit.
        EditCommand = new AsyncRelayCommand(() => onEditRequested(trade.Id));
        CanEdit = canWriteJournal;

        Symbol = symbol;
        TradingDay = trade.TradingDay;
        // ConvertTime keeps the instant and only moves it into the display zone: 14:30 at offset
        // +00:00, shown in a zone at +02:00 on that date, reads "16:30". An open trade shows the
        // open-status text in place of a close time.
        OpenedAtText = TimeZoneInfo.ConvertTime(trade.OpenedAt, displayTimeZone)
            .ToString("HH:mm", CultureInfo.InvariantCulture);
        ClosedAtText = trade.ClosedAt is { } closedInstant
            ? TimeZoneInfo.ConvertTime(closedInstant, displayTimeZone)
                .ToString("HH:mm", CultureInfo.InvariantCulture)
            : Strings.StatusOpen;
        // Prices at the symbol's tick granularity, e.g. "F2".
        var priceFormat = "F" + TickGrid.DecimalPlaces(tickSize)
            .ToString(CultureInfo.InvariantCulture);

        IsLong = trade.Direction == TradeDirection.Long;
        Direction = IsLong ? Strings.DirectionLong : Strings.DirectionShort;
        // At most two decimals with trailing zeros dropped: 2 prints "2", 1.5 prints "1.5", 0.1234
        // prints "0.12".
        Quantity = trade.Quantity.ToString("0.##", CultureInfo.InvariantCulture);
        EntryPrice = trade.AvgEntryPrice.ToString(priceFormat, CultureInfo.InvariantCulture);
        var open = trade.Status == TradeStatus.Open;
        // An open trade shows the open-status text whatever its average exit price is; a closed
        // trade without one shows the not-available text.
        ExitPrice = open
            ? Strings.StatusOpen
            : trade.AvgExitPrice?.ToString(priceFormat, CultureInfo.InvariantCulture)
                ?? Strings.PreviewNotAvailable;
        NetPnl = trade.NetPnlMinor is { } net
            ? MinorUnits.Format(net)
            : Strings.PreviewNotAvailable;
        // Always two decimals: 1.5 prints "1.50" and -0.333 prints "-0.33".
        RMultiple = trade.RMultiple?.ToString("0.00", CultureInfo.InvariantCulture)
            ?? Strings.PreviewNotAvailable;

        TradeId = trade.Id;
        HasScreenshots = hasScreenshots;
        HasAutoTags = hasAutoTags;
        IsOpen = open;
        // The patterns do not match null, so a trade with no net PnL and a trade at exactly zero
        // belong to neither lane.
        IsProfit = trade.NetPnlMinor is > 0;
        IsLoss = trade.NetPnlMinor is < 0;
        ViolationSeverities = violationSeverities ?? NoViolations;

        StopLoss = trade.StopLossPrice?.ToString(priceFormat, CultureInfo.InvariantCulture)
            ?? Strings.PreviewNotAvailable;
        TakeProfit = trade.TakeProfitPrice?.ToString(priceFormat, CultureInfo.InvariantCulture)
            ?? Strings.PreviewNotAvailable;
        // Commission is always formatted, unlike gross and net PnL, which can be missing.
        Commission = MinorUnits.Format(trade.CommissionMinor);
        // Notes and Strategy turn null into an empty string, while pattern, mistake, market and
        // emotion keep null.
        Notes = trade.Notes ?? string.Empty;
        Gross = trade.GrossPnlMinor is { } gross
            ? MinorUnits.Format(gross)
            : Strings.PreviewNotAvailable;
        Risk = riskMinor is null ? Strings.PreviewNotAvailable : MinorUnits.Format(riskMinor.Value);
        Pattern = pattern;
        Mistake = mistake;
        Market = market;
        Emotion = emotion;
        Strategy = strategyName ?? string.Empty;

        // Unformatted copies for grouping, history navigation and open-lane average cost, which
        // the display strings cannot serve.
        OpenedAt = trade.OpenedAt;
        ClosedAt = trade.ClosedAt;
        QuantityValue = trade.Quantity;
        EntryPriceValue = trade.AvgEntryPrice;
        ExitPriceValue = trade.AvgExitPrice;
        NetPnlMinorValue = trade.NetPnlMinor;
    }
}
