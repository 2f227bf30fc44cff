/*
 * Turns the stored theme choice into an Avalonia ThemeVariant and sets it on the running
 * application. Resolve honours an explicit light or dark code, ReadSystemVariant supplies the
 * platform's current variant for every other case, and Apply assigns the result, moving to the UI
 * thread when called from another one.
 */
using Avalonia;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

namespace TradingJournal.App;

/// <summary>
/// Maps the stored theme preference onto the theme variant Avalonia should render.
/// </summary>
public static class UiTheme
{
    public const string SystemCode = "system";
    public const string LightCode = "light";
    public const string DarkCode = "dark";

    public static IReadOnlyList<string> Codes { get; } = [SystemCode, LightCode, DarkCode];

    /// <summary>
    /// Resolves the stored preference to a variant. <paramref name="systemVariant"/> is the platform's
    /// current theme and is used for anything other than an explicit light or dark choice — an explicit
    /// choice always wins over the operating system.
    /// </summary>
    public static ThemeVariant Resolve(string? stored, ThemeVariant systemVariant)
    {
        ArgumentNullException.ThrowIfNull(systemVariant);

        // Comparisons ignore case, so "DARK" also selects dark. Null, "system" and any
        // unrecognised code fall through to systemVariant.
        if (string.Equals(stored, LightCode, StringComparison.OrdinalIgnoreCase))
        {
            return ThemeVariant.Light;
        }

        if (string.Equals(stored, DarkCode, StringComparison.OrdinalIgnoreCase))
        {
            return ThemeVariant.Dark;
        }

        return systemVariant;
    }

    public static ThemeVariant ReadSystemVariant()
    {
        // Anything other than a platform Light value gives Dark, including the cases where there
        // is no current application or no platform settings.
        var platform = Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant;
        return platform == PlatformThemeVariant.Light ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    /// <summary>Applies <paramref name="variant"/> to the running application.</summary>
    public static void Apply(ThemeVariant variant)
    {
        ArgumentNullException.ThrowIfNull(variant);

        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // The requested variant is set on the UI thread; a caller off it is posted there.
        if (Dispatcher.UIThread.CheckAccess())
        {
            app.RequestedThemeVariant = variant;
            return;
        }

        // A posted call runs later, so off the UI thread the theme has not yet changed when Apply
        // returns.
        Dispatcher.UIThread.Post(() => app.RequestedThemeVariant = variant);
    }

    /// <summary>Resolves and applies in one step, against the platform's current theme.</summary>
    public static void ApplyStored(string? stored) => Apply(Resolve(stored, ReadSystemVariant()));

    /// <summary>
    /// A case-insensitive membership test against Codes; null is never known.
    /// </summary>
    public static bool IsKnown(string? code)
        => Codes.Any(known => string.Equals(known, code, StringComparison.OrdinalIgnoreCase));
}
