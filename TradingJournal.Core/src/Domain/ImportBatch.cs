/*
 * Records one import run: the profile and account used, file name and optional hash, when it ran,
 * row counts, and a status string with a free-text log.
 */
using System;

namespace TradingJournal.Core.Domain;

/// <summary>
/// One imported file (or live-sample session). Lets the user undo a
/// bad import without touching unrelated fills, and re-running the same file
/// shows up as "this file was already imported on ...".
/// </summary>
public sealed record ImportBatch
{
    public int Id { get; init; }
    /// <summary>
    /// Both links are nullable, so a batch can exist with no profile or no account set.
    /// </summary>
    public int? ProfileId { get; init; }
    public int? AccountId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string? FileHash { get; init; }
    public DateTimeOffset ImportedAt { get; init; }
    /// <summary>
    /// The three counters are independent ints, and nothing here makes imported plus skipped equal
    /// total.
    /// </summary>
    public int RowsTotal { get; init; }
    public int RowsImported { get; init; }
    public int RowsSkipped { get; init; }

    /// <summary>ok | warning | failed | reverted</summary>
    public string Status { get; init; } = "ok";

    /// <summary>Free-text log (errors, dupes, parser warnings).</summary>
    public string? Log { get; init; }
}
