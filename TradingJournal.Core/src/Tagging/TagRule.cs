/*
 * Defines immutable records for automatic tagging. A TagRule ties an account, a rule type and a
 * target tag to an untyped Params object and an enabled flag. Checking a rule against a trade
 * yields a TagRuleResult, whose Detail is a subclass of the abstract TagRuleResultDetail that
 * carries that rule's own payload. These types only hold data and compare by value. They do not
 * perform any check themselves.
 */
using System;

namespace TradingJournal.Core.Tagging;

/// <summary>
/// Definisi aturan otomatis untuk satu tag.
/// </summary>
public sealed record TagRule
{
    public int Id { get; init; }
    public int AccountId { get; init; }
    public TagRuleType RuleType { get; init; }
    public int TagId { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Typed as object, so nothing here ties the value to RuleType. The default, new object(),
    /// matches none of the parameter records, so code reading Params has to test its runtime type
    /// before casting.
    /// </summary>
    public object Params { get; init; } = new object();
    /// <summary>
    /// A rule is enabled unless it is built with IsEnabled set to false.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}

/// <summary>Parameter rule NoStopLoss. Rule ini tidak butuh parameter.</summary>
public sealed record NoStopLossParams();

/// <summary>Parameter rule OversizedVsMedian.</summary>
/// <remarks>Contoh: new OversizedVsMedianParams(Factor: 2, LookbackTrades: 20).</remarks>
public sealed record OversizedVsMedianParams(
    double Factor,
    int LookbackTrades
);

/// <summary>Parameter rule RevengeReEntryAfterLoss.</summary>
/// <remarks>
/// Trade dalam jendela ini setelah loss dianggap re-entry revenge.
/// </remarks>
public sealed record RevengeReentryParams(int MinutesAfterLoss);

/// <summary>Parameter rule SizeUpAfterLosses.</summary>
/// <remarks>Contoh: new SizeUpAfterLossesParams(ConsecutiveLosses: 3).</remarks>
public sealed record SizeUpAfterLossesParams(int ConsecutiveLosses);

/// <summary>
/// Parameter rule OutsideTypicalHours. Jam dan zona waktu disimpan
/// berdampingan.
/// </summary>
/// <remarks>
/// Contoh: new OutsideTypicalHoursParams(From: new(9,0), To: new(21,30),
/// TimeZoneId: "Asia/Jakarta").
/// </remarks>
public sealed record OutsideTypicalHoursParams(
    TimeOnly From,
    TimeOnly To,
    string TimeZoneId
);

/// <summary>
/// Hasil evaluasi satu rule untuk satu trade.
/// </summary>
public sealed record TagRuleResult
{
    public int TagRuleId { get; init; }
    /// <summary>
    /// DateTimeOffset stores the offset alongside the instant, so a detection time stays
    /// unambiguous across time zones.
    /// </summary>
    public DateTimeOffset DetectedAt { get; init; }
    public TagRuleResultDetail Detail { get; init; }
}

/// <summary>Detail hasil evaluasi rule.</summary>
public abstract record TagRuleResultDetail;

/// <summary>Detail NoStopLoss. Tidak perlu payload tambahan.</summary>
public sealed record NoStopLossDetail() : TagRuleResultDetail;

/// <summary>
/// Detail OversizedVsMedian dengan nilai aktual dan batas yang diizinkan.
/// </summary>
/// <remarks>
/// Contoh: new OversizedVsMedianDetail(Actual: 500000, Allowed: 1000000, Median: 250000, Factor: 2.0, LookbackCount: 5).
/// </remarks>
public sealed record OversizedVsMedianDetail(
    double Actual,
    double Allowed,
    double Median,
    double Factor,
    int LookbackCount
) : TagRuleResultDetail;
