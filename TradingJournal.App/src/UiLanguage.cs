/*
 * Chooses the interface language as a culture code from the Supported list and installs the
 * matching culture as the UI culture. ResolveCode prefers a stored supported code, then the system
 * UI culture's two-letter language, then English. Resolve wraps that code in a CultureInfo, and
 * ResolveAndRemember also hands it to a callback when the stored value was unusable. Apply is the
 * separate step that makes a resolved culture current.
 */
using System.Globalization;

namespace TradingJournal.App;

/// <summary>
/// The interface language as a cultural decision: which one the app starts in, and
/// how it is applied to the code that formats dates, numbers and currencies.
/// </summary>
/// <remarks>
/// <para>Kept apart from <see cref="Resources.Strings"/> on purpose. The indexers
/// there are pure key lookups with no side effects — they are called as `{Binding
/// Strings[X]}` from XAML, and applying a culture from inside one would turn a render
/// into a mutation of process-wide state.</para>
/// <para>One mechanism for every language: English is handled exactly like Ukrainian
/// and Russian.</para>
/// </remarks>
public static class UiLanguage
{
    /// <summary>The value stored and offered in the picker, before any selection is made.</summary>
    public const string SystemCode = "system";

    /// <summary>
    /// What <see cref="Resolve"/> falls back to when the system language is not a
    /// supported one: English.
    /// </summary>
    public const string FallbackCode = "en";

    /// <summary>Resolves the startup language.</summary>
    public static CultureInfo Resolve(string? stored, CultureInfo systemUiCulture)
        => new(ResolveCode(stored, systemUiCulture));

    /// <summary>
    /// A culture code (two letters, optionally with a region) — never a display name.
    /// Every decision downstream reads the culture code only, so a display
    /// name can never hit a resource the binary does not ship. Storage, resolution
    /// and display stay three separate values.
    /// </summary>
    public static string ResolveCode(string? stored, CultureInfo systemUiCulture)
    {
        ArgumentNullException.ThrowIfNull(systemUiCulture);

        // A stored value that names a real language is honoured exactly as before,
        // whatever the system happens to be. The system language is consulted only
        // when nothing usable is stored - first run, or a language that has since
        // lost its resources.
        if (IsSupported(stored))
        {
            // Normalise returns the list's own spelling, so a stored "UK" comes back as "uk".
            return Normalise(stored);
        }

        // Only the language part is compared: a system culture of uk-UA yields "uk", while de-DE,
        // whose language is not listed, falls back to "en".
        var fromSystem = systemUiCulture.TwoLetterISOLanguageName;
        return IsSupported(fromSystem)
            ? Normalise(fromSystem)
            : FallbackCode;
    }

    /// <summary>
    /// Resolves the startup code and persists it when nothing usable was stored, so a
    /// system-language guess is made exactly once.
    /// </summary>
    public static string ResolveAndRemember(string? stored, CultureInfo systemUiCulture, Action<string?> remember)
    {
        ArgumentNullException.ThrowIfNull(remember);

        var code = ResolveCode(stored, systemUiCulture);
        // This is the same IsSupported test ResolveCode used. A stored supported code is never
        // rewritten, and any other stored value, including null, is replaced by the resolved code.
        if (!IsSupported(stored))
        {
            remember(code);
        }

        return code;
    }

    /// <summary>
    /// First is only reached after IsSupported has passed, so a match always exists; the comparison
    /// ignores case.
    /// </summary>
    private static string Normalise(string? code) => Supported.First(language =>
        string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase)).Code;

    /// <summary>
    /// Installs <paramref name="culture"/> as the current UI culture, for this thread
    /// and as the default for new threads, so the shell's first frame already renders in it.
    /// </summary>
    public static void Apply(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>True when <paramref name="code"/> is the "use the Windows language" choice.</summary>
    public static bool IsSystem(string? code)
        => string.Equals(code, SystemCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a known culture code.</summary>
    public static bool IsSupported(string? code)
        => Supported.Any(language => string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The languages the app ships resources for, each keyed by its culture code —
    /// the value storage and resolution use.
    /// </summary>
    /// <remarks>
    /// Each name reads in its own language: Ukrainian says "Українська" and Russian
    /// "Русский".
    /// </remarks>
    public static IReadOnlyList<(string Code, string Name)> Supported { get; } =
    [
        ("en", "English"),
        ("uk", "Українська"),
        ("ru", "Русский"),
    ];
}
