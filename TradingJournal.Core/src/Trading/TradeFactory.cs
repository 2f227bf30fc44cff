/*
 * Checks a trade's raw numbers before they become money, carries those numbers in TradeInput, and
 * assigns an open time to a trading day. TradingDayCalculator converts the UTC instant into the
 * rules' time zone and moves any time at or after the session start to the next calendar date. It
 * then reports that date, the local entry hour and the ISO weekday of the session date.
 */
using System.Text.Json;
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Trading;

/// <summary>
/// Builds trades from their input numbers.
/// </summary>
public static class TradeFactory
{
    /// <summary>
    /// Builds the trade to store: its trading day from the rules and, once it has both a close
    /// time and an exit price, its P&amp;L, R-multiple and duration from the instrument's ticks.
    /// </summary>
    /// <exception cref="ArgumentException">The input fails the checks in Validate.</exception>
    public static Trade Create(TradeInput input, Instrument instrument, TradingDayRules rules)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(instrument);
        Validate(input);

        var day = TradingDayCalculator.Calculate(input.OpenedAt, rules);
        var trade = new Trade
        {
            AccountId = input.AccountId,
            InstrumentId = instrument.Id,
            StrategyId = input.StrategyId,
            Direction = input.Direction,
            Status = TradeStatus.Open,
            OpenedAt = input.OpenedAt,
            ClosedAt = input.ClosedAt,
            TradingDay = day.TradingDay,
            EntryHour = day.EntryHour,
            Weekday = day.Weekday,
            Quantity = input.Quantity,
            AvgEntryPrice = input.EntryPrice,
            AvgExitPrice = input.ExitPrice,
            StopLossPrice = input.StopLossPrice,
            TakeProfitPrice = input.TakeProfitPrice,
            CommissionMinor = input.CommissionMinor,
            SwapMinor = input.SwapMinor,
            Notes = input.Notes,
        };

        if (input.ClosedAt is not { } closedAt || input.ExitPrice is not { } exitPrice)
            return trade;

        var gross = input.GrossPnlMinor ?? PnlCalculator.CalculateGrossPnlMinor(
            instrument, input.Direction, input.Quantity, input.EntryPrice, exitPrice);
        var net = PnlCalculator.CalculateNetPnlMinor(gross, input.CommissionMinor, input.SwapMinor);
        var risk = PnlCalculator.CalculateRiskMinor(instrument, input.Quantity, input.EntryPrice, input.StopLossPrice);

        return trade with
        {
            Status = TradeStatus.Closed,
            GrossPnlMinor = gross,
            NetPnlMinor = net,
            RMultiple = PnlCalculator.CalculateRMultiple(net, risk),
            DurationSeconds = (int)(closedAt - input.OpenedAt).TotalSeconds,
        };
    }

    private static void Validate(TradeInput input)
    {
        if (input.Quantity <= 0)
            throw new ArgumentException("Quantity must be greater than zero.", nameof(input));

        if (input.EntryPrice <= 0)
            throw new ArgumentException("Entry price must be greater than zero.", nameof(input));

        // A null exit price skips this test, so an open trade passes.
        if (input.ExitPrice is <= 0)
            throw new ArgumentException("Exit price must be greater than zero.", nameof(input));

        // DateTimeOffset compares absolute instants, so differing offsets do not matter, and
        // closing at the exact open instant is allowed.
        if (input.ClosedAt is { } closedAt && closedAt < input.OpenedAt)
            throw new ArgumentException("A trade cannot close before it opens.", nameof(input));
    }
}

/// <summary>
/// The numbers a trade is made of, before the instrument's tick specification turns them into
/// money. Direct input, a broker trade acknowledgement and a manual entry all build this shape,
/// so the calculation has one entry point.
/// </summary>
public sealed record TradeInput
{
    public int AccountId { get; init; }
    public int? StrategyId { get; init; }
    public TradeDirection Direction { get; init; }

    /// <summary>Always absolute UTC. Local time exists only at the input edge.</summary>
    public DateTimeOffset OpenedAt { get; init; }

    /// <summary>Null for an open trade.</summary>
    public DateTimeOffset? ClosedAt { get; init; }

    public double Quantity { get; init; }
    public double EntryPrice { get; init; }
    public double? ExitPrice { get; init; }
    public double? StopLossPrice { get; init; }
    public double? TakeProfitPrice { get; init; }
    /// <summary>
    /// Net P&amp;L subtracts this, so a positive value is a cost; the same holds for SwapMinor.
    /// </summary>
    public long CommissionMinor { get; init; }
    public long SwapMinor { get; init; }
    /// <summary>A gross result the source already states, used instead of the computed one.</summary>
    public long? GrossPnlMinor { get; init; }
    public string? Notes { get; init; }
}

/// <summary>
/// The trading day a trade counts toward. Derived, never stored.
/// </summary>
/// <param name="TradingDay">ISO date (<c>yyyy-MM-dd</c>) of the day.</param>
/// <param name="EntryHour">Hour of day (0-23, local to the rules' time zone) the trade opened.</param>
/// <param name="Weekday">ISO weekday. Monday is 1 ... Sunday is 7.</param>
public sealed record TradingDayInfo(
    string TradingDay,
    int EntryHour,
    int Weekday);

/// <summary>
/// Turns a trade's absolute open time into the trading day it belongs to.
/// </summary>
public static class TradingDayCalculator
{
    /// <summary>
    /// Places an absolute UTC instant on the trading-day calendar described by the rules.
    /// A trade that opens at or after <see cref="TradingDayRules.SessionStart"/> counts toward
    /// the <em>next</em> day's session. At midnight there is no break: the day simply rolls over.
    /// </summary>
    public static TradingDayInfo Calculate(DateTimeOffset instantUtc, TradingDayRules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        var zone = TimeZoneInfo.FindSystemTimeZoneById(rules.TimeZoneId);
        var local = TimeZoneInfo.ConvertTime(instantUtc.ToUniversalTime(), zone);

        // With SessionStart 17:00, a trade at 18:30 local on Monday belongs to Tuesday, while
        // 16:59 stays on Monday. A SessionStart of 00:00 is excluded, because every time is at or
        // after it and every trade would shift a day.
        var session = rules.SessionStart != TimeOnly.MinValue && TimeOnly.FromDateTime(local.DateTime) >= rules.SessionStart
            ? DateOnly.FromDateTime(local.DateTime).AddDays(1)
            : DateOnly.FromDateTime(local.DateTime);

        // Weekday comes from the session date, not the local date, while EntryHour stays the local
        // clock hour: a Friday 17:30 trade with a 17:00 start gives Saturday, weekday 6, hour 17.
        return new TradingDayInfo(
            TradingDay: session.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            EntryHour: local.Hour,
            Weekday: ToIsoWeekday(session.DayOfWeek));
    }

    /// <summary>
    /// DayOfWeek numbers Sunday 0 through Saturday 6, so only Sunday needs remapping, to 7.
    /// </summary>
    private static int ToIsoWeekday(DayOfWeek dayOfWeek) => dayOfWeek == DayOfWeek.Sunday ? 7 : (int)dayOfWeek;
}
