/*
 * What one dispatch came back with: the server's status and body when it answered, or the kind
 * of failure that kept any answer from arriving. Only an answered dispatch carries a body.
 */
namespace TradingJournal.App.Licensing.Transport;

/// <summary>Why a dispatch brought back no answer; <see cref="None"/> when it did.</summary>
internal enum TransportFailure
{
    None,
    ConnectionRefused,
    NameUnresolved,
    TimedOut,
    TooLarge,
    Failed,
}

/// <summary>One dispatch's result.</summary>
internal sealed record TransportResponse(int HttpStatus, byte[] Body, TransportFailure Failure)
{
    /// <summary>The server answered, whatever its status said.</summary>
    public bool HasAnswer => Failure == TransportFailure.None;

    public static TransportResponse Answer(int httpStatus, byte[] body) => new(httpStatus, body, TransportFailure.None);

    public static TransportResponse Unanswered(TransportFailure failure) => new(0, [], failure);
}

/// <summary>
/// What the failures of a run of dispatches were: none, only network ones (refused, unresolved),
/// or something else. The folding rules are in DispatchSummaries.
/// </summary>
internal enum DispatchSummary
{
    None,
    NetworkOnly,
    Other,
}
