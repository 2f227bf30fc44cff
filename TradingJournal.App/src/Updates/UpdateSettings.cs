/*
 * Keeps what the update check remembers per user. The "check on start-up" choice is one of the
 * person's app settings; the check's bookkeeping (when and in which language it last ran, the last
 * verified feed, the version silenced by "don't remind") lives in the registry under the product's
 * key. A registry failure of the listed kinds reads as nothing stored and loses a write, as in
 * RegistryFlag.
 */
using System.Globalization;
using Microsoft.Win32;
using TradingJournal.App.Settings;
using TradingJournal.Core.Updates;

namespace TradingJournal.App.Updates;

/// <summary>The update check's per-user settings and state.</summary>
public sealed class UpdateSettings
{
    internal const string CheckOnStartupKey = "updates.check_on_startup";
    private const string LastAttemptValue = "UpdateLastAttempt";
    private const string LanguageValue = "UpdateLanguage";
    private const string FeedValue = "UpdateFeed";
    private const string SuppressedValue = "UpdateSuppressed";

    private static readonly TimeSpan DefaultInterval = TimeSpan.FromDays(1);

    private readonly AppScopedSettings _settings;
    private readonly TimeSpan _interval;
    private readonly string _keyPath;

    /// <param name="settings">Where the start-up choice is kept.</param>
    /// <param name="checkInterval">How long a check stays fresh; null means one day.</param>
    /// <param name="keyPath">The registry key under HKEY_CURRENT_USER that holds the check's state.</param>
    public UpdateSettings(AppScopedSettings settings, TimeSpan? checkInterval, string keyPath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(keyPath);
        _settings = settings;
        _interval = checkInterval ?? DefaultInterval;
        _keyPath = keyPath;
    }

    /// <summary>Whether to check on start-up; on until the user turns it off.</summary>
    public bool ReadCheckOnStartup() =>
        !bool.TryParse(_settings.Get(CheckOnStartupKey), out var value) || value;

    public void WriteCheckOnStartup(bool value) => _settings.Set(CheckOnStartupKey, value.ToString());

    /// <summary>
    /// Whether the feed should be fetched: never fetched, fetched for another language, or the
    /// last attempt is at least the check interval old.
    /// </summary>
    public bool IsDue(DateTimeOffset now, string language)
    {
        if (!DateTimeOffset.TryParse(Read(LastAttemptValue), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var last))
        {
            return true;
        }

        return !string.Equals(Read(LanguageValue), language, StringComparison.OrdinalIgnoreCase)
            || now - last >= _interval;
    }

    public void RecordAttempt(DateTimeOffset now, string language)
    {
        Write(LastAttemptValue, now.ToString("O", CultureInfo.InvariantCulture));
        Write(LanguageValue, language);
    }

    /// <summary>The last verified feed text, or null.</summary>
    public string? ReadLastFeed() => Read(FeedValue);

    public void WriteLastFeed(string feed) => Write(FeedValue, feed);

    /// <summary>Whether "don't remind" silenced <paramref name="version"/>.</summary>
    public bool IsSuppressed(AppVersion version) =>
        string.Equals(Read(SuppressedValue), version.ToString(), StringComparison.Ordinal);

    /// <summary>Silences <paramref name="version"/>, or lifts its silence.</summary>
    public void SetSuppression(AppVersion version, bool suppressed)
    {
        if (suppressed)
        {
            Write(SuppressedValue, version.ToString());
        }
        else if (IsSuppressed(version))
        {
            Delete(SuppressedValue);
        }
    }

    /// <summary>Whether the start-up notice may announce <paramref name="version"/>.</summary>
    public bool MayAnnounce(AppVersion version) => !IsSuppressed(version);

    private string? Read(string valueName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    private void Write(string valueName, string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
            key?.SetValue(valueName, value, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }

    private void Delete(string valueName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath, true);
            key?.DeleteValue(valueName, false);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
