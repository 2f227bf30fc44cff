namespace TradingJournal.App.ViewModels;

/// <summary>
/// A tag category shown on Trade Details, carrying the category name above its tags.
/// </summary>
/// <param name="GroupName">The tag category name (e.g. "Entry", "Emotion").</param>
/// <param name="TagNames">The displayable tag names within that category.</param>
public sealed record TradeDetailsTagGroup(string GroupName, IReadOnlyList<string> TagNames);
