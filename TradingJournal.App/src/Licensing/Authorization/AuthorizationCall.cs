/*
 * Drives the authorization channel for one licence activation: a handshake that can open a
 * session, then Start and rotation acknowledgements that need that session, all sharing one
 * CallBudget. Each operation goes through SendAsync, which retries with a fresh nonce per try,
 * checks and interprets the reply against an AuthorizationSubject, and trusts only replies that
 * came within the budget's wait and pass ServerTimeCall.RefreshesAnchor against the anchor sampled
 * before sending. ServerTime keeps the latest accepted server time across all operations, and
 * Operations counts how many operations began.
 */
using TradingJournal.App.Licensing.Transport;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Authorization;

/// <summary>
/// Один вызов канала авторизации: трансмиссия запроса, проверка ответа, истолкование,
/// продвижение серверного времени.
///
/// Бюджет общий для всех операций вызова.
/// </summary>
internal sealed class AuthorizationCall
{
    private readonly LicensingTransport _transport;
    private readonly LicensingTrust _trust;
    private readonly CallBudget _budget;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;
    /// <summary>
    /// Licence and activation ids go into every request and into the subject each reply is checked
    /// against.
    /// </summary>
    private readonly string _licenseId;
    private readonly string _activationId;

    /// <summary>
    /// `session_id` вызова. Выставляется handshake с исходом `session_ready` и нужен
    /// каждой следующей конструкции.
    /// </summary>
    public string? SessionId { get; private set; }

    /// <summary>
    /// Верхняя граница серверного времени, принятая всеми exchange вызова.
    /// </summary>
    public DateTimeOffset? ServerTime { get; private set; }

    /// <summary>
    /// Сколько операций начал вызов; повторы внутри бюджета не считаются.
    /// </summary>
    public int Operations { get; private set; }

    public AuthorizationCall(
        LicensingTransport transport,
        LicensingTrust trust,
        CallBudget budget,
        Func<TimeSpan, CancellationToken, Task> pause,
        string licenseId,
        string activationId)
    {
        _transport = transport;
        _trust = trust;
        _budget = budget;
        _pause = pause;
        _licenseId = licenseId;
        _activationId = activationId;
    }

    /// <summary>
    /// Handshake. Исход `session_ready` выставляет <see cref="SessionId"/> из ответа.
    ///
    /// Возвращает исход ПОСЛЕДНЕГО exchange вызова; `null` значит, что бюджет исчерпан
    /// или отменён.
    /// </summary>
    public async Task<AuthorizationWireResult?> HandshakeAsync(string marker, CancellationToken token)
    {
        // The handshake id and request id stay fixed across retries; only the nonce is rebuilt per
        // attempt.
        var handshakeId = WirePrimitives.NewId();
        var requestId = WirePrimitives.NewId();

        var reply = await SendAsync(
            nonce => AuthorizationProfile.Handshake(requestId, nonce, _licenseId, _activationId,
                                                    marker, handshakeId),
            null!, token);

        // A result other than SessionReady leaves any earlier SessionId in place rather than
        // clearing it.
        if (reply?.Result is AuthorizationWireResult.SessionReady)
            SessionId = reply.SessionId;

        return reply?.Result;
    }

    /// <summary>
    /// Start: отправляет запрос с маркером и возвращает исход;
    /// `null` — бюджет исчерпан или отменён.
    /// </summary>
    public async Task<AuthorizationWireResult?> StartAsync(string marker, CancellationToken token)
    {
        var requestId = WirePrimitives.NewId();
        // Throws before any send or budget use if no handshake has yet returned SessionReady, so
        // Operations is not incremented in that case.
        var session = RequireSession();

        var reply = await SendAsync(
            nonce => AuthorizationProfile.Start(requestId, nonce, session, _licenseId, _activationId, marker),
            null!, token);

        return reply?.Result;
    }

    /// <summary>
    /// Ack ротации: подтверждение новой эпохи. Nonce свежий на каждый exchange
    /// под бюджетом. `null` — бюджет исчерпан или отменён.
    /// </summary>
    public async Task<AuthorizationWireResult?> RotationAckAsync(
        string rotationId, long generation, string successor, CancellationToken token)
    {
        var requestId = WirePrimitives.NewId();
        var session = RequireSession();

        // Only the rotation acknowledgement passes its rotation id, so its reply is checked
        // against a subject that includes it; handshake and Start use a null rotation id.
        var reply = await SendAsync(
            nonce => AuthorizationProfile.RotationAck(requestId, nonce, session, _licenseId,
                                                      _activationId, rotationId, generation, successor),
            rotationId, token);

        return reply?.Result;
    }

    private string RequireSession()
        => SessionId ?? throw new InvalidOperationException("No session before the handshake.");

    /// <summary>
    /// Exchange под общим бюджетом: новый nonce на каждую попытку, таймаут от бюджета,
    /// ответ проверяется и истолковывается по конструкции.
    /// </summary>
    private async Task<AuthorizationReply.Verified?> SendAsync(
        Func<string, WireRequest> build, string? rotationId, CancellationToken token)
    {
        // Counted once per operation before the loop, even if the budget is already exhausted and
        // nothing is sent.
        Operations++;
        var subject = new AuthorizationSubject(_licenseId, _activationId, rotationId);
        for (var tries = 0; ; tries++)
        {
            // Граница проверяется ДО построения запроса.
            if (_budget.IsExhausted) return null;
            var request = build(WirePrimitives.NewSecret());
            var timeout = _budget.NextTimeout;
            var mark = _budget.Mark();
            if (mark is null) return null;   // отметки нет: исход неизвестен
            // Якорь перед отправкой: по нему отбрасывается поздний ответ.
            var anchor = _trust.Anchor?.Sample();

            var transport = await _transport.PostAsync(request, timeout, token);
            if (transport.HasAnswer)
            {
                if (AuthorizationProfile.Interpret(transport.HttpStatus, transport.Body, request.Expected,
                                                   subject, _trust) is AuthorizationReply.Verified v
                    && _budget.IsWithinWait(mark)
                    && ServerTimeCall.RefreshesAnchor(_trust, v.ServerTime, anchor))
                {
                    // верхняя граница истории
                    if (ServerTime is not { } known || v.ServerTime > known)
                        ServerTime = v.ServerTime;

                    // A verified ServiceUnavailable still advances ServerTime but is not returned;
                    // the loop retries, and if pauses run out the operation yields null rather
                    // than that reply.
                    if (v.Result is not AuthorizationWireResult.ServiceUnavailable)
                        return v;
                }
            }

            // Example: after the first failed attempt tries is 0, so PauseBefore(0) sets the first
            // wait; a null answer ends the operation.
            var pause = _budget.PauseBefore(tries);
            if (pause is null) return null;   // паузы нет → исчерпан

            await _pause(pause.Value, token);   // отмена сбрасывается наружу и во время паузы
        }
    }
}
