/*
 * Turns an authorization service answer into a CallEnding, and sends interrupted attempts to the
 * attempt finalizer, so callers classify and close out attempts in one place.
 */
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Core.Licensing;

/// <summary>
/// Maps the authorization service's answer to the way the call ended.
/// </summary>
public static class AttemptClassifier
{
    /// <summary>
    /// Only Active counts as success. Revoked, ActivationAbsent and EmailRequired are terminal. Any
    /// value not listed falls to WithoutSuccess through the discard.
    /// </summary>
    public static CallEnding Classify(AuthorizationWireResult result) => result switch
    {
        AuthorizationWireResult.Active => CallEnding.Success,

        // Terminal answers end the authorization.
        AuthorizationWireResult.Revoked or AuthorizationWireResult.ActivationAbsent
            or AuthorizationWireResult.EmailRequired => CallEnding.Terminal,

        // Every other answer ends the call without success.
        _ => CallEnding.WithoutSuccess,
    };

    /// <summary>
    /// Finalizes an interrupted attempt through <see cref="AttemptFinalizer.FinalizeInterrupted"/> and
    /// returns the updated record.
    /// </summary>
    public static RuntimeRecord EndWithoutSuccess(RuntimeRecord record, DateTimeOffset now) =>
        AttemptFinalizer.FinalizeInterrupted(record, now);
}
