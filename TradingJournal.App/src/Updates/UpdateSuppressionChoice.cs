/*
 * Turns the update dialog's "don't remind" tick box into what must be recorded: nothing when the
 * tick stands as it opened, otherwise the new state.
 */
namespace TradingJournal.App.Updates;

/// <summary>What the update dialog's "don't remind" answer changes.</summary>
public static class UpdateSuppressionChoice
{
    /// <summary>
    /// Null when <paramref name="dontRemind"/> equals the state the dialog opened with; otherwise
    /// whether the offered version is now silenced.
    /// </summary>
    public static bool? Decide(bool openedSilenced, bool dontRemind) =>
        openedSilenced == dontRemind ? null : dontRemind;
}
