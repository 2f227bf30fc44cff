/*
 * Runs the e-mail verification procedure as two exchanges over one shared CallBudget: first a
 * handshake asking for server time, then, only if that reports TimeReady, the caller's request.
 * Both exchanges go through SendOneAsync, which rebuilds the request with a fresh secret on each
 * try, posts it with the budget's next timeout, and accepts a verified reply only if it came
 * within the budget's wait and ServerTimeCall.RefreshesAnchor agrees with the anchor sampled
 * before sending. Accepted replies raise ServerTime, which never moves backwards across the two
 * exchanges.
 */
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Email;

/// <summary>
/// Один вызов процедуры проверки почты. Сначала идёт handshake — просьба о времени.
/// Если она получает `TimeReady`, процедура делает ровно один exchange с переданным запросом.
/// Бюджет общий для обоих exchange.
/// </summary>
internal sealed class EmailProcedureCall
{
    private readonly LicensingTransport _transport;
    private readonly LicensingTrust _trust;
    private readonly CallBudget _budget;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;

    /// <summary>
    /// Верхняя граница серверного времени, принятая всеми exchange процедуры.
    /// </summary>
    public DateTimeOffset? ServerTime { get; private set; }

    public EmailProcedureCall(
        LicensingTransport transport,
        LicensingTrust trust,
        CallBudget budget,
        Func<TimeSpan, CancellationToken, Task> pause)
    {
        _transport = transport;
        _trust = trust;
        _budget = budget;
        _pause = pause;
    }

    /// <summary>
    /// Исход процедуры. `null` — бюджет исчерпан или отменён, либо просьба о времени
    /// не получила `TimeReady`. Иначе это исход последнего exchange процедуры.
    /// </summary>
    public async Task<EmailReply.Verified?> SendAsync(
        Func<string, WireRequest> build, string procedureId, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(build);

        // Both ids are fixed for the whole handshake, so retries resend the same ids and only the
        // nonce changes.
        var handshakeId = WirePrimitives.NewId();
        var handshakeRequestId = WirePrimitives.NewId();

        // Interpretation gets the handshake id here and the procedure id only in the second
        // exchange, so each reply is checked against the exchange that produced it.
        var v0 = await SendOneAsync(nonce => EmailProcedureProfile.Handshake(handshakeRequestId, nonce, handshakeId),
                                    handshakeId, null!, token);

        // Время не готово → процедуры нет.
        if (v0?.Result is not EmailWireResult.TimeReady) return null;

        return await SendOneAsync(build, null!, procedureId, token);
    }

    /// <summary>
    /// Один exchange процедуры: повторы внутри бюджета, проверка ответа, истолкование,
    /// продвижение серверного времени.
    /// </summary>
    private async Task<EmailReply.Verified?> SendOneAsync(
        Func<string, WireRequest> build, string handshakeId, string procedureId, CancellationToken token)
    {
        // Holds the last accepted ServiceUnavailable reply; it is returned when the budget or
        // pauses run out, so a caller may get a verified ServiceUnavailable rather than null.
        EmailReply.Verified? exhaustion = null;
        for (var tries = 0; ; tries++)
        {
            if (_budget.IsExhausted) return exhaustion;

            var request = build(WirePrimitives.NewSecret());
            var timeout = _budget.NextTimeout;
            var mark = _budget.Mark();
            if (mark is null) return null;   // отметки нет: исход неизвестен
            // Sampled before the post so the reply is judged against the anchor as it stood when
            // the request left.
            var anchor = _trust.Anchor?.Sample();

            var transport = await _transport.PostAsync(request, timeout, token);
            if (transport.HasAnswer)
            {
                if (EmailProcedureProfile.Interpret(transport.HttpStatus, transport.Body, request.Expected,
                                                    _trust, handshakeId, procedureId) is EmailReply.Verified v)
                {
                    // Поздний ответ вне ожидания или при сменившемся якоре не принимается.
                    if (_budget.IsWithinWait(mark) && ServerTimeCall.RefreshesAnchor(_trust, v.ServerTime, anchor))
                    {
                        // Example: with ServerTime at T, a reply stamped two seconds before T is
                        // still returned but leaves ServerTime at T.
                        if (ServerTime is not { } known || v.ServerTime > known)
                            ServerTime = v.ServerTime;   // вызов — верхняя граница истории

                        if (v.Result is not EmailWireResult.ServiceUnavailable)
                            return v;

                        exhaustion = v;   // повтор может улучшить исход
                    }
                }
            }

            // tries counts from zero, so the wait before the first retry comes from
            // PauseBefore(0).
            if (_budget.PauseBefore(tries) is not { } pause) return exhaustion;   // паузы нет → исчерпан

            await _pause(pause, token);   // отмена сбрасывается наружу и во время паузы
        }
    }
}
