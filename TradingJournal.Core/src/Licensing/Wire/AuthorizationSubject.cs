/*
 * License, activation and rotation identifiers that parsed replies must match exactly.
 */
namespace TradingJournal.Core.Licensing.Wire;

public sealed record AuthorizationSubject(
    string LicenseId,
    string ActivationId,
    string RotationId);
