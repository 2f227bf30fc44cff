/*
 * Follows the links from each tag to the tag it was merged into. ResolveEffectiveIds copies the
 * links into a snapshot and walks each id with Follow. CanMerge and WouldCreateCycle check a
 * proposed merge before it is stored. Each walk tracks the ids it has visited, so a looping chain
 * still ends.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Tags;

/// <summary>
/// Pure helpers for tag merging. Resolution follows the alias chain
/// (source.MergedIntoId → target; target may itself be merged) and never
/// rewrites any trade's TradeTag — aliasing happens at read time.
/// </summary>
public static class TagMerge
{
    /// <summary>
    /// Resolves every tag id to its ultimate effective id by following the
    /// MergedIntoId chain to a terminal tag (a tag with no outgoing merge).
    /// Iterative and cycle-safe: a cyclic chain resolves to the id at which
    /// the cycle is first detected, so the walk always terminates.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ResolveEffectiveIds(IEnumerable<Tag> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);

        var mergedInto = new Dictionary<int, int?>();
        foreach (Tag tag in tags)
        {
            // If two tags share an Id, the later one's link wins.
            mergedInto[tag.Id] = tag.MergedIntoId;
        }

        var resolved = new Dictionary<int, int>(mergedInto.Count);
        foreach (int id in mergedInto.Keys)
        {
            // Example: links 1→2 and 2→3, with 3 unmerged, give 1→3, 2→3 and 3→3. A link to an id
            // not among the tags ends the walk there, so that unknown id appears as a value.
            resolved[id] = Follow(id, mergedInto);
        }

        return resolved;
    }

    /// <summary>
    /// A tag can be merged into another only within the same TagGroup — the
    /// merge picker filters by group for exactly this reason — and never into
    /// itself. Cross-group merges are rejected here, at the service layer,
    /// because the combo boxes only constrain the UI.
    /// </summary>
    public static bool CanMerge(Tag source, Tag target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        return source.Id != target.Id && source.TagGroupId == target.TagGroupId;
    }

    /// <summary>
    /// Whether merging <paramref name="sourceId"/> into <paramref name="targetId"/>
    /// would introduce a cycle into the merge chain. <paramref name="mergedInto"/>
    /// is a tag-id → merged-into-id snapshot (same shape as the one
    /// <see cref="ResolveEffectiveIds"/> consumes internally). Iterative and
    /// cycle-safe: a pre-existing cycle in <paramref name="mergedInto"/> is
    /// reported if — and only if — the proposed merge would route the walk
    /// through it to <paramref name="sourceId"/>.
    /// </summary>
    public static bool WouldCreateCycle(int sourceId, int targetId, IReadOnlyDictionary<int, int?> mergedInto)
    {
        int current = targetId;
        var seen = new HashSet<int>();

        // The walk stops at an id with no entry or no link, or when an id repeats, which means it
        // entered a loop that does not pass through the source.
        while (mergedInto.TryGetValue(current, out int? next) && next is { } forward && seen.Add(current))
        {
            if (forward == sourceId)
            {
                return true;
            }

            current = forward;
        }

        // Reached when the walk ends without meeting the source as a link; ending on the source
        // still counts as a cycle, for example when the target is the source and has no link of
        // its own.
        return current == sourceId;
    }

    private static int Follow(int start, IReadOnlyDictionary<int, int?> mergedInto)
    {
        int current = start;
        // Seed with a HashSet so we have O(1) cycle membership checks and
        // can safely diagnose any self-referential cycle in the dataset.
        var seen = new HashSet<int> { current };

        while (mergedInto.TryGetValue(current, out int? next) && next is { } forward)
        {
            // Example: links 1→2 and 2→1, starting at 1, step to 2 and then find 1 already seen,
            // so 1 resolves to 2.
            if (!seen.Add(forward))
            {
                // Cycle encountered: stop at the id where it was first seen.
                return current;
            }

            current = forward;
        }

        return current;
    }
}
