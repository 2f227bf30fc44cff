/*
 * Models a block read as one of two cases.
 */
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing.Email;

/// <summary>
///  Результат чтения блока процедуры e-mail: блок готов (<see cref="Ready"/>) вместе с
///  идентификатором транзакции, либо не прочитан (<see cref="NotRead"/>).
/// </summary>
internal abstract record EmailBlockReading
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so matching NotRead and Ready
    /// covers every case.
    /// </summary>
    private EmailBlockReading() {}
    public sealed record NotRead : EmailBlockReading;
    public sealed record Ready(string TransactionId, EmailProcedureBlock Block) : EmailBlockReading;
}
