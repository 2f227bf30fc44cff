namespace TradingJournal.Core.Discipline;

/// <summary>Max position size parameters.</summary>
public sealed record MaxPositionSizeParams(double MaxQuantity);

/// <summary>Size above median parameters.</summary>
public sealed record SizeAboveMedianParams(double Factor, int LookbackTrades);

/// <summary>Revenge trade parameters.</summary>
public sealed record RevengeTradeParams(int MinutesAfterLoss);

/// <summary>Max trades per day parameters.</summary>
public sealed record MaxTradesPerDayParams(int MaxCount);

/// <summary>Trading hours parameters.</summary>
public sealed record TradingHoursParams(TimeOnly From, TimeOnly To, string TimeZoneId);

/// <summary>Entry without plan parameters.</summary>
public sealed record EntryWithoutPlanParams(bool RequirePattern, bool RequireChecklist);

/// <summary>Size up after losses parameters.</summary>
public sealed record SizeUpAfterLossesParams(int ConsecutiveLosses);
