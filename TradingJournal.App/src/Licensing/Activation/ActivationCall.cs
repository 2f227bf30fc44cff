/*
 * Runs one activation conversation with the license server. A handshake opens a session and
 * records the session and license ids, and every later request names that session. Each request
 * goes through SendAsync, which rebuilds it with a fresh nonce every round and posts it with the
 * budget's next timeout. SendAsync tallies transport failures and accepts only verified replies
 * that arrived within the allotted wait and refreshed the trust anchor. ServiceUnavailable replies
 * and unusable rounds are retried after a budget-chosen pause until the budget runs out. A null
 * result therefore means no usable answer.
 */
namespace TradingJournal.App.Licensing.Activation;

using System;
using System.Threading;
using System.Threading.Tasks;
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing.Wire;

/// <summary>
/// One activation conversation: a handshake that opens a session, then the
/// requests that name it. Each request is retried within the call budget while
/// the service reports itself unavailable, and every verified reply inside the
/// allotted wait may raise <see cref="ServerTime"/>.
/// </summary>
internal sealed class ActivationCall(
    LicensingTransport transport,
    LicensingTrust trust,
    CallBudget budget,
    Func<TimeSpan, CancellationToken, Task> pause,
    string key)
{
    public string? SessionId { get; private set; }

    public string? LicenseId { get; private set; }

    /// <summary>
    /// The highest server instant any verified reply carried. Null until some
    /// reply seals one.
    /// </summary>
    public DateTimeOffset? ServerTime { get; private set; }

    /// <summary>The tally of transport failures across this call's requests.</summary>
    public DispatchSummary Dispatches { get; private set; }

    /// <summary>A HandshakeReady answer opens the session every later call names.</summary>
    public async Task<ActivationWireResult?> HandshakeAsync(CancellationToken token)
    {
        // Both ids are created once outside SendAsync, so every retry round reuses them while only
        // the nonce changes.
        string handshakeId = WirePrimitives.NewId();
        string requestId = WirePrimitives.NewId();
        ActivationReply.Verified? reply = await SendAsync(
            nonce => ActivationProfile.Handshake(requestId, nonce, handshakeId, key), token);
        // Only a HandshakeReady reply sets SessionId and LicenseId. Any other answer leaves them
        // null, so later requests throw from RequireSession.
        if (reply?.Result is ActivationWireResult.HandshakeReady ready)
        {
            SessionId = reply.SessionId;
            LicenseId = ready.LicenseId;
        }

        return reply?.Result;
    }

    public async Task<ActivationWireResult?> StartAsync(
        string marker,
        string intentId,
        string computerName,
        CancellationToken token)
    {
        string requestId = WirePrimitives.NewId();
        string session = RequireSession();
        ActivationReply.Verified? reply = await SendAsync(
            nonce => ActivationProfile.Start(requestId, nonce, session, key, marker, intentId, computerName),
            token);
        return reply?.Result;
    }

    public async Task<ActivationWireResult?> RotationAckAsync(
        string intentId,
        string successor,
        CancellationToken token)
    {
        string requestId = WirePrimitives.NewId();
        string session = RequireSession();
        ActivationReply.Verified? reply = await SendAsync(
            nonce => ActivationProfile.RotationAck(requestId, nonce, session, key, intentId, successor),
            token);
        return reply?.Result;
    }

    public async Task<ActivationWireResult?> ReceiptAckAsync(
        string activationId,
        string marker,
        CancellationToken token)
    {
        string requestId = WirePrimitives.NewId();
        string session = RequireSession();
        ActivationReply.Verified? reply = await SendAsync(
            nonce => ActivationProfile.ReceiptAck(requestId, nonce, session, key, activationId, marker),
            token);
        return reply?.Result;
    }

    public async Task<ActivationWireResult?> ResendAsync(string marker, string intentId, CancellationToken token)
    {
        string requestId = WirePrimitives.NewId();
        string session = RequireSession();
        ActivationReply.Verified? reply = await SendAsync(
            nonce => ActivationProfile.Resend(requestId, nonce, session, key, marker, intentId),
            token);
        return reply?.Result;
    }

    /// <summary>
    /// Guards every request after the handshake: calling one without a session throws instead of
    /// sending.
    /// </summary>
    private string RequireSession()
        => SessionId ?? throw new InvalidOperationException("No session before the handshake.");

    private async Task<ActivationReply.Verified?> SendAsync(
        Func<string, WireRequest> build,
        CancellationToken token)
    {
        // The round number is passed to PauseBefore so the budget can choose the wait before the
        // next attempt.
        for (int round = 0; !budget.IsExhausted; round++)
        {
            // The request is built anew each round, so each attempt carries a fresh nonce.
            WireRequest request = build(WirePrimitives.NewSecret());
            TimeSpan timeout = budget.NextTimeout;
            // When Mark returns null, the call ends with no answer before anything is sent.
            long? start = budget.Mark();
            if (start is null)
            {
                return null;
            }

            // Sampled just before posting, this is what RefreshesAnchor compares the reply's
            // server time against. It is null when the trust holds no anchor.
            long? exchangeStart = trust.Anchor?.Sample();

            TransportResponse response = await transport.PostAsync(request, timeout, token);
            // Failures accumulate into Dispatches across every round of every request made through
            // this call.
            Dispatches = DispatchSummaries.With(Dispatches, response.Failure);

            // A reply counts only while its exchange stayed inside the
            // allotted wait and refreshed the anchor. A later call's instant
            // replaces the last only when it is higher.
            if (response.HasAnswer)
            {
                // Interpretation checks the reply against the request's expected values, the trust
                // and the current LicenseId, which stays null until a handshake succeeds.
                ActivationReply.Verified? candidate =
                    ActivationProfile.Interpret(response.HttpStatus, response.Body, request.Expected, trust, LicenseId)
                        as ActivationReply.Verified;
                if (candidate is not null
                    && budget.IsWithinWait(start)
                    && ServerTimeCall.RefreshesAnchor(trust, candidate.ServerTime, exchangeStart))
                {
                    // Server time is raised even by a ServiceUnavailable reply, as long as that
                    // reply was verified, timely and refreshed the anchor.
                    if (ServerTime is not { } carried || candidate.ServerTime > carried)
                    {
                        ServerTime = candidate.ServerTime;
                    }

                    // An unavailable service is asked again; every other
                    // answer is the call's answer.
                    if (candidate.Result is not ActivationWireResult.ServiceUnavailable)
                    {
                        return candidate;
                    }
                }
            }

            // A null pause means the budget allows no further round, so the call ends unanswered.
            if (budget.PauseBefore(round) is not { } wait)
            {
                return null;
            }

            await pause(wait, token);
        }

        // Reached when the budget reports exhaustion before a new round starts.
        return null;
    }
}
