/*
 * Posts licensing request bodies to the service over HttpClient and hands back what came of each
 * one as a TransportResponse. Every post carries its own timeout; a refused connection, an
 * unresolved name, a timeout and an oversized reply each become a failure kind instead of an
 * exception, while the caller's own cancellation still reaches the caller.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing.Transport;

/// <summary>One route to the licensing service. Several transports may share one handler.</summary>
internal sealed class LicensingTransport : IDisposable
{
    private readonly HttpClient _client;
    private readonly int _maxResponseBytes;
    private readonly TimeProvider _timers;

    /// <param name="maxResponseBytes">The largest reply read; a longer one counts as no answer.</param>
    /// <param name="timers">Times each post's timeout; the system's when null.</param>
    public LicensingTransport(Uri baseAddress, HttpMessageHandler handler, int maxResponseBytes = 49152,
        TimeProvider? timers = null)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        ArgumentNullException.ThrowIfNull(handler);
        // The handler is shared between transports, so disposing one transport leaves it open.
        _client = new HttpClient(handler, disposeHandler: false)
        {
            BaseAddress = baseAddress,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _maxResponseBytes = maxResponseBytes;
        _timers = timers ?? TimeProvider.System;
    }

    /// <summary>The handler the transports of one process share.</summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler();

    public Task<TransportResponse> PostAsync(WireRequest request, TimeSpan timeout, CancellationToken token)
        => PostAsync(request.Path, request.Body, timeout, token);

    public async Task<TransportResponse> PostAsync(string path, byte[] body, TimeSpan timeout, CancellationToken token)
    {
        using var timer = new CancellationTokenSource(timeout, _timers);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timer.Token);
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        try
        {
            using var response = await _client.PostAsync(path, content, linked.Token).ConfigureAwait(false);
            // A declared length over the cap is refused before anything is read.
            if (response.Content.Headers.ContentLength > _maxResponseBytes)
            {
                return TransportResponse.Unanswered(TransportFailure.TooLarge);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, linked.Token).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > _maxResponseBytes)
                {
                    return TransportResponse.Unanswered(TransportFailure.TooLarge);
                }

                buffer.Write(chunk, 0, read);
            }

            return TransportResponse.Answer((int)response.StatusCode, buffer.ToArray());
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return TransportResponse.Unanswered(TransportFailure.TimedOut);
        }
        catch (HttpRequestException exception)
        {
            return TransportResponse.Unanswered(FailureOf(exception));
        }
        catch (IOException)
        {
            return TransportResponse.Unanswered(TransportFailure.Failed);
        }
    }

    public void Dispose() => _client.Dispose();

    private static TransportFailure FailureOf(HttpRequestException exception)
    {
        if (exception.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return TransportFailure.NameUnresolved;
        }

        return exception.InnerException is SocketException { SocketErrorCode: var code }
            ? code switch
            {
                SocketError.ConnectionRefused => TransportFailure.ConnectionRefused,
                SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => TransportFailure.NameUnresolved,
                _ => TransportFailure.Failed,
            }
            : TransportFailure.Failed;
    }
}
