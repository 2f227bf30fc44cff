/*
 * Named where the App opens the journal (App.FeedCache) and handed to AppScopedSettingsMigration,
 * neither of which reads anything from it: the last verified feed is kept by UpdateSettings.
 */
namespace TradingJournal.App.Updates;

/// <summary>The update feed cache the settings migration is handed.</summary>
public sealed class UpdateFeedCache
{
}
