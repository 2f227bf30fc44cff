/*
 * Which stage of SunsetDeclaration.Check refused a declaration.
 */
namespace TradingJournal.Core.Licensing.Sunset;

/// <summary>Which boundary refused a sunset declaration; <see cref="None"/> when none did.</summary>
public enum SunsetRejection
{
    None = 0,

    /// <summary>Empty, oversized, or not a JSON object.</summary>
    NotEnvelope,

    /// <summary>The signed envelope did not verify under the sunset trust.</summary>
    Envelope,

    /// <summary>The payload is not the canonical declaration.</summary>
    Payload,
}
