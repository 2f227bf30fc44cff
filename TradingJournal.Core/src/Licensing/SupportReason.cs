namespace TradingJournal.Core.Licensing;

/// <summary>Why <see cref="LicenseRuntimeState.NeedsSupport"/> has no registration path.</summary>
public enum SupportReason
{
    /// <summary>No specific cause is known.</summary>
    None,

    /// <summary>The Windows account the application runs under cannot be located on this machine.</summary>
    IdentityUnavailable,

    /// <summary>The installation record storing the offline grant cannot be created or written.</summary>
    StoreUnavailable,

    /// <summary>The installation record exists but cannot be read, or holds corrupt data.</summary>
    StoreUnreadable,

    /// <summary>The grant itself was retrieved but its signature or identity check failed.</summary>
    GrantRejected,

    /// <summary>The grant is too old to be honoured.</summary>
    GrantExpired,

    /// <summary>The runtime store reports an incomplete installation.</summary>
    InstallationIncomplete,

    /// <summary>The runtime store's copies conflict, and at least one of them holds a licence this build trusts.</summary>
    StoreConflicted,

    /// <summary>The runtime store's copies conflict, and none holds a licence this build trusts.</summary>
    StoreCorrupted,

    /// <summary>The record claims a revocation that could not be verified.</summary>
    UnverifiedRevocationAssertion,
}
