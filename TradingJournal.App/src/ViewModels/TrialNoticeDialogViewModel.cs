using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Resources;

namespace TradingJournal.App.ViewModels;

/// <summary>
/// Drives the trial-expiry notice dialog. The active wording gives
/// the days left and says a key is needed; the expired wording carries the read-only state text
/// and offers a key.
/// </summary>
public sealed partial class TrialNoticeDialogViewModel : ObservableObject
{
    /// <summary>
    /// Builds one of two wordings: this constructor is for a running trial, with days left and no
    /// key offer, while ReadOnly is for an ended trial, with a key offer.
    /// </summary>
    public TrialNoticeDialogViewModel(int daysLeft)
    {
        DaysLeft = daysLeft;
        ShowsKeyOffer = false;
        Title = Strings.DialogTitleTrialEnding;
        // The message is two lines joined with "\n": the days-left text, then the key-needed text.
        Message = Plural.TrialDaysLeft(daysLeft) + "\n" + Strings.MessageTrialKeyNeeded;
    }

    private TrialNoticeDialogViewModel(string title, string message)
    {
        Title = title;
        Message = message;
        ShowsKeyOffer = true;
    }

    /// <summary>The fixed read-only state notice.</summary>
    public static TrialNoticeDialogViewModel ReadOnly()
        => new(Strings.DialogTitleTrialEnded, Strings.MessageTrialEndedState + "\n" + Strings.MessageTrialEndedAction);

    /// <summary>
    /// Stays 0 for the ReadOnly notice, whose constructor never sets it.
    /// </summary>
    public int DaysLeft { get; }

    public bool ShowsKeyOffer { get; }

    public string Title { get; }

    public string Message { get; }

    public string CloseLabel => Strings.ActionClose;

    public event EventHandler? CloseRequested;

    /// <summary>
    /// The toolkit generates CloseCommand from this method; with no subscriber, closing does
    /// nothing.
    /// </summary>
    [RelayCommand]
    private void Close()
        => CloseRequested?.Invoke(this, EventArgs.Empty);
}
