namespace TradingJournal.App.Licensing;

/// <summary>
/// A behind-clock receipt coexisting with an activated subject, or the reverse.
/// </summary>
internal sealed record AuthorizationEmailCase(
    string LicenseId,
    string? ActivationId,
    string Marker,
    TradingJournal.Core.Licensing.Runtime.EmailGateReason Reason,
    TradingJournal.Core.Licensing.Runtime.EmailCapability? Capability);

/// <summary>The local half of evidence the initial setup did not complete.</summary>
internal sealed record ActivationEmailCase(
    string? Marker,
    string? IntentId,
    TradingJournal.Core.Licensing.Runtime.FrozenEnvironment Environment,
    TradingJournal.Core.Licensing.Runtime.EmailGateReason Reason,
    TradingJournal.Core.Licensing.Runtime.EmailCapability Capability,
    TradingJournal.Core.Licensing.Runtime.EmailGateSubject SubjectKind,
    string SubjectId);
