/*
 * The answers of the authorization schedule: how a call ended (AttemptClassifier) and what the
 * scheduler does next (AuthorizationSchedule.Decide).
 */
namespace TradingJournal.Core.Licensing;

/// <summary>How an authorization call ended.</summary>
public enum CallEnding
{
    /// <summary>The service answered active.</summary>
    Success,

    /// <summary>An answer that ends the authorization: revoked, activation absent or email required.</summary>
    Terminal,

    /// <summary>Any other answer.</summary>
    WithoutSuccess,
}

/// <summary>What the scheduler does now.</summary>
public enum ScheduleDecision
{
    /// <summary>No call is due.</summary>
    Nothing,

    /// <summary>Another instance's attempt is still running.</summary>
    CallInProgress,

    /// <summary>The owner of an open attempt cannot be told alive or dead; wait and look again.</summary>
    WaitAndRecheck,

    /// <summary>An attempt whose owner is gone is to be finished.</summary>
    FinishInterrupted,

    /// <summary>A counted check is due.</summary>
    Counted,

    /// <summary>A recovery check is due.</summary>
    Recovery,
}
