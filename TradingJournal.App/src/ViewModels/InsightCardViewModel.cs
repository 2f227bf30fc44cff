namespace TradingJournal.App.ViewModels;

/// <summary>A pre-formatted insight card line.</summary>
public sealed record InsightCardViewModel(string Text);
