/*
 * Wraps the outcome of choosing one record's winning copy: a status, plus the copy and its place,
 * which are set only when a copy was found.
 */
namespace TradingJournal.Core.Licensing.Runtime;

/// <summary>
///   The version that wins for one record, on the floor it lives on.
///   <c>None</c> means no copy existed at all; <c>Missing</c> means a
///   logical version is unreadable so the floor cannot be proven and
///   nothing may be written over it.
/// </summary>
public sealed class ResolvedVersion<TRecord> where TRecord : class
{
    /// <summary>
    /// The constructor is private, so the only instances are the two shared statuses and those made
    /// by Found.
    /// </summary>
    private ResolvedVersion(VersionStatus status,
                            RuntimeCopy<TRecord>? copy,
                            RuntimePlace? place)
    {
        Status = status;
        Copy   = copy;
        Place  = place;
    }

    /// <summary>
    /// None and Missing leave both Copy and Place null, so Record is null for both.
    /// </summary>
    public static ResolvedVersion<TRecord> None { get; } =
        new(VersionStatus.None, null, null);

    public static ResolvedVersion<TRecord> Missing { get; } =
        new(VersionStatus.Missing, null, null);

    public VersionStatus        Status { get; }
    public RuntimeCopy<TRecord>? Copy   { get; }
    public RuntimePlace?        Place  { get; }

    public TRecord? Record => Copy?.Record;

    /// <summary>
    /// This is the only way to get a Found status, and it always pairs a copy with its place.
    /// </summary>
    internal static ResolvedVersion<TRecord>
        Found(RuntimeCopy<TRecord> copy, RuntimePlace place)
        => new(VersionStatus.Found, copy, place);
}
