/*
 * What the main window needs to know about the demo journal: whether it is the open journal,
 * whether it can be offered, and the one action that opens or leaves it (both restart the app).
 */
namespace TradingJournal.App.Demo;

/// <summary>The demo journal as the main window sees it.</summary>
public sealed class DemoJournalPresence
{
    private readonly Action _action;

    public DemoJournalPresence(bool isOpen, bool isAvailable, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        IsOpen = isOpen;
        IsAvailable = isAvailable;
        _action = action;
    }

    /// <summary>Whether the open journal is the demo journal.</summary>
    public bool IsOpen { get; }

    /// <summary>Whether a demo journal can be generated for the interface language.</summary>
    public bool IsAvailable { get; }

    /// <summary>Leaves the demo journal when it is open, and opens it otherwise.</summary>
    public void Toggle() => _action();
}
