/*
 * Holds the signing keys a build recognises and the key ids and point hashes it refuses, and
 * answers one question through Find: which key, if any, may vouch for a response signed under a
 * given id and role. Construction validates and freezes the keys and denials. OnlineAt and
 * ForTimeBootstrap return copies that share those collections but carry a different time policy.
 * Only that policy decides whether an online LicensingResponse key answers. Denial and role checks
 * always run before any time check, so a denied or misplaced key is refused even with no clock.
 */
namespace TradingJournal.Core.Licensing.Wire;

using TradingJournal.Core.Licensing.Runtime;

/// <summary>The keys a build trusts, plus the denials it must honour before any signature.</summary>
/// <remarks>
/// A denial is not recorded state that can be lost. It is part of trust itself: a key id on the
/// denied list and a key whose point hashes to a denied hash answer nothing, whoever signed and
/// whenever. Removing a key from <c>keys</c> without denying it is exactly what lets a key that
/// was once valid be replayed forever.
///
/// This type knows roles but never consults a clock. Whether a key may answer <i>now</i> is the
/// one decision that needs trusted time, so it is not made here: a trust either has no online
/// key at all, or it is consulted through <see cref="OnlineAt"/> with a clock the caller has
/// already checked. Production trust is built in
/// <see cref="TradingJournal.Core.Licensing.LicensingBootstrap"/>, which is the only place that
/// may supply one.
/// </remarks>
public sealed class LicensingTrust
{
    /// <summary>
    /// Materialised once and never changed afterwards, which is what lets the time-policy copies
    /// share this list.
    /// </summary>
    private readonly IReadOnlyList<TrustedLicensingKey> _keys;
    /// <summary>
    /// Compared ordinally, so ids that differ only in case are different ids.
    /// </summary>
    private readonly HashSet<string> _deniedKeyIds;
    /// <summary>
    /// Each entry is a fresh copy taken at construction, so later changes to the caller's arrays do
    /// not change what is denied.
    /// </summary>
    private readonly List<byte[]> _deniedPointHashes;
    /// <summary>
    /// Stored in UTC; null means there is no build-wide cutoff, and only each key's own window
    /// limits it.
    /// </summary>
    private readonly DateTimeOffset? _onlineAcceptUntil;

    /// <summary>
    /// What the caller has said about trusted time. Starting with <see cref="None"/> means an
    /// online verifier can never answer until one of the <c>OnlineAt</c> overloads below supplies
    /// a clock the caller has actually checked.
    /// </summary>
    private readonly TimePolicy _policy;

    /// <summary>The clock the online policy asks. Meaningful only under <see cref="TimePolicy.Online"/>.</summary>
    private readonly Func<DateTimeOffset?> _trustedNow;

    /// <summary>
    /// Selects the branch in AnswersNow: None refuses every non-synthetic LicensingResponse key,
    /// Online asks _trustedNow, and Bootstrap defers to each key's own bootstrap flag.
    /// </summary>
    private enum TimePolicy
    {
        None,
        Online,
        Bootstrap,
    }

    public LicensingTrust(IEnumerable<TrustedLicensingKey> keys)
        : this(keys, Array.Empty<string>(), Array.Empty<byte[]>())
    {
    }

    /// <param name="onlineAcceptUntil">
    /// The point past which a build stops accepting online keys at all, as pinned in its
    /// manifest. A build with no such cutoff stops answering online with its last key, which
    /// would be forged credentials for its whole working life.
    /// </param>
    public LicensingTrust(
        IEnumerable<TrustedLicensingKey> keys,
        IEnumerable<string> deniedKeyIds,
        IEnumerable<byte[]> deniedPointHashes,
        DateTimeOffset? onlineAcceptUntil = null)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(deniedKeyIds);
        ArgumentNullException.ThrowIfNull(deniedPointHashes);

        // Materialising here walks the enumerable once, so the list checked for duplicates is the
        // same list that is kept.
        var list = keys.ToList();
        // Find stops at the first id match, so a second key under the same id would never be
        // consulted. Example: ids a, b, a give two distinct ids against a count of three, so
        // construction throws.
        if (list.Select(key => key.KeyId).Distinct(StringComparer.Ordinal).Count() != list.Count)
        {
            throw new ArgumentException("A key id names one key.", nameof(keys));
        }

        _keys = list;
        _deniedKeyIds = new HashSet<string>(deniedKeyIds, StringComparer.Ordinal);
        _deniedPointHashes = deniedPointHashes.Select(hash => hash.ToArray()).ToList();
        _onlineAcceptUntil = onlineAcceptUntil?.ToUniversalTime();
        // Every public construction starts with no time policy; only the private copy constructor
        // sets another one.
        _policy = TimePolicy.None;

        if (_deniedPointHashes.Any(hash => hash.Length != 32))
        {
            throw new ArgumentException("A denied point hash is 32 bytes.", nameof(deniedPointHashes));
        }
    }

    /// <summary>
    /// A copy of this trust sharing its keys and denials, with the given time policy, clock and anchor.
    /// </summary>
    private LicensingTrust(
        LicensingTrust source,
        TimePolicy policy,
        Func<DateTimeOffset?> trustedNow,
        TrustedTimeAnchor? anchor)
    {
        // The collections are shared by reference, not copied; this relies on nothing mutating
        // them after construction.
        _keys = source._keys;
        _deniedKeyIds = source._deniedKeyIds;
        _deniedPointHashes = source._deniedPointHashes;
        _onlineAcceptUntil = source._onlineAcceptUntil;
        _policy = policy;
        _trustedNow = trustedNow;
        Anchor = anchor;
    }

    /// <summary>A bound copy of this trust answering online keys from the given test clock. Tests and explicit recovery only.</summary>
    public LicensingTrust OnlineAt(Func<DateTimeOffset?> trustedNow)
    {
        ArgumentNullException.ThrowIfNull(trustedNow);
        // Keeps this trust's Anchor, so a copy rebound to a test clock still reports the store it
        // was bound to.
        return new LicensingTrust(this, TimePolicy.Online, trustedNow, Anchor);
    }

    /// <summary>
    /// A copy answering online keys only from <paramref name="anchor"/>, pinning that a trust
    /// built explicitly with a store is bound to the same store its verifier uses. A trust this
    /// build did not deliberately accept stays anchorless, and then only installs verify there.
    /// </summary>
    public LicensingTrust OnlineAt(TrustedTimeAnchor anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        // The anchor's Now becomes the clock, so each AnswersNow call reads the anchor afresh
        // instead of using a time captured here.
        return new LicensingTrust(this, TimePolicy.Online, anchor.Now, anchor);
    }

    /// <summary>The store this trust was deliberately bound to, if any. Present trust is only ever bound to its own store.</summary>
    public TrustedTimeAnchor? Anchor { get; }

    /// <summary>A boundary copy: online keys answer from whatever time the caller puts in front of them.</summary>
    public LicensingTrust ForTimeBootstrap() => new(this, TimePolicy.Bootstrap, null, Anchor);

    /// <summary>
    /// Whether answering a request under this trust first needs an anchored time. True the
    /// moment there is an online key to recognise, denied or not, because a key whose window
    /// had already ended must reach trusted time before it can be refused - and the
    /// bootstrapper delivers that time with the <i>next</i> exchange, which on a first run is a
    /// license response. A trust with no online key at all, such as the synthetic one in the
    /// package's own tests, asks no clock and says so without one.
    /// </summary>
    public bool NeedsTrustedTime => _keys.Any(key => !key.IsSynthetic && key.Allows(LicensingKeyRole.LicensingResponse));

    /// <summary>The keys and revocations burned into the running build.</summary>
    /// <exception cref="InvalidOperationException">The manifest failed closed. Activation, refresh and every other online purpose answer that itself; nothing else is possible.</exception>
    /// <remarks>
    /// A damaged manifest must not stop the application from launching, because the first step an
    /// install needs is the very exchange a damaged manifest would have blocked.
    /// </remarks>
    public static LicensingTrust Production => ProductionLicensingManifest.Value.Trust;

    /// <summary>Every key this trust can recognise, including ones that are now denied.</summary>
    public IReadOnlyList<TrustedLicensingKey> Keys => _keys;

    /// <summary>True when this build trusts nothing, so every response from the service is rejected.</summary>
    public bool IsEmpty => _keys.Count == 0;

    /// <summary>
    /// The key for a response signed under <paramref name="keyId"/>, in the role the verifier
    /// expects, or null. Every refusal here is the same null: a key this build was never given, a
    /// key that has been revoked, a key seen before its window opened, one still holding key
    /// material past its cutoff, and a key appearing under the wrong role.
    /// </summary>
    public TrustedLicensingKey? Find(string keyId, LicensingKeyRole role)
    {
        // Id shape and denied-id checks run before the list is searched, so a malformed or denied
        // id is refused without looking at any key.
        if (!TrustedLicensingKey.IsKeyId(keyId) || _deniedKeyIds.Contains(keyId))
        {
            return null;
        }

        foreach (var key in _keys)
        {
            // Because the constructor forbids duplicate ids, the first ordinal match is the only
            // one.
            if (!string.Equals(key.KeyId, keyId, StringComparison.Ordinal))
            {
                continue;
            }

            // Catches a key denied only by its point hash, and a key used outside its role.
            if (IsDenied(key) || !key.Allows(role))
            {
                return null;
            }

            // This is the only step that may consult a clock, and it runs only after denial and
            // role have passed.
            return AnswersNow(key, role) ? key : null;
        }

        return null;
    }

    private bool AnswersNow(TrustedLicensingKey key, LicensingKeyRole role)
    {
        // Synthetic keys, and every role other than LicensingResponse, answer with no time check,
        // so a trust holding only those never calls the clock.
        if (key.IsSynthetic || role != LicensingKeyRole.LicensingResponse)
        {
            return true;
        }

        // Under Online, a null clock refuses the key; otherwise the key's own online window must
        // hold, and if a cutoff is set now must be strictly earlier, so a time exactly at the
        // cutoff is refused. Under Bootstrap no clock is read, which is why that copy can carry a
        // null one. None refuses.
        return _policy switch
        {
            TimePolicy.Online
                => _trustedNow() is { } now && key.IsOnlineAt(now)
                    && (_onlineAcceptUntil is not { } until || now < until),
            TimePolicy.Bootstrap => key.AllowsBootstrapTime,
            _ => false,
        };
    }

    /// <summary>
    /// True when a build could still answer an online request. False means every online route
    /// fails closed, which the manifest pins as the behaviour at the end of a build's life.
    /// </summary>
    public bool CoversBothRoles =>
        _keys.Any(key => !IsDenied(key) && key.Allows(LicensingKeyRole.LicensingResponse)) &&
        _keys.Any(key => !IsDenied(key) && key.Allows(LicensingKeyRole.ActivationReceipt));

    /// <summary>
    /// Shared by Find and CoversBothRoles, so a key denied by either its id or its point hash drops
    /// out of both.
    /// </summary>
    private bool IsDenied(TrustedLicensingKey key)
    {
        if (_deniedKeyIds.Contains(key.KeyId))
        {
            return true;
        }

        foreach (var hash in _deniedPointHashes)
        {
            // Compares the key's stored PointSha256 byte by byte with each denied hash; nothing is
            // recomputed from the point here.
            if (key.PointSha256.AsSpan().SequenceEqual(hash))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A single shared instance with no keys: IsEmpty is true, Find always returns null and
    /// CoversBothRoles is false.
    /// </summary>
    public static LicensingTrust Empty { get; } = new(Array.Empty<TrustedLicensingKey>());
}
