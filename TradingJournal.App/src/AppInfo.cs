/*
 * Reads the application's identity once from its own assembly attributes and exposes it as static
 * values, built by static initialisers the first time any member of AppInfo is touched. Each
 * initialiser goes through Attribute or Metadata, which throw when a value is absent, and Version
 * and BuildDate are then checked by their parse helpers. An exception in a static initialiser
 * fails the whole type, so a build with incomplete metadata fails on first access instead of
 * showing blank text. Initialisers run in textual order, which is why Self comes first and Version
 * precedes VersionNumber, which parses it.
 */
using System.Globalization;
using System.Reflection;
using TradingJournal.Core.Updates;

namespace TradingJournal.App;

/// <summary>
/// The application's identity, read from this assembly's own metadata.
/// </summary>
/// <remarks>
/// The identity values come from the standard assembly attributes
/// (<c>AssemblyInformationalVersionAttribute</c>, <c>AssemblyProductAttribute</c>,
/// <c>AssemblyCopyrightAttribute</c>, <c>AssemblyCompanyAttribute</c>) and from
/// <c>AssemblyMetadataAttribute</c> entries. Change them once, in
/// <c>Directory.Build.props</c>, and every consumer follows.
/// </remarks>
public static class AppInfo
{
    /// <summary>
    /// Static initialisers run in declaration order, so this must stay above every property that
    /// reads it; moved below them, it would still be null when they run.
    /// </summary>
    private static readonly Assembly Self = typeof(AppInfo).Assembly;

    /// <summary>
    /// The product name, e.g. <c>FendeNex</c>.
    /// </summary>
    public static string ProductName { get; } = Attribute<AssemblyProductAttribute>().Product;

    /// <summary>
    /// The company named in the assembly metadata.
    /// </summary>
    public static string Brand { get; } = Attribute<AssemblyCompanyAttribute>().Company;

    /// <summary>
    /// The copyright notice, e.g. <c>© 2026 FendeNex</c>.
    /// </summary>
    public static string Copyright { get; } = Attribute<AssemblyCopyrightAttribute>().Copyright;

    /// <summary>
    /// The copyright holder, without the year. Kept in <c>Directory.Build.props</c>
    /// so it stays in step with the build's copyright notice without having to parse
    /// <see cref="Copyright"/>.
    /// </summary>
    public static string RightsHolder { get; } = Metadata("RightsHolder");

    /// <summary>
    /// The application version for display and for deciding whether an update exists.
    /// </summary>
    public static string Version { get; } = WithoutSourceRevision(
        Attribute<AssemblyInformationalVersionAttribute>().InformationalVersion);

    /// <summary>
    /// The typed application version.
    /// </summary>
    public static AppVersion VersionNumber { get; } = ParseVersionNumber(Version);

    /// <summary>
    /// The date this build was made, stamped by the build as an ISO date.
    /// </summary>
    public static DateTimeOffset BuildDate { get; } = ParseBuildDate(Metadata("BuildDate"));

    /// <summary>Infrastructure identifier only. User-facing copy names the present app.</summary>
    public const string Category = "Trading Journal";

    /// <summary>
    /// The support inbox.
    /// </summary>
    /// <remarks>
    /// Single source of truth for the address; screens that show it read this constant
    /// rather than hard-coding the literal.
    /// </remarks>
    public const string SupportEmail = "support@selbeno.example";

    /// <summary>
    /// The application's network identity.
    /// </summary>
    public const string NetworkIdentity = "FendeNex";

    /// <summary>Absolute product address for the About page's clickable link.</summary>
    public const string ProductUrl = "https://selbeno.example";

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted, parsed with the invariant culture so the
    /// machine's locale has no say. AssumeUniversal with AdjustToUniversal gives midnight at offset
    /// zero, so the value is the same in every time zone.
    /// </summary>
    private static DateTimeOffset ParseBuildDate(string value)
    {
        if (!DateTimeOffset.TryParseExact(
                value,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            throw new InvalidOperationException(
                $"AssemblyMetadata 'BuildDate' is '{value}', which is not a yyyy-MM-dd date. "
                + $"See Directory.Build.props.");
        }

        return parsed;
    }

    /// <summary>
    /// Strips the source-revision metadata the SDK appends to
    /// <see cref="AssemblyInformationalVersionAttribute"/>.
    /// </summary>
    /// <remarks>
    /// A version such as <c>1.12.27-dev+0024c7b1c97a8de243c2e2bd333e757f971fb5ca</c>
    /// becomes <c>1.12.27-dev</c>; everything from the first <c>+</c> on is dropped.
    /// </remarks>
    private static string WithoutSourceRevision(string version)
    {
        var build = version.IndexOf('+', StringComparison.Ordinal);
        return build < 0 ? version : version[..build];
    }

    /// <summary>
    /// Looks up the single attribute of type T on this assembly and throws instead of returning
    /// null, so the property initialisers never see a missing attribute.
    /// </summary>
    private static T Attribute<T>()
        where T : Attribute
    {
        // GetCustomAttribute<T> expects at most one such attribute and throws if the assembly
        // carries several.
        var found = Self.GetCustomAttribute<T>();
        if (found is null)
        {
            throw new InvalidOperationException(
                $"{typeof(T).Name} is missing from {Self.GetName().Name}. See Directory.Build.props.");
        }

        return found;
    }

    /// <summary>
    /// AppVersion.TryParse decides what counts as valid; the input is Version, which has already
    /// lost any '+' suffix.
    /// </summary>
    private static AppVersion ParseVersionNumber(string value)
    {
        if (AppVersion.TryParse(value, out var parsed))
        {
            return parsed;
        }

        throw new InvalidOperationException(
            $"The informational version is '{value}', which is not MAJOR.MINOR.PATCH. See Directory.Build.props.");
    }

    /// <summary>
    /// Takes the first AssemblyMetadata entry whose key matches exactly (ordinal, case-sensitive).
    /// An entry that exists but holds a null value counts as missing, so after the check both the
    /// entry and its value are known to be non-null.
    /// </summary>
    private static string Metadata(string key)
    {
        var found = Self.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key);
        if (found?.Value is null)
        {
            throw new InvalidOperationException(
                $"AssemblyMetadata '{key}' is missing from {Self.GetName().Name}. See Directory.Build.props.");
        }

        return found!.Value!;
    }
}
