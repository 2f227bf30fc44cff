/*
 * The closed, two-case result of TimeProfile.Interpret. Verified carries the server's time, and
 * NotTime carries only the retry hint. The private constructor means the nested records are the
 * only cases.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// The outcome of reading a service's answer to a time request.
/// </summary>
/// <remarks>
/// Two arms rather than a flag: a verified time carries the server's time, while an answer
/// that proves nothing carries only whether asking again can help.
/// </remarks>
public abstract record TimeReply
{
    private TimeReply()
    {
    }

    /// <summary>The service answered, under a key the root trusts, and the answer is ours.</summary>
    public sealed record Verified(DateTimeOffset ServerTime) : TimeReply;

    /// <summary>
    /// The service did not answer usably. <paramref name="Retry"/> says whether asking again can
    /// help at all.
    /// </summary>
    public sealed record NotTime(bool Retry) : TimeReply;
}
