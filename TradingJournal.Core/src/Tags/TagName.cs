/*
 * Reduces tag names to a comparison key of lowercase letters and digits, and uses that key to find
 * an existing tag in the same group that a typed name duplicates.
 */
using TradingJournal.Core.Domain;

namespace TradingJournal.Core.Tags;

/// <summary>
/// Name normalization for tags. Pure, nothing beyond the Tag read model. All methods are deterministic and side-effect-free.
/// </summary>
public static class TagName
{
    /// <summary>
    /// Normalizes a tag name: removes all whitespace, hyphens/dashes,
    /// underscores, and common punctuation; lowercases.
    /// "Breakout Long" → "breakoutlong"
    /// "trend-day" → "trendday"
    /// "B+REV" → "brev"
    /// "Late_Entry" → "lateentry"
    /// </summary>
    public static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // The buffer is sized to the input because each kept character takes one slot; unused
        // slots are filled with NUL and trimmed off afterwards. Example: "a-b" writes a and b,
        // leaves one NUL slot, and returns "ab".
        return string.Create(name.Length, name, static (Span<char> span, string source) =>
        {
            int i = 0;
            foreach (char c in source)
            {
                // Remove whitespace, hyphens, underscores, and common punctuation.
                if (char.IsLetterOrDigit(c))
                {
                    span[i++] = char.ToLowerInvariant(c);
                }
            }
            span[i..].Fill('\0');
        }).TrimEnd('\0');
    }

    /// <summary>
    /// Returns the first tag in <paramref name="existing"/> whose name, within
    /// the same <paramref name="tagGroupId"/>, normalizes to the same string as
    /// <paramref name="typedName"/>, or null if none does.
    /// </summary>
    public static Tag? FindEquivalent(string typedName, int tagGroupId, IEnumerable<Tag> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);

        string normalized = Normalize(typedName);
        // A name with no letters or digits never matches anything, not even another such name.
        if (normalized.Length == 0)
        {
            return null;
        }

        // Each existing name is normalized again on every call, and the first match in enumeration
        // order is returned.
        return existing.FirstOrDefault(
            tag => tag.TagGroupId == tagGroupId
                && Normalize(tag.Name) == normalized);
    }
}
