namespace TradingJournal.App.ViewModels;

// Outcome handed back to the caller after the user finishes the dialog.
public sealed record AccountCopyOutcome(
    int TargetAccountId,
    string TargetName,
    TradingJournal.Data.AccountCopyResult Result);
