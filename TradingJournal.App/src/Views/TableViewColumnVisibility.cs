/*
 * Works out where hidden columns go back so they keep the relative order they had originally,
 * comparing items with the default equality comparer. FindInsertionIndex gives one column's index
 * among the visible columns, while RestoreFullOrder merges every missing column into a list whose
 * order is already known.
 */
namespace TradingJournal.App.Views;

/// <summary>
/// Pure logic for TableView column visibility management.
/// Helpers that keep visible/hidden columns in their original relative
/// insertion order when restoring a column.
/// </summary>
public static class TableViewColumnVisibility
{
    /// <summary>
    /// Calculates where a previously hidden column belongs among the
    /// currently visible columns, based on its original relative order.
    /// </summary>
    /// <param name="originalOrder">Every column in its original insertion order.</param>
    /// <param name="currentColumns">Currently visible columns, in display order.</param>
    /// <param name="column">The column being restored.</param>
    /// <returns>The index at which to insert <paramref name="column"/> to preserve its original relative position.</returns>
    public static int FindInsertionIndex<T>(
        IReadOnlyList<T> originalOrder,
        IReadOnlyList<T> currentColumns,
        T column)
    {
        ArgumentNullException.ThrowIfNull(originalOrder);
        ArgumentNullException.ThrowIfNull(currentColumns);

        var comparer = EqualityComparer<T>.Default;

        int target = -1;
        // The first match in originalOrder wins, so a column listed twice is placed by its
        // earliest position.
        for (int i = 0; i < originalOrder.Count; i++)
        {
            if (comparer.Equals(originalOrder[i], column))
            {
                target = i;
                break;
            }
        }

        // Unknown column — just append.
        if (target < 0)
            return currentColumns.Count;

        // Count the columns before it (in original order) that are still visible.
        int insertIndex = 0;
        // The index equals how many columns ahead of the target in original order are currently
        // visible; for example, original A,B,C,D with visible A,D gives 1 for C.
        for (int i = 0; i < target; i++)
        {
            for (int j = 0; j < currentColumns.Count; j++)
            {
                if (comparer.Equals(currentColumns[j], originalOrder[i]))
                {
                    insertIndex++;
                    break;
                }
            }
        }

        return insertIndex;
    }

    /// <summary>
    /// Restores any columns in <paramref name="originalOrder"/> that are
    /// missing from <paramref name="knownOrder"/> (hidden columns) into
    /// their original relative positions within the combined list.
    /// </summary>
    /// <param name="originalOrder">Every column in its original insertion order.</param>
    /// <param name="knownOrder">The columns whose relative order is already known (e.g. visible ones).</param>
    /// <returns>The full column list in original order.</returns>
    public static List<T> RestoreFullOrder<T>(
        IReadOnlyList<T> originalOrder,
        IReadOnlyList<T> knownOrder)
    {
        ArgumentNullException.ThrowIfNull(originalOrder);
        ArgumentNullException.ThrowIfNull(knownOrder);

        var comparer = EqualityComparer<T>.Default;

        // Known columns keep their given order, and the copy leaves the caller's list unchanged.
        var result = knownOrder.ToList();
        for (int i = 0; i < originalOrder.Count; i++)
        {
            var col = originalOrder[i];

            // Columns already present, including ones inserted earlier in this loop, are skipped,
            // so duplicates in originalOrder are placed only once.
            if (IndexIn(result, col, comparer) >= 0)
                continue;

            // Find the nearest preceding column (in original order) already placed in result.
            int insertIndex = 0;
            // Scanning backwards anchors the column right after its closest earlier neighbour, or
            // at the front if there is none; for example, original A,B,C with known C,A inserts B
            // after A, giving C,A,B.
            for (int j = i - 1; j >= 0; j--)
            {
                int idx = IndexIn(result, originalOrder[j], comparer);
                if (idx >= 0)
                {
                    insertIndex = idx + 1;
                    break;
                }
            }

            result.Insert(insertIndex, col);
        }

        return result;
    }

    /// <summary>
    /// Linear search that returns the first matching index, or -1 when the item is absent.
    /// </summary>
    private static int IndexIn<T>(List<T> items, T item, EqualityComparer<T> comparer)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (comparer.Equals(items[i], item))
                return i;
        }
        return -1;
    }
}
