/*
 * What a licensing manifest declares, as ProductionLicensingManifest maps it: the contract it was
 * generated from, the service origin and its operations, the activation-receipt document, the
 * trusted keys and the denials. Trust turns the keys and denials into the LicensingTrust the
 * build answers with.
 */
namespace TradingJournal.Core.Licensing.Wire;

/// <summary>The environment a manifest was generated for.</summary>
public enum LicensingEnvironment
{
    Production,
}

/// <summary>One service operation: its path, its profile and the keys that may answer it.</summary>
public sealed record LicensingOperation(string Path, string Profile, IReadOnlyList<string> AllowedKeyIds);

/// <summary>A signed document the service issues: its profile and the keys that may sign it.</summary>
public sealed record LicensingDocument(string Profile, IReadOnlyList<string> AllowedKeyIds);

/// <summary>The keys, denials and service description a build was generated with.</summary>
public sealed record LicensingManifest(
    long ManifestVersion,
    string ContractDigest,
    LicensingEnvironment Environment,
    Uri Origin,
    IReadOnlyList<LicensingOperation> Operations,
    LicensingDocument ActivationReceipt,
    IReadOnlyList<TrustedLicensingKey> Keys,
    IReadOnlyList<string> DeniedKeyIds,
    IReadOnlyList<byte[]> DeniedPointHashes,
    DateTimeOffset? OnlineAcceptUntil)
{
    /// <summary>The trust these keys and denials make, with the manifest's online cutoff.</summary>
    public LicensingTrust Trust { get; } = new(Keys, DeniedKeyIds, DeniedPointHashes, OnlineAcceptUntil);
}
