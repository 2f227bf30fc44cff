/*
 * What the person's own record says about the demo journal: where the generated file lives and
 * whether the next start opens it instead of the ordinary journal.
 */
namespace TradingJournal.App.Demo;

/// <summary>The stored state of the demo journal.</summary>
/// <param name="Path">Full path of the generated demo journal.</param>
/// <param name="IsOpen">Whether the demo journal is the one to open on start.</param>
public sealed record DemoJournalRecord(string Path, bool IsOpen);
