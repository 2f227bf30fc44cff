/*
 * Static holder for application path state, kept in a nullable root field.
 */
namespace TradingJournal.App;
internal static class AppPaths
{
	private static string? _root;
}
