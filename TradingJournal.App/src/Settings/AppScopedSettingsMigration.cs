/*
 * Older builds kept the person's interface settings, and the choice to check for updates on
 * start-up, inside the journal, in ui_state and app_settings, so they changed with every journal
 * opened. Run copies them once into the app-scoped settings: a key already set there is left
 * alone, and a done mark stops later runs, whichever journal is open then. The demo journal holds
 * no values of the person's own, so opening it neither copies nor sets the mark. The journal's
 * rows are left in place; nothing reads them any more.
 */
using TradingJournal.App.Updates;
using TradingJournal.Data.Repositories;

namespace TradingJournal.App.Settings;

public static class AppScopedSettingsMigration
{
    /// <summary>Set once the values have been moved.</summary>
    public const string DoneKey = "settings.migrated_from_journal";

    /// <summary>The interface settings that now live in the app-scoped settings.</summary>
    private static readonly string[] Keys =
    [
        "ui.window.placement",
        "ui.language",
        "ui.theme",
        "ui.header.collapsed",
        "ui.filters_visible",
        "ui.trades.filters_visible",
        "ui.performance.show_violation_markers",
        "ui.trades.visible_columns.v2",
        "ui.trades.column_widths",
        "ui.trades.sort",
        "ui.trades.details_width",
    ];

    public static void Run(AppScopedSettings settings, UiStateRepository uiState,
        AppSettingsRepository appSettings, UpdateSettings updateSettings, UpdateFeedCache feedCache,
        bool isDemoJournal)
    {
        if (isDemoJournal || settings.Get(DoneKey) is not null)
        {
            return;
        }

        foreach (var key in Keys)
        {
            if (settings.Get(key) is null && (uiState.Get(key) ?? appSettings.Get(key)) is { } value)
            {
                settings.Set(key, value);
            }
        }

        // The start-up update check's choice, which older builds kept with the journal's settings.
        if (settings.Get(UpdateSettings.CheckOnStartupKey) is null
            && bool.TryParse(appSettings.Get(UpdateSettings.CheckOnStartupKey), out var checkOnStartup))
        {
            updateSettings.WriteCheckOnStartup(checkOnStartup);
        }

        settings.Set(DoneKey, "1");
    }
}
