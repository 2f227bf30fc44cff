/*
 * How one authorization call and one store conflict check ended, as the scheduler reads them to
 * decide whether the store moved, whether trouble began or ended, and what to do next.
 */
namespace TradingJournal.App.Licensing.Authorization;

/// <summary>How one authorization call ended.</summary>
internal enum AuthorizationOutcome
{
    /// <summary>The server confirmed the licence and the success was stored.</summary>
    Success,
    /// <summary>The server gave a final refusal and it was stored.</summary>
    Terminal,
    /// <summary>The call failed and the failure was counted in the store.</summary>
    Unverifiable,
    /// <summary>The call ended and was stored without counting a failure.</summary>
    NoFailure,
    /// <summary>The attempt's ending could not be written down.</summary>
    Unrecorded,
    /// <summary>The store refused to record the attempt's start.</summary>
    NotWritten,
    /// <summary>Nothing was called: the record does not allow a call now.</summary>
    NotStarted,
    /// <summary>The record moved on since the caller read it.</summary>
    StateChanged,
}

/// <summary>How one check of a conflicted store ended.</summary>
internal enum ConflictCheckOutcome
{
    /// <summary>The server recognised one candidate, which now stands alone.</summary>
    Resolved,
    /// <summary>No candidate was recognised; the first one was kept.</summary>
    ResolvedWithoutYes,
    /// <summary>A candidate went unanswered; nothing was written.</summary>
    Unanswered,
    /// <summary>The settlement could not be written.</summary>
    NotWritten,
    /// <summary>The store changed while the question was asked.</summary>
    Changed,
    /// <summary>No copy can be asked about.</summary>
    NoCandidate,
}
