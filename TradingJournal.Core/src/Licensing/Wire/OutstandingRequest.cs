namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// The request an answer must echo: its profile, route, id, nonce, body hash and session.
/// </summary>
/// <param name="SessionId">Null on the handshake, which carries no session.</param>
public sealed record OutstandingRequest(
    string Profile,
    string Route,
    string RequestId,
    string Nonce,
    string RequestHash,
    string? SessionId,
    bool IsHandshake);
