/*
 * Tag name normalisation and merge chains.
 */
using TradingJournal.Core.Domain;
using TradingJournal.Core.Tags;

namespace TradingJournal.Tests.Core;

public class TagsTests
{
    /// <summary>
    /// Normalize lowercases and drops spaces, "+" and "-", so " - " comes out empty. FindEquivalent
    /// compares within the given group only. "late-entry" in group 1 therefore matches Id 2
    /// ("Late_Entry", group 1), so underscores are ignored too, and never Id 1, which sits in group
    /// 2.
    /// </summary>
    [Fact]
    public void TagName_matches_names_that_differ_only_in_case_and_punctuation_within_a_group()
    {
        Tag[] existing =
        [
            new() { Id = 1, TagGroupId = 2, Name = "Late Entry" },
            new() { Id = 2, TagGroupId = 1, Name = "Late_Entry" },
        ];

        Assert.Equal(("breakoutlong", "brev", ""), (TagName.Normalize("Breakout Long"), TagName.Normalize("B+REV"), TagName.Normalize(" - ")));
        Assert.Equal(2, TagName.FindEquivalent("late-entry", 1, existing)?.Id);
        // A name that normalizes to empty finds no match, even against another name that also
        // normalizes to empty.
        Assert.Null(TagName.FindEquivalent("---", 1, [new() { TagGroupId = 1, Name = "+++" }]));
    }

    [Fact]
    public void TagMerge_follows_chains_stops_cycles_and_refuses_bad_merges()
    {
        // Tags 1 → 2 → 3 form a chain ending at 3, while 4 and 5 point at each other.
        Tag[] tags =
        [
            new() { Id = 1, MergedIntoId = 2 }, new() { Id = 2, MergedIntoId = 3 }, new() { Id = 3 },
            new() { Id = 4, MergedIntoId = 5 }, new() { Id = 5, MergedIntoId = 4 },
        ];
        var links = new Dictionary<int, int?> { [1] = 2, [2] = 3 };

        var effective = TagMerge.ResolveEffectiveIds(tags);

        // Every tag in the chain resolves to 3. In the 4/5 cycle each tag resolves to the other
        // instead of looping forever.
        Assert.Equal([3, 3, 3, 5, 4], Enumerable.Range(1, 5).Select(id => effective[id]));
        // Following the links from 1 reaches 3 (1 → 2 → 3), so this pair reports a cycle; the
        // reverse pair at the next line does not.
        Assert.True(TagMerge.WouldCreateCycle(3, 1, links));
        Assert.False(TagMerge.WouldCreateCycle(1, 3, links));
        // A merge across tag groups is refused, and so is a tag merged into itself.
        Assert.False(TagMerge.CanMerge(new Tag { Id = 1, TagGroupId = 1 }, new Tag { Id = 2, TagGroupId = 2 }));
        Assert.False(TagMerge.CanMerge(tags[0], tags[0]));
    }
}
