/*
 * Reads the update feed over HTTP. A refused connection, a timeout or an error status all come
 * back as null, which the service reports as a failed check.
 */
using System.Net.Http;

namespace TradingJournal.App.Updates;

/// <summary>Fetches the feed text from its address.</summary>
public sealed class HttpUpdateFeedSource
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The body at <paramref name="address"/>, or null when it could not be read.</summary>
    public async Task<string?> FetchAsync(Uri address)
    {
        try
        {
            using var response = await Client.GetAsync(address).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
