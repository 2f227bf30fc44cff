/*
 * Models the two kinds of proof a user can offer, each carrying a marker.
 */
namespace TradingJournal.Core.Licensing.Wire;

public abstract record EmailProof
{
    /// <summary>
    /// Private, so only the nested Key and Delivery records can derive from it.
    /// </summary>
    private EmailProof()
    {
    }

    public sealed record Key(string LicenseKey, string Marker) : EmailProof;

    public sealed record Delivery(string DeliverySecret, string Marker) : EmailProof;
}
