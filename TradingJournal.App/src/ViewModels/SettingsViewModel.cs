/*
 * Backs the settings page: interface language, theme, update checks, and the trading-day time zone
 * and start. Every change goes to callbacks passed in by the host, which persist or apply it; the
 * view model itself holds only the selections. Language and theme are saved as soon as a selection
 * changes, and the _loading flag keeps the initial restore from being written back. Trading-day
 * changes are saved only through the save command, which validates the input, measures how many
 * trades the new rules would move and asks for confirmation before applying them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TradingJournal.App.Licensing;
using TradingJournal.App.Resources;
using TradingJournal.Core.Trading;

namespace TradingJournal.App.ViewModels;

public sealed record LanguageOption(string Code, string Name);
public sealed record ThemeOption(string Code, string Label);

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly Action<string> _persistLanguage;
    private readonly string? _runningLanguage;
    private readonly Func<bool>? _restartApp;
    private readonly Action<string> _persistTheme;
    private readonly Action<string> _applyTheme;
    private readonly Func<TradingDayRules, (int Accounts, int Trades)> _measureTradingDay;
    private readonly Action<TradingDayRules> _applyTradingDay;
    /// <summary>
    /// True while selections are being restored from stored values; the change handlers return
    /// early so that restoring does not persist or apply anything.
    /// </summary>
    private bool _loading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApplyLanguage))] private LanguageOption? _selectedLanguage;
    [ObservableProperty] private ThemeOption? _selectedTheme;

    public IReadOnlyList<LanguageOption> LanguageOptions { get; }
    public IReadOnlyList<ThemeOption> ThemeOptions { get; }

    private Action<bool>? _persistCheckUpdates;
    private Func<Task<string>>? _checkUpdatesNow;
    [ObservableProperty] private bool _checkUpdatesOnStartup;
    [ObservableProperty] private string? _updateStatus;

    private readonly JournalWriteGate _gate;

    /// <summary>The time zones the picker offers. The stored zone is seeded at open via
    /// FindOrAdd, so it is always a member.</summary>
    public ObservableCollection<TimeZoneOption> TimeZones { get; } = TimeZonePicker.Create();

    [ObservableProperty] private TimeZoneOption? _selectedTimeZone;
    [ObservableProperty] private string _tradingDayStart = string.Empty;
    [ObservableProperty] private string? _tradingDayError;
    [ObservableProperty] private string? _tradingDayStatus;

    public SettingsViewModel(
        string? storedLanguage,
        Action<string> persistLanguage,
        string? storedTheme,
        Action<string> persistTheme,
        Action<string> applyTheme,
        TradingDayRules tradingDay,
        Func<TradingDayRules, (int Accounts, int Trades)> measureTradingDay,
        Action<TradingDayRules> applyTradingDay,
        string? runningLanguage = null,
        Func<bool>? restartApp = null,
        bool canWriteJournal = true,
        JournalWriteGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(persistLanguage);
        ArgumentNullException.ThrowIfNull(persistTheme);
        ArgumentNullException.ThrowIfNull(applyTheme);
        ArgumentNullException.ThrowIfNull(tradingDay);
        ArgumentNullException.ThrowIfNull(measureTradingDay);
        ArgumentNullException.ThrowIfNull(applyTradingDay);
        _persistLanguage = persistLanguage;
        _gate = gate ?? JournalWriteGate.Fixed(canWriteJournal);
        _gate.Watch(this, vm => vm.OnPropertyChanged(nameof(CanWriteJournal)));
        _restartApp = restartApp;
        // The language the running interface uses, compared against the selection to decide
        // whether a restart is offered; it falls back to the stored language, then to "en".
        _runningLanguage = runningLanguage ?? storedLanguage ?? UiLanguage.FallbackCode;
        _persistTheme = persistTheme;
        _applyTheme = applyTheme;
        _measureTradingDay = measureTradingDay;
        _applyTradingDay = applyTradingDay;

        LanguageOptions = UiLanguage.Supported
            .Select(l => new LanguageOption(l.Code, l.Name)).ToList();
        ThemeOptions = new[]
        {
            new ThemeOption(UiTheme.SystemCode, Strings.SettingsThemeSystem),
            new ThemeOption(UiTheme.LightCode, Strings.SettingsThemeLight),
            new ThemeOption(UiTheme.DarkCode, Strings.SettingsThemeDark)
        };

        _loading = true;
        SelectedLanguage = Restore(LanguageOptions, storedLanguage, o => o.Code);
        SelectedTheme = Restore(ThemeOptions, storedTheme, o => o.Code);
        _loading = false;

        SelectedTimeZone = TimeZonePicker.FindOrAdd(TimeZones, tradingDay.TimeZoneId);
        // Shown as 24-hour invariant text, e.g. a 09:30 start becomes "09:30", the same form the
        // save command parses back.
        TradingDayStart = tradingDay.SessionStart.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private static T Restore<T>(IReadOnlyList<T> options, string? stored, Func<T, string> code)
    {
        // Matches the code case-insensitively; a null or unsupported stored value falls back to
        // the first option, e.g. a missing theme gives "system". Expects at least one option.
        return options.FirstOrDefault(o =>
                   string.Equals(code(o), stored, StringComparison.OrdinalIgnoreCase))
               ?? options[0];
    }

    /// <summary>Wires update settings after construction; the view model is created without
    /// knowledge of updates.</summary>
    internal void WireUpdates(bool checkOnStartup, Action<bool> persistCheckUpdates,
        Func<Task<string>> checkUpdatesNow)
    {
        ArgumentNullException.ThrowIfNull(persistCheckUpdates);
        ArgumentNullException.ThrowIfNull(checkUpdatesNow);
        // The flag keeps this initial assignment from reaching the change handler; the persist and
        // check hooks are stored only afterwards.
        _loading = true;
        CheckUpdatesOnStartup = checkOnStartup;
        _loading = false;
        _persistCheckUpdates = persistCheckUpdates;
        _checkUpdatesNow = checkUpdatesNow;
    }

    partial void OnCheckUpdatesOnStartupChanged(bool value)
    {
        if (_loading) return;
        _persistCheckUpdates?.Invoke(value);
    }

    [RelayCommand]
    private async Task CheckUpdatesNowAsync()
    {
        if (_checkUpdatesNow is null) return;
        UpdateStatus = Strings.StatusUpdatesChecking;
        // Shows the checking message while the host callback runs, then replaces it with the text
        // the callback returns.
        UpdateStatus = await _checkUpdatesNow();
    }

    /// <summary>Whether the license gate allows starting a journal write. True when no gate
    /// was supplied and writing was not disabled.</summary>
    public bool CanWriteJournal => _gate.CanStartWrite;

    /// <summary>
    /// Compares with the language the app started in, not the stored one, so choosing the running
    /// language again disables the restart.
    /// </summary>
    public bool CanApplyLanguage =>
        SelectedLanguage is { } l &&
        !string.Equals(l.Code, _runningLanguage, StringComparison.OrdinalIgnoreCase);

    partial void OnSelectedLanguageChanged(LanguageOption? value)
    {
        if (_loading || value is null) return;
        // The choice is saved at once but takes effect only after a restart; the command is
        // re-evaluated because CanApplyLanguage depends on the selection.
        _persistLanguage(value.Code);
        ApplyLanguageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanApplyLanguage))]
    private void ApplyLanguage() => _restartApp?.Invoke();

    partial void OnSelectedThemeChanged(ThemeOption? value)
    {
        if (_loading || value is null) return;
        // Unlike language, the theme is saved and applied immediately.
        _persistTheme(value.Code);
        _applyTheme(value.Code);
    }

    [RelayCommand]
    private async Task SaveTradingDayAsync()
    {
        // Clears the previous outcome so that each attempt shows only its own error or status.
        TradingDayError = null;
        TradingDayStatus = null;

        if (!CanWriteJournal) { TradingDayError = _gate.RefusalText; return; }

        var zoneId = SelectedTimeZone?.Id;
        // With no zone selected, nothing is saved and no message is shown.
        if (zoneId is null) return;
        // The input is trimmed and parsed with the invariant culture, e.g. " 9:30 " becomes 09:30;
        // null or unparsable text sets the validation error instead.
        if (!TimeOnly.TryParse(TradingDayStart?.Trim(), CultureInfo.InvariantCulture, out var start))
        {
            TradingDayError = Strings.ValidationTradingDayStart;
            return;
        }

        var candidate = new TradingDayRules(zoneId, start);
        var (accounts, trades) = _measureTradingDay(candidate);

        // Confirmation is asked only when existing trades would be re-cut; when no trades are
        // affected, the rules are applied directly.
        if (trades > 0 && !await ConfirmRecut(accounts, trades)) return;

        // Checked again because the gate may have changed while the confirmation was being
        // awaited.
        if (!CanWriteJournal) { TradingDayError = _gate.RefusalText; return; }

        _applyTradingDay(candidate);
        TradingDayStatus = Strings.MessageTradingDaySaved;
    }

    /// <summary>Asks the user to confirm (accounts, trades). Without a hook the change is
    /// cancelled rather than silently re-cutting.</summary>
    public Func<int, int, Task<bool>>? ConfirmRecutInteraction { get; set; }

    private Task<bool> ConfirmRecut(int accounts, int trades) =>
        ConfirmRecutInteraction is { } ask ? ask(accounts, trades) : Task.FromResult(false);
}
