/*
 * Asks the server for a signed time under a shared call budget, retrying with pauses the budget
 * chooses. EnsureAnchorAsync runs one such call only when trusted time is needed and the anchor is
 * not live, and feeds a verified answer into the anchor. Dispatches accumulates what kinds of
 * transport failure the attempts met, for the caller to merge with other summaries.
 */
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing;

// One signed question about the server's clock. An answer is either verified against the keys or ignored; with the budget spent, no mark taken or no pause left, the clock stays unverified and nothing is returned.
internal sealed class ServerTimeCall
{

    private readonly LicensingTransport _transport;

    private readonly LicensingTrust _trust;

    private readonly CallBudget _budget;

    private readonly Func<TimeSpan, CancellationToken, Task> _pause;

    private readonly Func<long> _monotonic;


    public ServerTimeCall(LicensingTransport transport, LicensingTrust trust, CallBudget budget, Func<TimeSpan, CancellationToken, Task> pause, Func<long> monotonic) { _transport = transport; _trust = trust; _budget = budget; _pause = pause; _monotonic = monotonic; }

    /// <summary>
    /// Folded after every attempt, including ones that got an answer.
    /// </summary>
    public DispatchSummary Dispatches { get; private set; }

    public static async Task<DispatchSummary> EnsureAnchorAsync(LicensingTransport transport, LicensingTrust trust, CallBudget budget, Func<TimeSpan, CancellationToken, Task> pause, CancellationToken token)
    {
        if (!trust.NeedsTrustedTime || trust.Anchor is not { IsLive: false } anchor) { return DispatchSummary.None; }
        var call = new ServerTimeCall(transport, trust, budget, pause, anchor.Sample);
        // The anchor's own Sample is the monotonic source, so the sent and received stamps sit on
        // the anchor's timeline.
        if (await call.AskAsync(token) is { } verified) { anchor.Accept(verified.ServerTime, verified.SentAtMonotonicMs, verified.ReceivedAtMonotonicMs, true); }
        return call.Dispatches;
    }

    // Without the need for trusted time there is nothing to refresh; otherwise a server time seen on another call refreshes the anchor without moving its base.
    public static bool RefreshesAnchor(LicensingTrust trust, DateTimeOffset serverTime, long? sent) => !trust.NeedsTrustedTime || trust.Anchor is { } anchor && sent is { } value && anchor.Accept(serverTime, value, anchor.Sample(), false);

    public async Task<VerifiedServerTime?> AskAsync(CancellationToken token)
    {
        var retry = 0;
        while (true)
        {
            if (_budget.IsExhausted) { return null; }
            // A new nonce for each attempt is passed to Interpret, so a reply is checked against
            // the request just sent.
            var nonce = WirePrimitives.NewSecret();
            var body = TimeProfile.Request(nonce);
            var timeout = _budget.NextTimeout;
            var mark = _budget.Mark();
            if (mark is null) { return null; }
            // Taken after the budget mark and just before posting, so the span from sent to
            // received covers the whole round trip.
            var sent = _monotonic();
            var response = await _transport.PostAsync("/v1/time", body, timeout, token);
            Dispatches = Dispatches.With(response.Failure);
            var retryable = true;
            if (response.HasAnswer)
            {
                var reply = TimeProfile.Interpret(response.HttpStatus, response.Body, nonce, _trust);
                var received = _monotonic();
                // A reply that verifies but arrives after the budget's wait for this mark is
                // discarded and the loop may retry.
                if (reply is TimeReply.Verified verified && _budget.IsWithinWait(mark)) { return new VerifiedServerTime(verified.ServerTime, sent, received); }
                // Only a NotTime reply that forbids retry stops the loop; unverified or other
                // replies may be retried.
                retryable = reply is not TimeReply.NotTime { Retry: false };
            }
            // retry counts pauses already taken, so the first pause is asked for with 0.
            if (!retryable || _budget.PauseBefore(retry) is not { } wait) { return null; }
            await _pause(wait, token);
            retry++;
        }
    }
}
