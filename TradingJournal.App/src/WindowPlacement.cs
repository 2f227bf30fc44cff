/*
 * Stores the main window's position, size and maximised flag as one invariant-culture line
 * "X;Y;Width;Height;flag" and reads it back. ToString writes that line, and TryParse accepts only
 * the same five-field shape. TryParse also rejects sizes below the minimums, non-finite sizes and
 * any flag other than "1" or "0". A caller can then use IsReachableOn, with the current screens'
 * working areas and scaling, to refuse a placement whose title bar would fall off every screen.
 */
namespace TradingJournal.App;


using Avalonia;

/// <summary>
/// Where the main window was, and how big it was, when it was last saved:
/// its position, its size and whether it was maximised.
/// </summary>
/// <remarks>
/// The position is in device pixels, the same coordinate space as
/// <c>Screen.WorkingArea</c>. The size is scaled by the layout scaling factor
/// when it is checked against the screens in <see cref="IsReachableOn"/>.
/// </remarks>
internal readonly record struct WindowPlacement(
    int X,
    int Y,
    double Width,
    double Height,
    bool Maximised)
{
    /// <summary>The smallest width a stored placement may have; a stored width below this is rejected by <see cref="TryParse"/>.</summary>
    public const double MinimumWidth = 640;

    /// <summary>The smallest height a stored placement may have; a stored height below this is rejected by <see cref="TryParse"/>.</summary>
    public const double MinimumHeight = 480;

    /// <summary>The height of the title-bar strip checked against the screens (see <see cref="IsReachableOn"/>).</summary>
    public const int TitleBarStrip = 40;

    /// <summary>The width of the part of the title strip that has to show on some screen (see <see cref="IsReachableOn"/>).</summary>
    public const int GrabbableWidth = 200;

    /// <summary>The field separator — a character no culture writes inside a number.</summary>
    private const char Separator = ';';

    /// <summary>Parses what <see cref="ToString"/> writes; <c>false</c> for anything that is not exactly that (five fields, in order, separator-delimited).</summary>
    public static bool TryParse(string? text, out WindowPlacement placement)
    {
        // The out value is assigned before any return, so every failure path hands back default.
        placement = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Fields are not trimmed, so a trailing separator as in "1;2;800;600;0;" gives six fields
        // and fails the count check.
        string[] fields = text.Split(Separator);
        if (fields.Length != 5)
        {
            return false;
        }

        // Positions take only an optional sign, so "-1920" parses but "1,920" or " 5" does not.
        // The Float style for sizes also accepts a decimal point and an exponent.
        if (!int.TryParse(fields[0], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out int x)
            || !int.TryParse(fields[1], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out int y)
            || !double.TryParse(fields[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width)
            || !double.TryParse(fields[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double height))
        {
            return false;
        }

        // Without IsFinite a NaN would pass, because NaN < 640 is false.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < MinimumWidth || height < MinimumHeight)
        {
            return false;
        }

        // Only the exact strings "1" and "0" map to a value; "true" or " 1" becomes null and
        // fails.
        bool? maximised = fields[4] switch
        {
            "1" => true,
            "0" => false,
            _ => null,
        };
        if (maximised is not { } isMaximised)
        {
            return false;
        }

        // Rounding here matches what ToString writes; Math.Round rounds halves to even, so 1280.5
        // becomes 1280.
        placement = new WindowPlacement(x, y, Math.Round(width), Math.Round(height), isMaximised);
        return true;
    }

    public override string ToString()
    {
        // Invariant formatting keeps the numbers culture-neutral so TryParse can read them back on
        // any machine.
        return FormattableString.Invariant(
            $"{X}{Separator}{Y}{Separator}{Math.Round(Width)}{Separator}{Math.Round(Height)}{Separator}{(Maximised ? 1 : 0)}");
    }

    /// <summary>
    /// Whether a large enough part of the window's title bar would show on at
    /// least one of the given screens.
    /// </summary>
    /// <remarks>
    /// The title strip starts at the saved position, is <see cref="TitleBarStrip"/>
    /// high and as wide as the window's width times <paramref name="scaling"/>.
    /// It counts as reachable when its overlap with some screen is at least
    /// <see cref="GrabbableWidth"/> wide and 20 high.
    /// </remarks>
    /// <param name="screens">The working areas of the screens, in device pixels.</param>
    /// <param name="scaling">The layout scaling factor; a value that is not positive makes the position unreachable.</param>
    public bool IsReachableOn(IReadOnlyList<PixelRect> screens, double scaling)
    {
        ArgumentNullException.ThrowIfNull(screens);
        if (scaling <= 0)
        {
            return false;
        }

        // For example, Width 1280 at scaling 1.5 gives a strip 1920 wide and 40 high starting at
        // (X, Y); Math.Max keeps the width at least 1.
        var titleStrip = new PixelRect(X, Y, Math.Max(1, (int)Math.Round(Width * scaling)), TitleBarStrip);
        foreach (PixelRect screen in screens)
        {
            // Each screen is tested on its own, so a strip split across two monitors with 150
            // pixels on each is unreachable even though 300 show in total.
            PixelRect overlap = screen.Intersect(titleStrip);
            if (overlap.Width >= GrabbableWidth && overlap.Height >= 20)
            {
                return true;
            }
        }

        return false;
    }
}
