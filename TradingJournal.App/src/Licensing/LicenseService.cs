/*
 * Reads a license activation from several protected stores and keeps the stores in agreement. Read
 * unprotects and parses each store, drops anything that does not parse, and takes the earliest
 * activation. It then writes that activation back through Save, which protects the formatted state
 * once and writes the same result to every store.
 */
using TradingJournal.Core.Licensing;

namespace TradingJournal.App.Licensing;

/// <summary>License state backed by DPAPI-protected copies.</summary>
/// <remarks>
/// Reads take the earliest activation any store still holds, and an activation is
/// written to every store.
/// </remarks>
internal sealed class LicenseService
{
    /// <summary>The protected stores.</summary>
    private readonly IReadOnlyList<IProtectedStore> _stores;

    /// <summary>Creates a license service over the device's protected stores.</summary>
    /// <param name="stores">The protected stores to read from and write to.</param>
    public LicenseService(IReadOnlyList<IProtectedStore> stores) => _stores = stores;

    /// <summary>Returns the stored license, or null when no store holds a usable one.</summary>
    /// <returns>The earliest activation among readable stores, or null.</returns>
    public LicenseState? Read()
    {
        // Stores whose content does not unprotect or parse drop out here, so a single readable
        // store is enough to produce a license.
        var states = _stores
            .Select(store => LicenseState.TryParse(DpapiProtector.Unprotect(store.Read())))
            .Where(record => record is not null)
            .Select(record => record!)
            .ToList();
        if (states.Count == 0) return null;

        // MinBy keeps the first record with the smallest ActivatedAt, so stores holding day-3 and
        // day-1 activations both end up holding the day-1 record once Save runs.
        var stored = states.MinBy(record => record.ActivatedAt)!;
        Save(stored);
        return stored;
    }

    /// <summary>Stores the activation in every store.</summary>
    /// <param name="state">The activation to persist.</param>
    public void Save(LicenseState state)
    {
        var protected_ = DpapiProtector.Protect(state.Format());
        // When protection yields null, nothing is written and every store keeps its previous
        // content.
        if (protected_ is null) return;
        foreach (var store in _stores) store.Write(protected_);
    }
}
