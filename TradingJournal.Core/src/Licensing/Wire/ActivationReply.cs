/*
 * Models an activation reply as one of three nested outcomes that callers tell apart by type, each
 * carrying only that outcome's data.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// Activation finish outcome. <see cref="Verified"/> carries enough for the
/// client commit probe. <see cref="Invalid"/> is a definitive legitimate
/// outcome and is recorded exactly once. <see cref="Infrastructure"/> is a
/// cryptographically understood reply whose reason is not in the frozen
/// mapping set; it must NOT be recorded as validity failed.
/// </summary>
public abstract record ActivationReply
{
    /// <summary>
    /// Being private, this constructor lets only the nested records derive, so Verified, Invalid
    /// and Infrastructure cover every reply.
    /// </summary>
    private ActivationReply()
    {
    }

    public sealed record Verified(
        DateTimeOffset ServerTime,
        string SessionId,
        ActivationWireResult Result) : ActivationReply;

    public sealed record Invalid(WireRejection Reason) : ActivationReply;

    /// <summary>
    /// Keeps the HTTP status with the error.
    /// </summary>
    public sealed record Infrastructure(InfrastructureError Error, int HttpStatus)
        : ActivationReply;
}
