/*
 * Verifies an activation receipt envelope, either delivered in a reply or saved by the buyer, and
 * returns its fields or one rejection reason. The checks run in a fixed order: size, strict JSON,
 * the envelope signature under the receipt role, the payload's exact keys, version, profile and
 * field shapes. The last check is that the signing key was a trusted issuer at the receipt's
 * issued-at time. ReceiptCheck carries the outcome and can be built only through its two
 * factories, because its constructor is private.
 */
using System;
using System.Runtime.CompilerServices;

namespace TradingJournal.Core.Licensing.Wire
{
    /// <summary>
    /// The verified fields of an activation receipt. The activation code is a
    /// public proof the buyer shows locally.
    /// </summary>
    public sealed record VerifiedReceipt(
        string Profile,
        string KeyId,
        string LicenseId,
        string ActivationId,
        string ActivationCode,
        DateTimeOffset ActivatedAt,
        DateTimeOffset IssuedAt,
        string BuyerName,
        string BuyerEmail,
        byte[] EnvelopeBytes);

    /// <summary>
    /// Verify calls Rejected only with reasons other than None, so when IsValid is true the caller
    /// knows Receipt is set.
    /// </summary>
    public sealed class ReceiptCheck
    {
        private ReceiptCheck(ReceiptRejection rejection, VerifiedReceipt? receipt)
        {
            Rejection = rejection;
            Receipt = receipt;
        }

        public bool IsValid => Rejection == ReceiptRejection.None;
        public ReceiptRejection Rejection { get; }
        public VerifiedReceipt? Receipt { get; }

        internal static ReceiptCheck Valid(VerifiedReceipt receipt) =>
            new(ReceiptRejection.None, receipt);

        internal static ReceiptCheck Rejected(ReceiptRejection reason) =>
            new(reason, null);
    }

    /// <summary>
    /// The browser receipt envelope. Verified under its own profile, trust,
    /// and versioned receipt canonicalization. It does not freshness: the app
    /// authenticates it through the signed HTTPS response that delivers it,
    /// after verifying that response's server signature, bound request and
    /// server time.
    /// </summary>
    public static class ActivationReceipt
    {
        /// <summary>
        /// Size caps: 24576 bytes for the whole envelope and 16384 for its signed payload; each
        /// buyer text byte cap is four times its scalar cap.
        /// </summary>
        public const string Profile = "selbeno-activation-receipt-1";
        public const int MaxEnvelopeBytes = 24 * 1024;
        public const int MaxPayloadBytes = 16 * 1024;
        public const int MaxBuyerNameScalars = 256;
        public const int MaxBuyerNameBytes = 1024;
        public const int MaxBuyerEmailScalars = 320;
        public const int MaxBuyerEmailBytes = 1280;

        /// <param name="envelopeBytes">Strict JSON bytes of the receipt
        /// envelope, the exact bytes carried in a <c>receipt_ready</c> payload
        /// or the exact bytes the buyer saved.</param>
        public static ReceiptCheck Verify(
            ReadOnlySpan<byte> envelopeBytes,
            LicensingTrust trust)
        {
            ArgumentNullException.ThrowIfNull(trust);
            // The length is checked before parsing, so oversized input fails as TooLarge and not
            // as NotJson.
            if (envelopeBytes.Length > MaxEnvelopeBytes)
                return ReceiptCheck.Rejected(ReceiptRejection.TooLarge);
            if (!StrictJson.TryParseObject(
                    envelopeBytes, MaxEnvelopeBytes, out var envelope))
                return ReceiptCheck.Rejected(ReceiptRejection.NotJson);

            // The signature is checked before any payload field is read, and the payload parsed
            // below comes from the verified envelope.
            var envelopeCheck = SignedEnvelope.Verify(
                envelope, EnvelopeRole.ActivationReceipt, trust, MaxPayloadBytes);
            if (!envelopeCheck.IsValid)
                return ReceiptCheck.Rejected(ReceiptRejection.Envelope);

            if (!StrictJson.TryParseObject(
                    envelopeCheck.Payload, MaxPayloadBytes, out var payload))
                return ReceiptCheck.Rejected(ReceiptRejection.Payload);
            if (!payload.HasExactKeys(
                    "v",
                    "profile",
                    "license_id",
                    "activation_id",
                    "activation_code",
                    "activated_at",
                    "issued_at",
                    "buyer_name",
                    "buyer_email"))
                return ReceiptCheck.Rejected(ReceiptRejection.Payload);
            // Only version 1 is accepted, and any other version fails as Payload, not as Profile.
            if (!payload.TryGetUint("v", out var version) || version != 1)
                return ReceiptCheck.Rejected(ReceiptRejection.Payload);

            if (!payload.TryGetString("profile", out var profile)
                || !string.Equals(profile, Profile, StringComparison.Ordinal))
                return ReceiptCheck.Rejected(ReceiptRejection.Profile);
            // An activated_at later than issued_at fails, while equal times pass.
            if (!payload.TryGetId("license_id", out var license)
                || !payload.TryGetId("activation_id", out var activation)
                || !payload.TryGetId("activation_code", out var code)
                || !payload.TryGetTime("activated_at", out var activatedAt)
                || !payload.TryGetTime("issued_at", out var issuedAt)
                || !payload.TryGetString("buyer_name", out var buyerName)
                || !payload.TryGetString("buyer_email", out var buyerEmail)
                || !WirePrimitives.IsBoundedText(
                        buyerName, MaxBuyerNameScalars, MaxBuyerNameBytes)
                || !WirePrimitives.IsBoundedText(
                        buyerEmail, MaxBuyerEmailScalars, MaxBuyerEmailBytes)
                || activatedAt > issuedAt)
                return ReceiptCheck.Rejected(ReceiptRejection.Fields);

            // The activation code is not compared against anything here; the
            // receipt signature binds this receipt to its own code. The signing
            // key must have been a trusted issuer at the receipt's issued-at.
            var key = trust.Find(envelopeCheck.KeyId, LicensingKeyRole.ActivationReceipt);
            // A key unknown to the trust, or one found but not an issuer at issuedAt, fails as
            // Issuance even though the envelope signature has already verified.
            if (key is null || !key.IsHistoricalIssuerAt(issuedAt))
                return ReceiptCheck.Rejected(ReceiptRejection.Issuance);

            // EnvelopeBytes is a copy of the input span, so the receipt keeps the exact verified
            // bytes after the caller's buffer changes.
            return ReceiptCheck.Valid(new VerifiedReceipt(
                profile,
                envelopeCheck.KeyId,
                license,
                activation,
                code,
                activatedAt,
                issuedAt,
                buyerName,
                buyerEmail,
                envelopeBytes.ToArray()));
        }
    }
}
