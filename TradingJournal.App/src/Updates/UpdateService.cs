/*
 * Fetches the signed feed for one interface language and judges it: UpdateFeedParser verifies the
 * signature against the trusted keys before reading anything, checks every download link against
 * the trusted domains, and UpdateCheck keeps the releases newer than the install. A stored feed
 * goes through the same judgement in Interpret, so nothing is trusted for having been saved.
 */
using TradingJournal.Core.Updates;

namespace TradingJournal.App.Updates;

/// <summary>Asks the update feed whether a newer release than the install exists.</summary>
public sealed class UpdateService
{
    private readonly HttpUpdateFeedSource _source;
    private readonly string _feedUrl;
    private readonly AppVersion _installed;
    private readonly UpdateFeedTrust _trust;

    /// <param name="source">Fetches the feed text.</param>
    /// <param name="feedUrl">The feed folder; each language's feed is <c>{language}.json</c> inside it.</param>
    /// <param name="installed">The version running now.</param>
    /// <param name="trust">The keys the feed must be signed by and the domains its downloads may use.</param>
    public UpdateService(HttpUpdateFeedSource source, string feedUrl, AppVersion installed, UpdateFeedTrust trust)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(feedUrl);
        ArgumentNullException.ThrowIfNull(trust);
        _source = source;
        _feedUrl = feedUrl;
        _installed = installed;
        _trust = trust;
    }

    /// <summary>Fetches the feed for <paramref name="language"/> and interprets it.</summary>
    public async Task<UpdateCheckResult> CheckAsync(string language)
    {
        var body = await _source.FetchAsync(new Uri(new Uri(_feedUrl), language + ".json")).ConfigureAwait(false);
        return Interpret(body, language);
    }

    /// <summary>
    /// Judges a feed text, fetched now or stored earlier. A missing, unsigned, tampered or
    /// other-language feed is <see cref="UpdateCheckOutcome.Failed"/>.
    /// </summary>
    public UpdateCheckResult Interpret(string? feed, string language)
    {
        if (!UpdateFeedParser.TryParse(feed, language, _trust, out var parsed))
        {
            return UpdateCheckResult.Failed;
        }

        var newer = UpdateCheck.NewerThan(parsed!, _installed);
        return new UpdateCheckResult(
            newer.Count == 0 ? UpdateCheckOutcome.UpToDate : UpdateCheckOutcome.UpdateAvailable, newer, feed);
    }
}
