/*
 * Holds the three secrets returned together when an email confirmation starts.
 */
namespace TradingJournal.Core.Licensing.Wire;

public sealed record EmailStartSecrets(
    string ProcedureId,
    string StatusSecret,
    string DeliverySecret);
