namespace TradingJournal.App.ViewModels;

/// <summary>A time zone, shown as a display name plus its id.</summary>
public sealed record TimeZoneOption(string Id, string Label);
