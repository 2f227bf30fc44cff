/*
 * Holds one immutable licence-state snapshot built with object initializers; only the transaction
 * identifier is required, and other members fall back when omitted.
 */
namespace TradingJournal.Core.Licensing.Runtime;

public sealed record StateRecord
{
    public required string TransactionId { get; init; }

    public RuntimeSubject Subject { get; init; } = RuntimeSubject.None;

    public RuntimeAuthorization Authorization { get; init; } =
        RuntimeAuthorization.Inactive;

    public RuntimeTime Time { get; init; } = RuntimeTime.None;

    /// <summary>
    /// Unlike the members above, this and EmailProcedure have no initializer, so an unset value is
    /// their type's default.
    /// </summary>
    public RuntimeEmailGate EmailGate { get; init; }

    public EmailProcedureBlock EmailProcedure { get; init; }
}
