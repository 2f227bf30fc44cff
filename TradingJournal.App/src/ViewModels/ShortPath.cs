/*
 * Produces shorter display forms of file paths by cutting out middle folders. Fit searches for the
 * longest form that fits a width, using Middle to build each candidate and Separator to split and
 * rejoin on the path's own separator character.
 */
using System;
using System.Collections.Generic;

namespace TradingJournal.App.ViewModels;

/// <summary>Shortens a path for display by replacing its middle segments with an ellipsis,
/// keeping the first segment and as many trailing segments as the available width allows.</summary>
public static class ShortPath
{
    /// <summary>The middle-ellipsis token.</summary>
    private const string Ellipsis = "...";

    /// <summary>The longest middle-ellipsified path whose measured width fits
    /// <paramref name="availableWidth"/>. Candidates keep the first segment plus a tail of the
    /// original segments, tried longest tail first. <paramref name="measure"/> returns the
    /// rendered width of a candidate. A path that already fits, a non-positive width, or a path
    /// of fewer than four segments stays as-is; when no tail of two or more segments fits, the
    /// one-segment tail is returned.</summary>
    public static string Fit(string path, double availableWidth, Func<string, double> measure)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(measure);
        if (availableWidth <= 0 || measure(path) <= availableWidth) return path;
        var separator = Separator(path);
        var segments = path.Split(separator);
        if (segments.Length < 4) return path;
        // Starting at Length - 2 keeps the first segment and leaves at least one middle segment to
        // replace. For example, "/a/b/c/d" splits into "", a, b, c, d, so Fit tries "/.../b/c/d"
        // and then "/.../c/d".
        for (var tail = segments.Length - 2; tail >= 2; tail--)
        {
            var candidate = Middle(path, tail);
            if (measure(candidate) <= availableWidth) return candidate;
        }
        // Reached when even the two-segment tail is too wide; the result, "/.../d" in the example
        // above, is returned without being measured.
        return Middle(path, 1);
    }

    /// <summary>The first segment, then the ellipsis token, then the final
    /// <paramref name="tailSegments"/> segments, joined by the path's own separator. A path with
    /// fewer than <paramref name="tailSegments"/> + 2 segments returns unchanged.</summary>
    public static string Middle(string path, int tailSegments)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tailSegments);
        var separator = Separator(path);
        var segments = path.Split(separator);
        // Ensures at least one segment is replaced by the ellipsis, so the result never has more
        // segments than the input.
        if (segments.Length < tailSegments + 2) return path;
        var shortened = new List<string>(tailSegments + 2) { segments[0], Ellipsis };
        // The range takes the last tailSegments elements, in their original order.
        shortened.AddRange(segments[^tailSegments..]);
        return string.Join(separator, shortened);
    }

    /// <summary>The path's own separator convention: a backslash path is shortened on backslashes,
    /// everything else on the forward slash.</summary>
    private static char Separator(string path) => path.Contains('\\') ? '\\' : '/';
}
