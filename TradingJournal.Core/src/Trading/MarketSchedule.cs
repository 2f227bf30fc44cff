/*
 * Decides whether a market is closed at an instant by converting it to the market's own time zone
 * and testing two separate rules: the weekly closure, compared on a minute-of-week scale, and the
 * daily break, compared on time of day alone. MarketSessions holds the one defined calendar and
 * maps a few root symbols to it, and For returns null for any other symbol.
 */
namespace TradingJournal.Core.Trading;

/// <summary>
/// The recurring weekly schedule of one market, evaluated in that market's own time zone.
/// </summary>
/// <remarks>
/// Two breaks are modelled and the distinction matters. The daily break is a short daily
/// maintenance halt; CME futures do not publish one, so their daily settlement break -- 16:00 to
/// 17:00 Chicago -- stands in for it and this is the regime a broker data feed presents during
/// ordinary hours rather than a separate fact. The weekly closure runs from Friday's close to
/// Sunday's open. Telling the two apart is what lets an empty minute inside the daily break be
/// judged a normal quiet minute while one beyond the tolerance is read as a missing connection,
/// and a short quiet window inside an open session be distinguished from the weekly closure.
/// </remarks>
public sealed record MarketSchedule(
    string TimeZoneId,
    DayOfWeek WeekClosesOn,
    TimeOnly WeekClosesAt,
    DayOfWeek WeekOpensOn,
    TimeOnly WeekOpensAt,
    TimeOnly DailyBreakStart,
    TimeOnly DailyBreakEnd)
{
    /// <summary>
    /// 1,440 minutes a day and 10,080 a week; the minute-of-week scale starts at Sunday 00:00
    /// because DayOfWeek.Sunday is 0.
    /// </summary>
    private const int MinutesPerDay = 24 * 60;
    private const int MinutesPerWeek = 7 * MinutesPerDay;

    /// <summary>Whether the market is closed at an absolute instant.</summary>
    public bool IsClosed(DateTimeOffset instantUtc)
    {
        // Throws TimeZoneNotFoundException when the host does not know the id, so every call on a
        // schedule with such an id throws.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
        var local = TimeZoneInfo.ConvertTime(instantUtc, zone);

        // Either rule alone closes the market; the daily break is tested on every weekday,
        // including days already inside the weekly closure.
        return InWeeklyClosure(local) || InDailyBreak(local);
    }

    private bool InWeeklyClosure(DateTimeOffset local)
    {
        // Compare on the minute of the week so the week-end boundary, which crosses midnight,
        // needs no special case.
        var minute = MinuteOfWeek(local.DayOfWeek, TimeOnly.FromDateTime(local.DateTime));
        // For the CME calendar the close is Friday 5*1440+960 = 8160 and the open is Sunday 0+1020
        // = 1020, so Saturday 12:00 (9360) and Sunday 16:59 (1019) are closed while Sunday 17:00
        // (1020) is open.
        var closesAt = MinuteOfWeek(WeekClosesOn, WeekClosesAt);
        var opensAt = MinuteOfWeek(WeekOpensOn, WeekOpensAt);

        // The closure wraps the week, so it spans two disjoint runs: from the close to the
        // week's end, and from the week's start to the re-open.
        return closesAt > opensAt
            ? minute >= closesAt || minute < opensAt
            : minute >= closesAt && minute < opensAt;
    }

    private bool InDailyBreak(DateTimeOffset local)
    {
        // Seconds are kept here, unlike in MinuteOfWeek, so 16:59:59 is inside a 16:00-17:00 break
        // and 17:00:00 is not; a start later than the end matches no time at all.
        var time = TimeOnly.FromDateTime(local.DateTime);

        return time >= DailyBreakStart && time < DailyBreakEnd;
    }

    /// <summary>
    /// Drops seconds and smaller parts, so a weekly boundary applies to the whole minute it names.
    /// </summary>
    private static int MinuteOfWeek(DayOfWeek day, TimeOnly time) =>
        ((int)day * MinutesPerDay + time.Hour * 60 + time.Minute) % MinutesPerWeek;
}

/// <summary>
/// The market calendars in use. Only the CME equity-index family is modelled, because it is the
/// only market the journal currently trades; anything else opens the check as unknown rather
/// than being treated as permanently open.
/// </summary>
public static class MarketSessions
{
    /// <summary>
    /// CME Globex equity index futures (MNQ, NQ, MES and the other E-mini and micro products).
    /// The week runs Sunday 17:00 to Friday 16:00 Chicago, with the daily 16:00 to 17:00
    /// settlement break. CME changes these hours from time to time; the version in force is the
    /// one to keep here.
    /// </summary>
    public static MarketSchedule CmeEquityIndex { get; } = new(
        TimeZoneId: "America/Chicago",
        WeekClosesOn: DayOfWeek.Friday,
        WeekClosesAt: new TimeOnly(16, 0),
        WeekOpensOn: DayOfWeek.Sunday,
        WeekOpensAt: new TimeOnly(17, 0),
        DailyBreakStart: new TimeOnly(16, 0),
        DailyBreakEnd: new TimeOnly(17, 0));

    /// <summary>
    /// Only exact root symbols match; a symbol with any suffix, such as a contract month, finds no
    /// entry and For returns null.
    /// </summary>
    private static readonly Dictionary<string, MarketSchedule> BySymbol =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Symbols are matched case-insensitively, so any spelling of the root symbol finds
            // its calendar.
            ["MNQ"] = CmeEquityIndex,
            ["NQ"] = CmeEquityIndex,
            ["MES"] = CmeEquityIndex,
        };

    /// <summary>
    /// The schedule for an instrument's symbol, or <c>null</c> when no calendar is defined,
    /// which leaves the availability check unknown rather than guessed.
    /// </summary>
    public static MarketSchedule? For(string symbol) => BySymbol.GetValueOrDefault(symbol);
}
