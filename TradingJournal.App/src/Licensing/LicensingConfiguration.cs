/*
 * Describes where licensing reaches the network and which trust applies. The constructors reject
 * any service address that is not a bare https origin, and reject a trust that does not cover both
 * answers and receipts. The accepted trust is put online against a monotonic clock, which is the
 * process tick count unless another clock is injected. Production is built lazily, once, from
 * fixed values, and is absent when the build's licensing manifest cannot be loaded.
 */
using TradingJournal.Core.Licensing.Runtime;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.App.Licensing;

/// <summary>Where licensing meets the network in a shipping build.</summary>
/// <remarks>
/// The service address must be a bare https origin. The trust is online from the start.
/// </remarks>
internal sealed class LicensingConfiguration
{
    /// <summary>The production service, created on first use; null when the build's licensing
    /// manifest cannot be loaded, which leaves the program on its no-configuration path.</summary>
    public static LicensingConfiguration? Production => ProductionValue.Value;

    /// <summary>
    /// Lazy runs this factory on the first read of Production and hands every caller the same
    /// instance afterwards. A missing or damaged manifest must not stop the program from
    /// launching, so its failure is the absence of a configuration.
    /// </summary>
    private static readonly Lazy<LicensingConfiguration?> ProductionValue = new(() =>
    {
        try
        {
            return new LicensingConfiguration(new Uri("https://selbeno.com"), LicensingTrust.Production);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    });

    /// <summary>Creates a configuration, anchored to this process's monotonic clock.</summary>
    /// <param name="baseAddress">The production service origin.</param>
    /// <param name="trust">The trust anchors for answers and receipts.</param>
    public LicensingConfiguration(Uri baseAddress, LicensingTrust trust)
        : this(baseAddress, trust, static () => Environment.TickCount64)
    {
    }

    /// <summary>Creates a configuration anchored to an injected monotonic clock.</summary>
    /// <param name="baseAddress">The production service origin.</param>
    /// <param name="trust">The trust anchors for answers and receipts.</param>
    /// <param name="anchorMonotonic">The monotonic clock receipt freshness counts against.</param>
    public LicensingConfiguration(Uri baseAddress, LicensingTrust trust, Func<long> anchorMonotonic)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        ArgumentNullException.ThrowIfNull(trust);

        if (!baseAddress.IsAbsoluteUri ||
            baseAddress.Scheme != Uri.UriSchemeHttps ||
            baseAddress.AbsolutePath != "/" ||
            baseAddress.Query != string.Empty ||
            baseAddress.Fragment != string.Empty ||
            baseAddress.UserInfo != string.Empty)
        {
            throw new ArgumentException(
                "A licensing service is an https origin with no path, query, fragment or credentials.",
                nameof(baseAddress));
        }

        // The trust has to cover answers and receipts before it is accepted.
        if (!trust.CoversBothRoles)
            throw new ArgumentException("The trust has to cover both answers and receipts.", nameof(trust));

        ArgumentNullException.ThrowIfNull(anchorMonotonic);

        BaseAddress = baseAddress;
        // The stored Trust is the online form returned by OnlineAt, anchored to the supplied
        // clock, rather than the trust that was passed in.
        Trust = trust.OnlineAt(new TrustedTimeAnchor(anchorMonotonic));
    }

    /// <summary>The service's https origin.</summary>
    public Uri BaseAddress { get; }

    /// <summary>The trust anchors for signed answers and signed receipts.</summary>
    public LicensingTrust Trust { get; }
}
