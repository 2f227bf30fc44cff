/*
 * Groups trades into labelled breakdown rows and filters trades by tag. Slice sends every trade to
 * each distinct key its selector yields and hands each bucket to TradeMetrics.Calculate. It can
 * also append a row for keyless trades, then orders the rows by net P&L. WithAllTags works on its
 * own, keeping trades whose tags, after an optional rollup mapping, include every selected tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Analytics;

/// <summary>
/// One row of a breakdown table -- a label (ticker, rule, setup name...) and the <see cref="TradeMetrics"/>
/// of every trade that carries it. A plain record, not a generic <c>(string Label, TradeMetrics Metrics)</c>
/// tuple, so a caller binding this to a grid column names the fields rather than counting positions.
/// </summary>
public sealed record TradeSlice(string Label, TradeMetrics Metrics);

/// <summary>
/// Building breakdown tables and trade subsets from a set of trades -- the "by ticker", "by rule",
/// "wins" and "losses" tables the dashboard shows, computed here so every surface (the journal, the
/// export) slices the same way rather than each re-deriving its own idea of "by rule".
/// </summary>
public static class TradeSlicer
{
    /// <summary>
    /// Groups <paramref name="trades"/> by whatever <paramref name="keysOf"/> says each one belongs to and
    /// computes <see cref="TradeMetrics"/> for each group. A trade can have MORE THAN ONE key (a trade
    /// carrying several tags) and so shows up in that many groups -- which is why the per-slice metrics do
    /// not add back up to the all-trades metrics (a winning four-tag trade's net P&amp;L counts once in the
    /// total but four times across the "by tag" table).
    /// </summary>
    /// <remarks>
    /// <paramref name="unclassifiedLabel"/> null (the default) drops a trade with no keys rather than
    /// bucketing it, which is right for the "by tag" case (an untagged trade is not a tag).
    /// <paramref name="labelOf"/> receives exactly the keys <paramref name="keysOf"/> returned, so a row's
    /// Label is whatever that table means by the key, and the unclassified slice's <c>Label</c> is just
    /// <paramref name="unclassifiedLabel"/> itself.
    /// </remarks>
    public static IReadOnlyList<TradeSlice> Slice<TKey>(
        IEnumerable<Trade> trades,
        Func<Trade, IEnumerable<TKey>> keysOf,
        Func<TKey, string> labelOf,
        string? unclassifiedLabel = null)
        where TKey : notnull
    {
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(keysOf);
        ArgumentNullException.ThrowIfNull(labelOf);

        // Buckets use TKey's default equality, so labelOf runs once per distinct key; two keys
        // that map to the same label still give two rows.
        var groups = new Dictionary<TKey, List<Trade>>();
        var unclassified = new List<Trade>();

        foreach (var trade in trades)
        {
            var hadAnyKey = false;
            // Distinct stops a trade from landing twice in one bucket when the selector repeats a
            // key, which would double its weight in that slice's metrics.
            foreach (var key in keysOf(trade).Distinct())
            {
                hadAnyKey = true;
                if (!groups.TryGetValue(key, out var bucket))
                {
                    groups[key] = bucket = [];
                }
                bucket.Add(trade);
            }
            // A trade counts as unclassified only when its selector yields nothing at all. It is
            // collected even when no unclassified row will be emitted.
            if (!hadAnyKey)
            {
                unclassified.Add(trade);
            }
        }

        // Calculate drops trades with no net P&L, so a bucket made only of such trades still
        // appears, as the all-zero Empty row.
        var slices = groups
            .Select(group => new TradeSlice(labelOf(group.Key), TradeMetrics.Calculate(group.Value)))
            .ToList();
        // The unclassified row joins the same sort as every other row rather than being pinned
        // last.
        if (unclassifiedLabel is not null && unclassified.Count > 0)
        {
            slices.Add(new TradeSlice(unclassifiedLabel, TradeMetrics.Calculate(unclassified)));
        }

        // Biggest net P&L first. Ties -- routine when several slices share a P&L -- fall back to label
        // order, so the table order does not depend on the order the groups were built in.
        return slices
            .OrderByDescending(slice => slice.Metrics.NetPnlMinor)
            .ThenBy(slice => slice.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Trades carrying EVERY ONE of <paramref name="tagIds"/> -- an intersection filter, not a union. An
    /// empty <paramref name="tagIds"/> returns every trade unchanged, which is what the filter looks like
    /// before any tag is ticked.
    /// </summary>
    public static IReadOnlyList<Trade> WithAllTags(
        IEnumerable<Trade> trades,
        IReadOnlyCollection<int> tagIds,
        IReadOnlyDictionary<int, int>? effectiveTagIds = null)
    {
        ArgumentNullException.ThrowIfNull(trades);
        ArgumentNullException.ThrowIfNull(tagIds);
        if (tagIds.Count == 0)
        {
            // Even the unfiltered case returns a new list rather than the caller's enumerable.
            return trades.ToList();
        }

        // Both the selected ids and each trade's own ids are compared by their effective tag, so picking a
        // parent tag also matches a trade tagged only with one of its descendants. With no rollup map each
        // id is its own effective tag.
        int EffectiveOf(int tagId) =>
            effectiveTagIds is not null && effectiveTagIds.TryGetValue(tagId, out var effective) ? effective : tagId;

        // Each id goes through one map lookup, not a chain, and the set collapses duplicates. With
        // a map of 5→1, selecting 1, or both 1 and 5, requires only effective tag 1, which a trade
        // tagged only 5 satisfies.
        var required = tagIds.Select(EffectiveOf).ToHashSet();
        // IsSubsetOf needs every required id to appear among the trade's effective ids; extra tags
        // on the trade do not matter.
        return trades.Where(trade => required.IsSubsetOf(trade.TagIds.Select(EffectiveOf))).ToList();
    }
}
