/*
 * The result of SunsetDeclaration.Check. It is either valid with the verified publication time, or
 * refused with the stage that refused it and, for envelope failures, the verifier's reason.
 * Instances come only from the internal Valid and Refused factories, so IsValid and a non-null
 * PublishedAt always go together.
 */
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Core.Licensing.Sunset;

/// <summary>One thing only: was this copy's licensing service <b>really</b> discontinued?</summary>
/// <remarks>
/// Effect-free by construction: it answers about a declaration, and what a caller does
/// with that answer remains a decision taken at that caller.
/// </remarks>
public sealed class SunsetCheck
{
    // Validity is assembled only by Check.
    private SunsetCheck(SunsetRejection rejection, EnvelopeRejection envelope, DateTimeOffset? publishedAt)
    {
        // Rejection alone decides IsValid. The other two properties only add detail.
        Rejection = rejection;
        EnvelopeRejection = envelope;
        PublishedAt = publishedAt;
    }

    /// <summary>True when the declaration verified under the supplied trust.</summary>
    public bool IsValid => Rejection == SunsetRejection.None;

    /// <summary>Which boundary refused the declaration; <see cref="SunsetRejection.None"/> when it did not.</summary>
    public SunsetRejection Rejection { get; }

    /// <summary>
    /// Which verifier refusal it was, when the rejection is <see cref="SunsetRejection.Envelope"/>;
    /// <see cref="EnvelopeRejection.None"/> otherwise.
    /// </summary>
    public EnvelopeRejection EnvelopeRejection { get; }

    /// <summary>
    /// The verified publication time. The canonical encoding stores
    /// whole seconds, so a value set here is a whole second by construction.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; }

    /// <summary>
    /// Only this factory sets PublishedAt, and it always pairs it with no rejection.
    /// </summary>
    internal static SunsetCheck Valid(DateTimeOffset publishedAt) => new(SunsetRejection.None, EnvelopeRejection.None, publishedAt);

    /// <summary>
    /// The envelope reason defaults to None, so refusals at the NotEnvelope and Payload stages
    /// carry no verifier detail.
    /// </summary>
    internal static SunsetCheck Refused(SunsetRejection reason, EnvelopeRejection envelope = EnvelopeRejection.None)
        => new(reason, envelope, publishedAt: null);
}
