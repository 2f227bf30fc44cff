/*
 * Closed set of authorization reply outcomes: verified result with server time and session, a
 * rejection reason, or an infrastructure error with its HTTP status.
 */
namespace TradingJournal.Core.Licensing.Wire;

public abstract record AuthorizationReply
{
    private AuthorizationReply()
    {
    }

    public sealed record Verified(
        DateTimeOffset ServerTime,
        string? SessionId,
        AuthorizationWireResult Result) : AuthorizationReply;

    public sealed record Invalid(WireRejection Reason) : AuthorizationReply;

    public sealed record Infrastructure(
        InfrastructureError Error,
        int HttpStatus) : AuthorizationReply;
}
