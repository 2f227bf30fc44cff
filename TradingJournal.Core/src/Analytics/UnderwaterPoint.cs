namespace TradingJournal.Core.Analytics;

/// <summary>One underwater-equity sample: how far below the running peak the account sat at a curve index.</summary>
/// <param name="Index">Zero-based index on the owning equity curve (index 0 is the baseline).</param>
/// <param name="DrawdownMinor">Equity below the running peak at this point, in minor units (zero at a fresh peak).</param>
/// <param name="DrawdownPercent">
/// The same loss as a fraction of the running peak, or <see langword="null"/> on a zero-based curve where
/// equity is P&amp;L rather than an account value.
/// </param>
public sealed record UnderwaterPoint(int Index, long DrawdownMinor, double? DrawdownPercent)
{
    /// <summary>Chart position: the curve index.</summary>
    public double X => Index;

    /// <summary>Chart value: the drawdown in money units, below zero under the peak.</summary>
    public double Drawdown => -DrawdownMinor / 100.0;
}
